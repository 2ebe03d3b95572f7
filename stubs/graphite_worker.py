#!/usr/bin/env python3
# STAND-IN for the AURA Graphite engine (ai_core/graphite_worker.py), the product's AI compute
# worker, which is not part of this repository. This plain stand-in speaks the same line protocol
# with EmbeddedGraphiteHost and does small real work units of the "datanode_dpo_pair" tier: it
# builds DPO preference pairs from deterministic text shards, scores them and hashes the result.
# Python 3 standard library only. The studio build copies it to ai_core/graphite_worker.py.
#
# Protocol: one JSON object per line, both ways (same text in EmbeddedGraphiteHost.cs).
#   host -> worker (stdin):
#     {"cmd":"pause"} | {"cmd":"resume"}   hold / continue work, mid-unit too
#     {"cmd":"schedule","turbo":b,"start_hour":h,"end_hour":h,"max_temp_c":t}
#                                          night-turbo window [start, end), GPU limit (0 = auto)
#     {"cmd":"stop"}                       exit 0; EOF on stdin (host gone) means the same
#   worker -> host (stdout):
#     {"ev":"log","text":s}   {"ev":"status","text":s}   {"ev":"progress","pct":i,"text":s}
#     {"ev":"gpu","name":s,"temp_c":i,"vram_used_mb":i,"vram_total_mb":i}  total 0 = no GPU
#     {"ev":"governor","turbo":b,"idle_min":i,"duty_pct":i,"label":s}
#     {"ev":"counters","shards":i,"steps":i,"dpo_pairs":i}
#     {"ev":"work_start","tier":s,"units":i}
#     {"ev":"work_done","tier":s,"units":i,"artifact_sha256":hex,"idle_turbo":b,"receipt":s}
#   Anything else the process prints (stderr, tracebacks) the host shows as a log line.

import hashlib
import json
import math
import os
import queue
import random
import re
import subprocess
import sys
import threading
import time
from collections import Counter

TIER = "datanode_dpo_pair"
PAIRS_PER_UNIT = 24          # one work unit = 24 preference pairs (the server clamps to 1..60)
CANDIDATES = 4               # summaries scored per pair; best becomes "chosen", worst "rejected"
STEP_S = 0.04                # time one pair takes at 100% duty; lower duty stretches it
UNIT_GAP_S = 3.0             # rest between units
THERMAL_WAIT_S = 10.0        # re-check interval while the GPU is over its limit
AUTO_TEMP_LIMIT_C = 83       # the limit when the studio says 0 (auto)
IDLE_TURBO_MIN = 10          # user idle minutes after which the governor goes to 100%

# (topic, "in it", "of it", things to write about; nominative = accusative so every frame reads)
TOPICS = [
    ("кофейня", "в кофейне", "кофейни", ["раф", "эспрессо", "зерно", "десерт", "латте"]),
    ("фитнес-клуб", "в фитнес-клубе", "фитнес-клуба", ["абонемент", "зал", "кардио", "бассейн", "интервал"]),
    ("книжный магазин", "в книжном магазине", "книжного магазина", ["роман", "комикс", "сборник", "каталог", "подарок"]),
    ("пекарня", "в пекарне", "пекарни", ["багет", "круассан", "хлеб", "пирог", "кекс"]),
    ("автосервис", "в автосервисе", "автосервиса", ["шиномонтаж", "ремонт", "масло", "аккумулятор", "техосмотр"]),
    ("студия йоги", "в студии йоги", "студии йоги", ["коврик", "курс", "ретрит", "баланс", "абонемент"]),
]
PLATFORMS = ["ВКонтакте", "Telegram", "Дзена", "сайта"]   # as in "для …"
FRAMES = [
    "{W} теперь есть {k} для постоянных гостей.",
    "Главное {w} — {k} и внимание к деталям.",
    "Каждую неделю {w} рассказываем про {k}.",
    "Гости {g} чаще всего спрашивают про {k}.",
    "{K} уже ждёт вас {w}, открыто с утра.",
    "Мы {w} проверили {k} на себе и делимся итогом.",
]


def sentence(rng, topic):
    _, where, of, keys = topic
    k = rng.choice(keys)
    return rng.choice(FRAMES).format(w=where, W=where.capitalize(), g=of, k=k, K=k.capitalize())


class Stop(Exception):
    pass


def emit(ev, **fields):
    # ensure_ascii keeps every line plain ASCII, whatever encoding the host's pipe uses.
    sys.stdout.write(json.dumps(dict(ev=ev, **fields)) + "\n")
    sys.stdout.flush()


def read_commands(q):
    # Runs on its own thread so the compute loop only has to look at the queue between steps.
    while True:
        line = sys.stdin.readline()
        if not line:
            q.put({"cmd": "stop", "reason": "stdin закрыт"})
            return
        line = line.strip().lstrip("\ufeff")
        if not line:
            continue
        try:
            cmd = json.loads(line)
        except ValueError:
            cmd = None
        q.put(cmd if isinstance(cmd, dict) else {"cmd": None, "raw": line})


def query_gpu():
    try:
        out = subprocess.run(["nvidia-smi", "--query-gpu=name,temperature.gpu,memory.used,memory.total",
                              "--format=csv,noheader,nounits"], capture_output=True, text=True, timeout=5)
        if out.returncode == 0 and out.stdout.strip():
            name, temp, used, total = [p.strip() for p in out.stdout.strip().splitlines()[0].rsplit(",", 3)]
            return name, int(float(temp)), int(float(used)), int(float(total))
    except (OSError, subprocess.SubprocessError, ValueError):
        pass
    return "CPU (GPU не найден)", 0, 0, 0


def user_idle_minutes():
    # Only Windows tells a background process how long the user has been away; elsewhere 0.
    if os.name != "nt":
        return 0
    try:
        import ctypes

        class LASTINPUTINFO(ctypes.Structure):
            _fields_ = [("cbSize", ctypes.c_uint), ("dwTime", ctypes.c_uint)]
        lii = LASTINPUTINFO()
        lii.cbSize = ctypes.sizeof(lii)
        if not ctypes.windll.user32.GetLastInputInfo(ctypes.byref(lii)):
            return 0
        return ((ctypes.windll.kernel32.GetTickCount() - lii.dwTime) & 0xFFFFFFFF) // 60000
    except Exception:
        return 0


def in_window(hour, start, end):
    if start == end:
        return False
    return start <= hour < end if start < end else (hour >= start or hour < end)


def tokens(text):
    return re.findall(r"\w+", text.lower())


def score(sentences, shard_tf, target_words):
    # Relevance to the shard (cosine of word counts), minus repeated sentences, minus distance
    # from the wanted length: a summary that covers the notes briefly and without padding wins.
    toks = tokens(" ".join(sentences))
    tf = Counter(toks)
    dot = sum(c * shard_tf.get(w, 0) for w, c in tf.items())
    norm = math.sqrt(sum(c * c for c in tf.values())) * math.sqrt(sum(c * c for c in shard_tf.values()))
    cosine = dot / norm if norm else 0.0
    dup = 1.0 - len(set(sentences)) / len(sentences)
    length = min(1.0, abs(len(toks) - target_words) / target_words)
    return round(cosine - 0.6 * dup - 0.25 * length, 4)


def build_pair(session, unit, index):
    """One preference pair from a text shard that (session, unit, index) fully determines."""
    rng = random.Random("%s:%d:%d" % (session, unit, index))
    topic = rng.choice(TOPICS)
    shard = [sentence(rng, topic) for _ in range(rng.randint(10, 14))]
    shard_tf = Counter(tokens(" ".join(shard)))
    prompt = "Сделай короткий пост о теме «%s» для %s по заметкам: %s" % (topic[0], rng.choice(PLATFORMS), " ".join(shard))
    others = [t for t in TOPICS if t is not topic]
    scored = []
    for _ in range(CANDIDATES):
        cand = [rng.choice(shard) for _ in range(rng.randint(2, 6))]
        if rng.random() < 0.3:
            cand.insert(rng.randrange(len(cand) + 1), sentence(rng, rng.choice(others)))
        scored.append((score(cand, shard_tf, 30), " ".join(cand)))
    scored.sort(key=lambda s: s[0], reverse=True)
    return {"prompt": prompt, "chosen": scored[0][1], "rejected": scored[-1][1],
            "score_chosen": scored[0][0], "score_rejected": scored[-1][0],
            "margin": round(scored[0][0] - scored[-1][0], 4)}


class Worker:
    def __init__(self):
        self.cmds = queue.Queue()
        self.paused = False
        self.night_turbo, self.start_hour, self.end_hour, self.max_temp_c = False, 1, 8, 0
        self.shards = self.steps = self.pairs = 0
        self.unit = 0
        self.session = os.urandom(6).hex()   # new shards, hence a new artifact, every run
        self.gpu = ("", 0, 0, 0)
        self.gov = None

    def handle(self, cmd):
        c = cmd.get("cmd")
        if c == "stop":
            raise Stop(cmd.get("reason", "команда хоста"))
        if c == "pause" and not self.paused:
            self.paused = True
            emit("status", text="На паузе")
            emit("log", text="[ENGINE] Пауза: вычисления приостановлены.")
        elif c == "resume" and self.paused:
            self.paused = False
            emit("status", text="Работа возобновлена")
            emit("log", text="[ENGINE] Вычисления возобновлены.")
        elif c == "schedule":
            self.night_turbo = bool(cmd.get("turbo"))
            self.start_hour = int(cmd.get("start_hour", 1)) % 24
            self.end_hour = int(cmd.get("end_hour", 8)) % 24
            self.max_temp_c = max(0, int(cmd.get("max_temp_c", 0)))
            emit("log", text="[ENGINE] Расписание: ночной турбо %s %02d:00–%02d:00, лимит GPU %s." % (
                "вкл." if self.night_turbo else "выкл.", self.start_hour, self.end_hour,
                "%d°C" % self.max_temp_c if self.max_temp_c else "авто (%d°C)" % AUTO_TEMP_LIMIT_C))
            self.update_governor(force=True)
        elif c not in ("pause", "resume"):
            emit("log", text="[ENGINE] Непонятная команда: %s" % cmd.get("raw", json.dumps(cmd)))

    def wait(self, seconds):
        """Sleeps while obeying commands; while paused it waits for resume however long it takes."""
        deadline = time.monotonic() + seconds
        while True:
            try:
                cmd = self.cmds.get_nowait()
            except queue.Empty:
                if self.paused:
                    cmd = self.cmds.get()
                else:
                    left = deadline - time.monotonic()
                    if left <= 0:
                        return
                    try:
                        cmd = self.cmds.get(timeout=left)
                    except queue.Empty:
                        return
            self.handle(cmd)

    def refresh_gpu(self):
        self.gpu = query_gpu()
        emit("gpu", name=self.gpu[0], temp_c=self.gpu[1], vram_used_mb=self.gpu[2], vram_total_mb=self.gpu[3])

    def update_governor(self, force=False):
        idle = user_idle_minutes()
        night = self.night_turbo and in_window(time.localtime().tm_hour, self.start_hour, self.end_hour)
        turbo = night or idle >= IDLE_TURBO_MIN
        duty = 100 if turbo else min(95, 50 + 5 * idle)
        # An empty label lets the studio word the idle governor itself.
        label = "🌙 НОЧНОЙ ТУРБО %02d:00–%02d:00: 100%% GPU (начисление ×1.5)" % (self.start_hour, self.end_hour) if night else ""
        gov = (turbo, idle, duty, label)
        if force or gov != self.gov:
            self.gov = gov
            emit("governor", turbo=turbo, idle_min=idle, duty_pct=duty, label=label)

    def thermal_hold(self):
        waited = 0.0
        while self.gpu[3] > 0 and self.gpu[1] >= (self.max_temp_c or AUTO_TEMP_LIMIT_C):
            # Shown on entry, after each new reading, and again if a schedule command put the
            # normal governor line back meanwhile; that command may also raise the limit, which the
            # loop condition sees within a second.
            if waited == 0 or self.gov is not None:
                self.gov = None
                emit("governor", turbo=False, idle_min=0, duty_pct=0,
                     label="🌡 ТЕРМОЗАЩИТА: GPU %d°C ≥ %d°C — ждём остывания" % (
                         self.gpu[1], self.max_temp_c or AUTO_TEMP_LIMIT_C))
                emit("status", text="Термозащита: GPU %d°C" % self.gpu[1])
            self.wait(1.0)
            waited += 1.0
            if waited >= THERMAL_WAIT_S:
                waited = 0.0
                self.refresh_gpu()

    def run_unit(self):
        self.refresh_gpu()
        self.thermal_hold()
        self.update_governor()
        turbo, _, duty, _ = self.gov
        self.unit += 1
        emit("work_start", tier=TIER, units=PAIRS_PER_UNIT)
        emit("status", text="Вычисление: DPO-пары, блок #%d" % self.unit)
        lines, margins = [], []
        for i in range(PAIRS_PER_UNIT):
            t0 = time.monotonic()
            pair = build_pair(self.session, self.unit, i)
            lines.append(json.dumps(pair, sort_keys=True, ensure_ascii=False))
            margins.append(pair["margin"])
            self.shards += 1
            self.steps += CANDIDATES
            self.pairs += 1
            emit("progress", pct=(i + 1) * 100 // PAIRS_PER_UNIT,
                 text="DPO-пары: %d/%d · блок #%d" % (i + 1, PAIRS_PER_UNIT, self.unit))
            if (i + 1) % 6 == 0:
                emit("counters", shards=self.shards, steps=self.steps, dpo_pairs=self.pairs)
            # Duty cycle: at duty d a pair occupies STEP_S*100/d; the rest of it is rest. The wait
            # is also where pause, schedule and stop take effect mid-unit.
            self.wait(max(0.0, STEP_S * 100 / duty - (time.monotonic() - t0)))
        artifact = ("\n".join(lines) + "\n").encode("utf-8")
        sha = hashlib.sha256(artifact).hexdigest()
        mean = sum(margins) / len(margins)
        receipt = "dpo-v1;session=%s;unit=%d;pairs=%d;steps=%d;mean_margin=%.4f" % (
            self.session, self.unit, PAIRS_PER_UNIT, PAIRS_PER_UNIT * CANDIDATES, mean)
        emit("work_done", tier=TIER, units=PAIRS_PER_UNIT, artifact_sha256=sha, idle_turbo=turbo, receipt=receipt)
        emit("log", text="[DPO] Блок #%d: DPO-пар %d, средний отрыв %.3f, %d байт, sha256 %s" % (
            self.unit, PAIRS_PER_UNIT, mean, len(artifact), sha))
        emit("status", text="Блок #%d сдан, следующий через %d с" % (self.unit, UNIT_GAP_S))

    def run(self):
        threading.Thread(target=read_commands, args=(self.cmds,), daemon=True).start()
        emit("status", text="Запуск движка")
        emit("log", text="[ENGINE] Движок-заглушка AURA Graphite: Python %s, уровень %s, сессия %s." % (
            sys.version.split()[0], TIER, self.session))
        emit("counters", shards=0, steps=0, dpo_pairs=0)
        try:
            while True:
                self.wait(0)   # a pause sent before the unit holds it back
                self.run_unit()
                self.wait(UNIT_GAP_S)
        except Stop as stop:
            emit("log", text="[ENGINE] Остановка: %s." % stop)
        return 0


if __name__ == "__main__":
    sys.exit(Worker().run())
