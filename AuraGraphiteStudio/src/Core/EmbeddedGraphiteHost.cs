using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace AuraGraphiteStudio.Core
{
    /// <summary>
    /// Hosts the compute engine: ai_core/graphite_worker.py in its own Python process, spoken to
    /// with one JSON object per line both ways (the same text heads graphite_worker.py).
    /// <code>
    /// host → worker (stdin):
    ///   {"cmd":"pause"} | {"cmd":"resume"}   hold / continue work, mid-unit too
    ///   {"cmd":"schedule","turbo":b,"start_hour":h,"end_hour":h,"max_temp_c":t}
    ///                                        night-turbo window [start, end), GPU limit (0 = auto)
    ///   {"cmd":"stop"}                       exit 0; EOF on stdin (host gone) means the same
    /// worker → host (stdout):
    ///   {"ev":"log","text":s}   {"ev":"status","text":s}   {"ev":"progress","pct":i,"text":s}
    ///   {"ev":"gpu","name":s,"temp_c":i,"vram_used_mb":i,"vram_total_mb":i}  total 0 = no GPU
    ///   {"ev":"governor","turbo":b,"idle_min":i,"duty_pct":i,"label":s}
    ///   {"ev":"counters","shards":i,"steps":i,"dpo_pairs":i}
    ///   {"ev":"work_start","tier":s,"units":i}
    ///   {"ev":"work_done","tier":s,"units":i,"artifact_sha256":hex,"idle_turbo":b,"receipt":s}
    /// </code>
    /// Any other stdout line, and every stderr line, is passed on as a log line. Events fire on the
    /// host's reader threads; the window marshals them to its dispatcher.
    /// </summary>
    public sealed class EmbeddedGraphiteHost
    {
        public event Action<string> OnLog;
        public event Action<string> OnStatus;
        public event Action<int, string> OnProgress;
        public event Action<string, int, int, int> OnGpu;
        public event Action<bool, int, int, string> OnGovernor;
        public event Action<int, int, int> OnCounters;
        public event Action<string, int> OnWorkStart;
        public event Action<string, int, string, bool, string> OnWorkDone;

        private readonly string _baseDir;
        private readonly string _dataRoot;
        private readonly object _sync = new object();
        private Process _proc;
        private StreamWriter _stdin;

        public EmbeddedGraphiteHost(string baseDir, string dataRoot)
        {
            _baseDir = baseDir;
            _dataRoot = dataRoot;
        }

        private string WorkerPath { get { return Path.Combine(_baseDir, "ai_core", "graphite_worker.py"); } }

        /// <summary>Starts the worker once; while it runs, further calls do nothing.</summary>
        public void Start()
        {
            lock (_sync)
            {
                if (_proc != null)
                    return;
                if (!File.Exists(WorkerPath))
                {
                    Raise(OnStatus, "Движок не найден");
                    Raise(OnLog, "[ENGINE] Нет файла движка: " + WorkerPath);
                    return;
                }
                Directory.CreateDirectory(_dataRoot);

                foreach (string python in InterpreterCandidates())
                {
                    var psi = new ProcessStartInfo(python, "-u \"" + WorkerPath + "\"")
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardInput = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        StandardOutputEncoding = new UTF8Encoding(false),
                        StandardErrorEncoding = new UTF8Encoding(false),
                        WorkingDirectory = _dataRoot
                    };
                    // Without this a Windows Python writes tracebacks in the ANSI code page.
                    psi.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
                    Process p;
                    try { p = Process.Start(psi); }
                    catch (Win32Exception) { continue; } // this interpreter isn't there; try the next one

                    _proc = p;
                    // The Process's own stdin writer uses the console encoding, which on a UTF-8
                    // console puts a BOM before the first command; a writer of our own does not.
                    _stdin = new StreamWriter(p.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true };
                    new Thread(() => ReadStdout(p)) { IsBackground = true, Name = "graphite-stdout" }.Start();
                    new Thread(() => ReadStderr(p)) { IsBackground = true, Name = "graphite-stderr" }.Start();
                    Raise(OnLog, string.Format("[ENGINE] Запущен движок: {0} (PID {1})", python, p.Id));
                    return;
                }
                Raise(OnStatus, "Python не найден");
                Raise(OnLog, "[ENGINE] Не удалось запустить Python для " + WorkerPath);
            }
        }

        /// <summary>
        /// The installer may ship an interpreter beside the app; otherwise the one on PATH, where a
        /// system with only Python 3 installed names it python3.
        /// </summary>
        private IEnumerable<string> InterpreterCandidates()
        {
            string bundled = Path.Combine(_baseDir, "python", "python.exe");
            if (File.Exists(bundled))
                yield return bundled;
            yield return "python";
            yield return "python3";
        }

        /// <summary>One JSON line to the worker; before Start or after the worker is gone it is dropped.</summary>
        public void SendCommand(object command)
        {
            string line = new JavaScriptSerializer().Serialize(command);
            lock (_sync)
            {
                if (_stdin == null)
                    return;
                try { _stdin.Write(line + "\n"); }
                catch (IOException) { }            // the worker has exited; its reader reports that
                catch (ObjectDisposedException) { }
            }
        }

        public void SendSchedule(bool nightTurbo, int startHour, int endHour, int maxTempC)
        {
            SendCommand(new { cmd = "schedule", turbo = nightTurbo, start_hour = startHour, end_hour = endHour, max_temp_c = maxTempC });
        }

        /// <summary>
        /// Asks the worker to finish and closes its stdin; a worker still alive after three seconds
        /// is killed, so closing the window never hangs on it.
        /// </summary>
        public void Stop()
        {
            SendCommand(new { cmd = "stop" });
            Process p;
            lock (_sync)
            {
                p = _proc;
                if (p == null)
                    return;
                try { _stdin.Close(); }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
                _proc = null;
                _stdin = null;
            }
            try
            {
                if (!p.WaitForExit(3000))
                    p.Kill();
            }
            catch (InvalidOperationException) { } // exited between the wait and the kill
            catch (Win32Exception) { }
        }

        private void ReadStdout(Process p)
        {
            try
            {
                string line;
                while ((line = p.StandardOutput.ReadLine()) != null)
                    Dispatch(line);
            }
            catch (IOException) { }
            int code = -1;
            try { p.WaitForExit(); code = p.ExitCode; } catch (InvalidOperationException) { }
            lock (_sync)
            {
                // A worker that died on its own leaves the host free to be started again.
                if (_proc == p)
                {
                    _proc = null;
                    _stdin = null;
                }
            }
            Raise(OnLog, "[ENGINE] Процесс движка завершён (код " + code + ")");
            Raise(OnStatus, "Движок остановлен");
        }

        private void ReadStderr(Process p)
        {
            try
            {
                string line;
                while ((line = p.StandardError.ReadLine()) != null)
                    if (line.Length > 0)
                        Raise(OnLog, "[ENGINE:stderr] " + line);
            }
            catch (IOException) { }
        }

        private void Dispatch(string line)
        {
            Dictionary<string, object> m = null;
            if (line.TrimStart().StartsWith("{", StringComparison.Ordinal))
            {
                try { m = new JavaScriptSerializer().DeserializeObject(line) as Dictionary<string, object>; }
                // Not JSON after all: shown as it is below. Which of the two the serializer throws
                // depends on the fault (and differs between .NET and Mono).
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
            }
            switch (m != null ? Str(m, "ev") : null)
            {
                case "log": Raise(OnLog, Str(m, "text")); break;
                case "status": Raise(OnStatus, Str(m, "text")); break;
                case "progress":
                    var progress = OnProgress;
                    if (progress != null) progress(Int(m, "pct"), Str(m, "text"));
                    break;
                case "gpu":
                    var gpu = OnGpu;
                    if (gpu != null) gpu(Str(m, "name"), Int(m, "temp_c"), Int(m, "vram_used_mb"), Int(m, "vram_total_mb"));
                    break;
                case "governor":
                    var governor = OnGovernor;
                    if (governor != null) governor(Bool(m, "turbo"), Int(m, "idle_min"), Int(m, "duty_pct"), Str(m, "label"));
                    break;
                case "counters":
                    var counters = OnCounters;
                    if (counters != null) counters(Int(m, "shards"), Int(m, "steps"), Int(m, "dpo_pairs"));
                    break;
                case "work_start":
                    var start = OnWorkStart;
                    if (start != null) start(Str(m, "tier"), Int(m, "units"));
                    break;
                case "work_done":
                    var done = OnWorkDone;
                    if (done != null) done(Str(m, "tier"), Int(m, "units"), Str(m, "artifact_sha256"), Bool(m, "idle_turbo"), Str(m, "receipt"));
                    break;
                default:
                    if (line.Trim().Length > 0)
                        Raise(OnLog, line);
                    break;
            }
        }

        private static void Raise(Action<string> handler, string text)
        {
            if (handler != null)
                handler(text);
        }

        private static string Str(Dictionary<string, object> m, string key)
        {
            object v;
            return m.TryGetValue(key, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";
        }

        private static int Int(Dictionary<string, object> m, string key)
        {
            object v;
            return m.TryGetValue(key, out v) && v != null ? Convert.ToInt32(v, CultureInfo.InvariantCulture) : 0;
        }

        private static bool Bool(Dictionary<string, object> m, string key)
        {
            object v;
            return m.TryGetValue(key, out v) && v is bool && (bool)v;
        }
    }
}
