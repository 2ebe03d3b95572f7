// STAND-IN for the AURA Graphite Studio server (the /studio/v1/... API that StudioApiClient and
// SilentStudioUpdater call; the real one is not to be had). It listens on 127.0.0.1 only and keeps
// everything in memory. Real work: device registration by HWID, the ECDSA P-256 check of the
// X-Aura-* signed headers (stale timestamps and reused nonces refused), balances and a
// hash-chained ledger, per-model charges, work tickets with challenge seeds and proof checks,
// streaks, referrals, link codes and the update file's SHA-256. Text and image generation are a
// plain stand-in computed from the request; checkout creates an order that nothing ever pays.
// Start for the studio: StudioServerStub.exe <port> [installer-file] [version], then
// AURA_STUDIO_SERVER=http://127.0.0.1:<port>.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using BigInteger = Org.BouncyCastle.Math.BigInteger;

namespace StudioServerStub
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 8787;
            byte[] file = args.Length > 1 ? File.ReadAllBytes(args[1]) : null;
            string version = args.Length > 2 ? args[2] : "2.1.0";
            StudioServer srv = new StudioServer(port, file, version);
            srv.Start();
            Console.WriteLine("AURA studio server stand-in: " + srv.BaseUrl + "  (update v" + version + ", SHA-256 " + srv.UpdateSha256 + ")");
            Console.WriteLine("Ctrl+C stops it.");
            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            srv.Stop();
            return 0;
        }
    }

    public sealed class StudioServer
    {
        private const double WelcomeBonus = 10.0;
        private const double ReferralShare = 0.10;
        private const double StreakBonus = 0.15;
        private const int StreakBonusDays = 7;
        private const int MaxClockSkewSec = 300;
        private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        // Text: a fixed price per request plus a price per completion token.
        private static readonly Dictionary<string, double[]> TextPrices = new Dictionary<string, double[]>
        {
            { "aura-ru-fast", new[] { 1.0, 0.002 } },
            { "aura-ru-pro",  new[] { 3.0, 0.004 } },
            { "aura-ru-14b",  new[] { 5.0, 0.006 } },
            { "aura-tpro",    new[] { 3.0, 0.004 } },
            { "aura-vikhr",   new[] { 3.0, 0.004 } },
            { "aura-think",   new[] { 5.0, 0.006 } }
        };
        private static readonly Dictionary<string, string> TextTxTypes = new Dictionary<string, string>
        {
            { "aura-ru-fast", "spend_text_1.7b" }, { "aura-ru-pro", "spend_text_4b" }, { "aura-ru-14b", "spend_text_14b" }
        };
        private static readonly Dictionary<string, double> ImagePrices = new Dictionary<string, double>
        {
            { "z-image-turbo", 4.0 }, { "flux-schnell", 8.0 }, { "aura-graft-flux", 12.0 }
        };
        private static readonly Dictionary<string, string> ImageBadges = new Dictionary<string, string>
        {
            { "z-image-turbo", "TURBO" }, { "flux-schnell", "FLUX" }, { "aura-graft-flux", "AURA HD" }
        };
        private static readonly Dictionary<string, double> WorkRates = new Dictionary<string, double>
        {
            { "datanode_dpo_pair", 0.40 }
        };
        private static readonly Dictionary<string, double[]> Packs = new Dictionary<string, double[]>
        {
            { "pack_100", new[] { 100.0, 190 } }, { "pack_350", new[] { 350.0, 490 } }, { "pack_1000", new[] { 1000.0, 1190 } }
        };
        private static readonly Dictionary<string, string> PlatformNames = new Dictionary<string, string>
        {
            { "free", "свободный чат" }, { "vk", "пост ВКонтакте" }, { "telegram", "пост в Telegram" }, { "instagram", "пост в Instagram" },
            { "threads", "пост в Threads" }, { "wb_ozon", "карточка WB/Ozon" }, { "objection", "ответ на возражение" },
            { "shorts", "сценарий Reels" }, { "zen", "статья для Дзена" }
        };

        private sealed class Device
        {
            public string Id, Hwid, ReferralCode, ReferrerId;
            public ECPublicKeyParameters PublicKey;
            public bool IsVm;
            public double Balance, Earned, Spent, ReferralEarned;
            public int PromptTokens, CompletionTokens, Images, ReferralsCount, StreakDays;
            public long LastClaimDay = -1;
            public readonly Dictionary<string, long> Nonces = new Dictionary<string, long>();
        }

        private sealed class LedgerRow
        {
            public long Seq, Ts;
            public string DeviceId, TxType, RefId, PrevHash, Hash;
            public double Delta, BalanceAfter;
        }

        private sealed class Ticket
        {
            public string Token, DeviceId, Tier, Seed;
            public int ExpectedUnits;
            public bool Claimed;
        }

        private readonly object _gate = new object();
        private readonly Dictionary<string, Device> _byId = new Dictionary<string, Device>();
        private readonly Dictionary<string, Device> _byHwid = new Dictionary<string, Device>();
        private readonly List<LedgerRow> _ledger = new List<LedgerRow>();
        private readonly Dictionary<string, Ticket> _tickets = new Dictionary<string, Ticket>();
        private readonly Dictionary<string, string> _linkCodes = new Dictionary<string, string>();
        private readonly Dictionary<string, string[]> _orders = new Dictionary<string, string[]>();
        private readonly RNGCryptoServiceProvider _rng = new RNGCryptoServiceProvider();
        private readonly byte[] _updateFile;
        private readonly string _updateVersion;
        private readonly int _port;
        private HttpListener _listener;
        private Thread _acceptThread;

        /// <param name="port">0 picks a free port.</param>
        /// <param name="updateFile">The installer the update endpoint serves; null serves a generated installer-sized file.</param>
        public StudioServer(int port = 0, byte[] updateFile = null, string updateVersion = "2.1.0")
        {
            _port = port > 0 ? port : FreePort();
            _updateVersion = updateVersion;
            if (updateFile == null)
            {
                updateFile = new byte[3 * 1024 * 1024];
                _rng.GetBytes(updateFile);
            }
            _updateFile = updateFile;
            UpdateSha256 = Sha256Hex(_updateFile);
        }

        public string BaseUrl { get { return "http://127.0.0.1:" + _port; } }
        public string UpdateSha256 { get; private set; }

        public void Start()
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "StudioServerStub" };
            _acceptThread.Start();
        }

        public void Stop()
        {
            try { _listener.Stop(); _listener.Close(); } catch { }
        }

        private static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        private void AcceptLoop()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch { return; }
                // One worker per request: a long SSE stream must not hold up the others.
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            try
            {
                byte[] body;
                using (MemoryStream ms = new MemoryStream())
                {
                    ctx.Request.InputStream.CopyTo(ms);
                    body = ms.ToArray();
                }
                string method = ctx.Request.HttpMethod.ToUpperInvariant();
                string path = ctx.Request.Url.AbsolutePath;

                if (method == "POST" && path == "/studio/v1/register") { Register(ctx, Parse(body)); return; }
                if (method == "GET" && path == "/studio/v1/update/latest") { UpdateLatest(ctx); return; }
                if (method == "GET" && path == UpdateFilePath) { SendBytes(ctx, 200, "application/octet-stream", _updateFile); return; }
                if (method == "GET" && path.StartsWith("/pay/")) { PayPage(ctx, path.Substring(5)); return; }

                string err;
                Device dev = Authenticate(ctx, method, path, body, out err);
                if (dev == null) { Error(ctx, 401, err); return; }
                Dictionary<string, object> req = Parse(body);
                if (method == "GET" && path == "/studio/v1/wallet") Wallet(ctx, dev);
                else if (method == "POST" && path == "/studio/v1/generate/text") GenerateText(ctx, dev, req);
                else if (method == "POST" && path == "/studio/v1/generate/text/stream") GenerateTextStream(ctx, dev, req);
                else if (method == "POST" && path == "/studio/v1/generate/image") GenerateImage(ctx, dev, req);
                else if (method == "POST" && path == "/studio/v1/work/issue") IssueWork(ctx, dev, req);
                else if (method == "POST" && path == "/studio/v1/work/claim") ClaimWork(ctx, dev, req);
                else if (method == "POST" && path == "/studio/v1/referral/apply") ApplyReferral(ctx, dev, req);
                else if (method == "POST" && path == "/studio/v1/account/link-code") LinkCode(ctx, dev);
                else if (method == "POST" && path == "/studio/v1/billing/checkout") Checkout(ctx, dev, req);
                else Error(ctx, 404, "нет такого метода: " + method + " " + path);
            }
            catch (Exception ex)
            {
                try { Error(ctx, 500, ex.Message); } catch { }
            }
        }

        // ---- registration and the signature check ----

        private void Register(HttpListenerContext ctx, Dictionary<string, object> req)
        {
            string hwid = Str(req, "hwid_hash").Trim().ToLowerInvariant();
            string pem = Str(req, "public_key_pem");
            if (hwid.Length == 0) { Error(ctx, 400, "нет hwid_hash"); return; }
            ECPublicKeyParameters key = ParseP256Pem(pem);
            if (key == null) { Error(ctx, 400, "public_key_pem не является ключом ECDSA P-256"); return; }
            lock (_gate)
            {
                Device dev;
                if (_byHwid.TryGetValue(hwid, out dev))
                {
                    // The first registration's key stays: registration is unsigned, so replacing
                    // the key here would hand the device's wallet to whoever knows its HWID.
                    if (!dev.PublicKey.Q.Equals(key.Q)) { Error(ctx, 409, "для этого HWID зарегистрирован другой ключ устройства"); return; }
                }
                else
                {
                    dev = new Device
                    {
                        Id = "dev_" + RandomHex(8),
                        Hwid = hwid,
                        PublicKey = key,
                        IsVm = Bool(req, "is_vm"),
                        ReferralCode = "AURA-" + RandomCode(6)
                    };
                    _byId[dev.Id] = dev;
                    _byHwid[hwid] = dev;
                    // A virtual machine can be cloned at will, so only a physical PC gets the start bonus.
                    if (!dev.IsVm) AddLedger(dev, "welcome_bonus", WelcomeBonus, "HWID " + hwid.Substring(0, Math.Min(12, hwid.Length)));
                }
                SendJson(ctx, 200, new Dictionary<string, object> { { "device_id", dev.Id } });
            }
        }

        private static ECPublicKeyParameters ParseP256Pem(string pem)
        {
            try
            {
                string b64 = string.Concat((pem ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("-----")));
                ECPublicKeyParameters k = PublicKeyFactory.CreateKey(Convert.FromBase64String(b64)) as ECPublicKeyParameters;
                return k != null && k.Parameters.Curve.FieldSize == 256 ? k : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Rebuilds exactly what HardwareSecurity.CreateSignedHeaders signs:
        /// METHOD\npath\ntimestamp\nnonce\nhwid\nsha256(body), checks the r||s signature with the
        /// device's registered key, and refuses a stale timestamp or a nonce seen before.
        /// </summary>
        private Device Authenticate(HttpListenerContext ctx, string method, string path, byte[] body, out string error)
        {
            string did = ctx.Request.Headers["X-Aura-Device-Id"] ?? "";
            string hwid = ctx.Request.Headers["X-Aura-HWID"] ?? "";
            string tsStr = ctx.Request.Headers["X-Aura-Timestamp"] ?? "";
            string nonce = ctx.Request.Headers["X-Aura-Nonce"] ?? "";
            string sigB64 = ctx.Request.Headers["X-Aura-Signature"] ?? "";
            error = null;
            if (did.Length == 0 || hwid.Length == 0 || tsStr.Length == 0 || nonce.Length == 0 || sigB64.Length == 0) { error = "запрос без подписи X-Aura-*"; return null; }
            long ts;
            if (!long.TryParse(tsStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out ts)) { error = "неверная метка времени"; return null; }
            long now = UnixNow();
            if (Math.Abs(now - ts) > MaxClockSkewSec) { error = "устаревшая метка времени запроса"; return null; }
            byte[] sig;
            try { sig = Convert.FromBase64String(sigB64); } catch { sig = new byte[0]; }

            lock (_gate)
            {
                Device dev;
                if (!_byId.TryGetValue(did, out dev)) { error = "устройство не зарегистрировано"; return null; }
                if (dev.Hwid != hwid) { error = "HWID не совпадает с зарегистрированным"; return null; }
                if (dev.Nonces.ContainsKey(nonce)) { error = "повтор запроса: nonce уже использован"; return null; }
                string payload = method + "\n" + path + "\n" + tsStr + "\n" + nonce + "\n" + hwid + "\n" + Sha256Hex(body);
                if (!VerifyP1363(dev.PublicKey, Encoding.UTF8.GetBytes(payload), sig)) { error = "подпись ECDSA P-256 не прошла проверку"; return null; }
                // Only verified nonces are kept, and only as long as their timestamp could pass.
                foreach (string old in dev.Nonces.Where(kv => now - kv.Value > MaxClockSkewSec).Select(kv => kv.Key).ToList()) dev.Nonces.Remove(old);
                dev.Nonces[nonce] = ts;
                return dev;
            }
        }

        private static bool VerifyP1363(ECPublicKeyParameters key, byte[] data, byte[] sig)
        {
            if (sig.Length != 64) return false;
            byte[] hash;
            using (SHA256 sha = SHA256.Create()) hash = sha.ComputeHash(data);
            ECDsaSigner v = new ECDsaSigner();
            v.Init(false, key);
            return v.VerifySignature(hash, new BigInteger(1, sig, 0, 32), new BigInteger(1, sig, 32, 32));
        }

        // ---- wallet and ledger ----

        /// <summary>Each row's hash covers the previous row's hash and its own fields, so one chain runs through the whole ledger.</summary>
        private LedgerRow AddLedger(Device dev, string txType, double delta, string refId)
        {
            delta = Math.Round(delta, 2);
            dev.Balance = Math.Round(dev.Balance + delta, 2);
            if (delta >= 0) dev.Earned = Math.Round(dev.Earned + delta, 2);
            else dev.Spent = Math.Round(dev.Spent - delta, 2);
            LedgerRow row = new LedgerRow
            {
                Seq = _ledger.Count + 1,
                Ts = UnixNow(),
                DeviceId = dev.Id,
                TxType = txType,
                RefId = refId,
                Delta = delta,
                BalanceAfter = dev.Balance,
                PrevHash = _ledger.Count > 0 ? _ledger[_ledger.Count - 1].Hash : new string('0', 64)
            };
            row.Hash = Sha256Hex(Encoding.UTF8.GetBytes(string.Join("|", row.PrevHash, row.Seq.ToString(CultureInfo.InvariantCulture),
                row.DeviceId, row.TxType, Money(row.Delta), Money(row.BalanceAfter), row.Ts.ToString(CultureInfo.InvariantCulture), row.RefId)));
            _ledger.Add(row);
            return row;
        }

        private void Wallet(HttpListenerContext ctx, Device dev)
        {
            lock (_gate)
            {
                ArrayList rows = new ArrayList();
                // Newest first, as the studio's ledger list and plaque feed show it.
                foreach (LedgerRow r in _ledger.Where(x => x.DeviceId == dev.Id).Reverse().Take(50))
                {
                    rows.Add(new Dictionary<string, object>
                    {
                        { "tx_type", r.TxType }, { "delta_tokens", r.Delta }, { "balance_after", r.BalanceAfter },
                        { "ts_unix", r.Ts }, { "ref_id", r.RefId }, { "hash", r.Hash }
                    });
                }
                SendJson(ctx, 200, new Dictionary<string, object>
                {
                    { "balance_tokens", dev.Balance }, { "total_earned_tokens", dev.Earned }, { "total_spent_tokens", dev.Spent },
                    { "total_prompt_tokens", dev.PromptTokens }, { "total_completion_tokens", dev.CompletionTokens },
                    { "total_images_generated", dev.Images }, { "is_vm", dev.IsVm }, { "referral_code", dev.ReferralCode },
                    { "referred_by_active", dev.ReferrerId != null }, { "referrals_count", dev.ReferralsCount },
                    { "referral_earned_tokens", dev.ReferralEarned }, { "streak_days", CurrentStreak(dev) },
                    { "streak_bonus_active", CurrentStreak(dev) >= StreakBonusDays }, { "linked_account_id", "" },
                    { "ledger", rows }
                });
            }
        }

        /// <summary>A streak lives while the last claim was today or yesterday (UTC days).</summary>
        private static int CurrentStreak(Device dev)
        {
            return dev.LastClaimDay >= UtcDay() - 1 ? dev.StreakDays : 0;
        }

        // ---- text ----

        private sealed class TextJob
        {
            public string Model, Text;
            public int PromptTokens, CompletionTokens;
            public double Price;
        }

        private static TextJob BuildText(Dictionary<string, object> req, out string error)
        {
            error = null;
            string model = Str(req, "model_id");
            string prompt = Str(req, "prompt").Trim();
            if (!TextPrices.ContainsKey(model)) { error = "неизвестная модель: " + model; return null; }
            if (prompt.Length == 0) { error = "пустой запрос"; return null; }
            string platform = Str(req, "platform");
            string tone = Str(req, "tone");
            string platformName;
            if (!PlatformNames.TryGetValue(platform, out platformName)) platformName = platform;

            List<string> history = new List<string>();
            ArrayList h = req.ContainsKey("history") ? req["history"] as ArrayList : null;
            if (h != null)
                foreach (object o in h)
                {
                    Dictionary<string, object> turn = o as Dictionary<string, object>;
                    if (turn != null) history.Add(Str(turn, "role") + ": " + Str(turn, "content"));
                }

            // The stand-in "model" restates the request in the shape of the asked format.
            StringBuilder sb = new StringBuilder();
            sb.Append("Формат: ").Append(platformName).Append(". Тон: ").Append(string.IsNullOrEmpty(tone) ? "нейтральный" : tone.ToLowerInvariant()).Append(".\n");
            if (history.Count > 0)
                sb.Append("Продолжаю диалог (").Append(history.Count).Append(" репл.), последняя — «").Append(history[history.Count - 1]).Append("».\n");
            sb.Append("Тема: ").Append(prompt).Append("\n");
            string[] words = prompt.Split(new[] { ' ', ',', '.', '!', '?', ':', ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < Math.Min(3, words.Length); i++)
                sb.Append(i + 1).Append(". ").Append(char.ToUpper(words[i][0])).Append(words[i].Substring(1)).Append(" — ключевая мысль, раскрытая для формата «").Append(platformName).Append("».\n");
            if (Bool(req, "strict_facts")) sb.Append("Факты, цифры и даты взяты только из запроса — ничего не добавлено.\n");
            sb.Append("Модель: ").Append(model).Append('.');

            TextJob job = new TextJob { Model = model, Text = sb.ToString() };
            job.PromptTokens = CountTokens(prompt) + history.Sum(CountTokens);
            job.CompletionTokens = CountTokens(job.Text);
            job.Price = Math.Round(TextPrices[model][0] + TextPrices[model][1] * job.CompletionTokens, 2);
            return job;
        }

        /// <summary>About four characters per token, as a tokenizer gives for mixed Russian text.</summary>
        private static int CountTokens(string s)
        {
            return (s.Length + 3) / 4;
        }

        private static string ShortBalance(double need, double have)
        {
            return "нужно " + Money(need) + " тк, на балансе " + Money(have) + " тк";
        }

        /// <summary>Charges a finished text; null when the balance is short.</summary>
        private LedgerRow ChargeText(Device dev, TextJob job)
        {
            if (dev.Balance < job.Price) return null;
            string tx;
            if (!TextTxTypes.TryGetValue(job.Model, out tx)) tx = "spend_text_" + job.Model.Replace("aura-", "");
            dev.PromptTokens += job.PromptTokens;
            dev.CompletionTokens += job.CompletionTokens;
            return AddLedger(dev, tx, -job.Price, job.Model + " · " + job.PromptTokens + "+" + job.CompletionTokens + " ток.");
        }

        private void GenerateText(HttpListenerContext ctx, Device dev, Dictionary<string, object> req)
        {
            string err;
            TextJob job = BuildText(req, out err);
            if (job == null) { Error(ctx, 400, err); return; }
            lock (_gate)
            {
                LedgerRow row = ChargeText(dev, job);
                if (row == null) { Error(ctx, 402, ShortBalance(job.Price, dev.Balance)); return; }
                SendJson(ctx, 200, new Dictionary<string, object>
                {
                    { "ok", true }, { "text", job.Text }, { "model_id", job.Model }, { "prompt_tokens", job.PromptTokens },
                    { "completion_tokens", job.CompletionTokens }, { "charged_tokens", job.Price },
                    { "balance_tokens", dev.Balance }, { "ledger_hash", row.Hash }
                });
            }
        }

        private void GenerateTextStream(HttpListenerContext ctx, Device dev, Dictionary<string, object> req)
        {
            string err;
            TextJob job = BuildText(req, out err);
            if (job == null) { Error(ctx, 400, err); return; }
            lock (_gate)
            {
                // Refused before the stream opens, so the client sees the 402 status itself.
                if (dev.Balance < job.Price) { Error(ctx, 402, ShortBalance(job.Price, dev.Balance)); return; }
            }
            HttpListenerResponse resp = ctx.Response;
            resp.StatusCode = 200;
            resp.ContentType = "text/event-stream; charset=utf-8";
            resp.SendChunked = true;
            resp.Headers["Cache-Control"] = "no-cache";
            Stream os = resp.OutputStream;
            try
            {
                string[] pieces = job.Text.Split(' ');
                for (int i = 0; i < pieces.Length; i += 3)
                {
                    string delta = string.Join(" ", pieces.Skip(i).Take(3)) + (i + 3 < pieces.Length ? " " : "");
                    WriteEvent(os, null, new Dictionary<string, object> { { "delta", delta } });
                    Thread.Sleep(25);
                }
                // The text is charged once it is fully sent; a stream the client dropped fails on a write above and is not charged.
                LedgerRow row;
                double balance;
                lock (_gate)
                {
                    row = ChargeText(dev, job);
                    balance = dev.Balance;
                }
                if (row == null) WriteEvent(os, "error", new Dictionary<string, object> { { "error", "Недостаточно токенов: " + ShortBalance(job.Price, balance) } });
                else WriteEvent(os, "done", new Dictionary<string, object>
                {
                    { "done", true }, { "prompt_tokens", job.PromptTokens }, { "completion_tokens", job.CompletionTokens },
                    { "charged_tokens", job.Price }, { "balance_tokens", balance }, { "ledger_hash", row.Hash }
                });
                os.Close();
            }
            catch
            {
                try { resp.Abort(); } catch { }
            }
        }

        private static void WriteEvent(Stream os, string eventName, Dictionary<string, object> data)
        {
            string text = (eventName != null ? "event: " + eventName + "\n" : "") + "data: " + new JavaScriptSerializer().Serialize(data) + "\n\n";
            byte[] b = Encoding.UTF8.GetBytes(text);
            os.Write(b, 0, b.Length);
            os.Flush();
        }

        // ---- image ----

        private void GenerateImage(HttpListenerContext ctx, Device dev, Dictionary<string, object> req)
        {
            string model = Str(req, "image_model");
            string prompt = Str(req, "prompt").Trim();
            string style = Str(req, "style");
            string aspect = Str(req, "aspect");
            double price;
            if (!ImagePrices.TryGetValue(model, out price)) { Error(ctx, 400, "неизвестная модель изображения: " + model); return; }
            if (prompt.Length == 0) { Error(ctx, 400, "пустой запрос"); return; }
            int w, hgt;
            if (!AspectSize(aspect, out w, out hgt)) { Error(ctx, 400, "неверный формат кадра: " + aspect); return; }
            lock (_gate)
            {
                if (dev.Balance < price) { Error(ctx, 402, ShortBalance(price, dev.Balance)); return; }
            }
            byte[] png = DrawImage(prompt + "|" + style + "|" + model, w, hgt);
            string headline = Str(req, "cover_headline").Trim();
            if (headline.Length == 0) headline = string.Join(" ", prompt.Split(' ').Take(3)).ToUpperInvariant();
            lock (_gate)
            {
                if (dev.Balance < price) { Error(ctx, 402, ShortBalance(price, dev.Balance)); return; }
                dev.Images++;
                LedgerRow row = AddLedger(dev, "spend_image_" + aspect.Replace(":", "_"), -price, model + " · " + w + "x" + hgt);
                SendJson(ctx, 200, new Dictionary<string, object>
                {
                    { "ok", true }, { "image_b64", Convert.ToBase64String(png) }, { "image_model", model },
                    { "headline", headline }, { "subheadline", (string.IsNullOrEmpty(style) ? "" : style + " · ") + prompt },
                    { "badge", ImageBadges[model] }, { "charged_tokens", price }, { "balance_tokens", dev.Balance },
                    { "ledger_hash", row.Hash }
                });
            }
        }

        /// <summary>"W:H" → a frame whose long side is 640 px, e.g. 16:9 → 640×360.</summary>
        private static bool AspectSize(string aspect, out int w, out int h)
        {
            w = h = 0;
            string[] p = (aspect ?? "").Split(':');
            int a, b;
            if (p.Length != 2 || !int.TryParse(p[0], out a) || !int.TryParse(p[1], out b) || a <= 0 || b <= 0 || a > 32 || b > 32) return false;
            if (a >= b) { w = 640; h = (int)Math.Round(640.0 * b / a); }
            else { h = 640; w = (int)Math.Round(640.0 * a / b); }
            return true;
        }

        /// <summary>A gradient with soft circles, all colours and places taken from the request's hash.</summary>
        private static byte[] DrawImage(string seedText, int w, int h)
        {
            byte[] s;
            using (SHA256 sha = SHA256.Create()) s = sha.ComputeHash(Encoding.UTF8.GetBytes(seedText));
            using (Bitmap bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb))
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (LinearGradientBrush bg = new LinearGradientBrush(new Rectangle(0, 0, w, h),
                    Color.FromArgb(s[0], s[1], s[2]), Color.FromArgb(s[3], s[4], s[5]), s[6] * 360f / 256f))
                    g.FillRectangle(bg, 0, 0, w, h);
                for (int i = 0; i < 6; i++)
                {
                    int b = 7 + i * 4;
                    int r = 20 + s[b] * Math.Min(w, h) / 512;
                    using (SolidBrush br = new SolidBrush(Color.FromArgb(90, s[b + 1], s[b + 2], s[b + 3])))
                        g.FillEllipse(br, s[b + 1] * w / 256 - r, s[b + 2] * h / 256 - r, 2 * r, 2 * r);
                }
                using (MemoryStream ms = new MemoryStream())
                {
                    bmp.Save(ms, ImageFormat.Png);
                    return ms.ToArray();
                }
            }
        }

        // ---- proof of useful work ----

        private void IssueWork(HttpListenerContext ctx, Device dev, Dictionary<string, object> req)
        {
            string tier = Str(req, "work_tier");
            int units = Int(req, "expected_units");
            if (!WorkRates.ContainsKey(tier)) { Error(ctx, 400, "неизвестный тип работы: " + tier); return; }
            if (units < 1 || units > 60) { Error(ctx, 400, "expected_units вне 1..60"); return; }
            Ticket t = new Ticket { Token = "wt_" + RandomHex(16), DeviceId = dev.Id, Tier = tier, ExpectedUnits = units, Seed = RandomHex(16) };
            lock (_gate) _tickets[t.Token] = t;
            SendJson(ctx, 200, new Dictionary<string, object>
            {
                { "ok", true }, { "work_token", t.Token }, { "work_tier", t.Tier }, { "expected_units", t.ExpectedUnits }, { "challenge_seed", t.Seed }
            });
        }

        private void ClaimWork(HttpListenerContext ctx, Device dev, Dictionary<string, object> req)
        {
            string token = Str(req, "work_token");
            int units = Int(req, "completed_units");
            string artifact = Str(req, "artifact_sha256");
            string proof = Str(req, "work_proof_hash").ToLowerInvariant();
            lock (_gate)
            {
                Ticket t;
                if (!_tickets.TryGetValue(token, out t) || t.DeviceId != dev.Id) { Error(ctx, 404, "рабочий билет не найден"); return; }
                if (t.Claimed) { Error(ctx, 409, "рабочий билет уже зачтён"); return; }
                if (units < 1 || units > t.ExpectedUnits) { Error(ctx, 400, "выполнено " + units + " ед. при заявленных " + t.ExpectedUnits); return; }
                if (artifact.Length != 64 || !artifact.All(c => "0123456789abcdef".IndexOf(c) >= 0)) { Error(ctx, 400, "artifact_sha256 не является SHA-256"); return; }
                // The same material HardwareSecurity.ComputeWorkProofHash hashes: seed:artifact:device:units.
                string expected = Sha256Hex(Encoding.UTF8.GetBytes(t.Seed + ":" + artifact + ":" + dev.Id + ":" + units.ToString(CultureInfo.InvariantCulture)));
                if (proof != expected) { Error(ctx, 400, "доказательство работы не сходится с билетом"); return; }
                t.Claimed = true;

                long today = UtcDay();
                if (dev.LastClaimDay == today) { }
                else if (dev.LastClaimDay == today - 1) dev.StreakDays++;
                else dev.StreakDays = 1;
                dev.LastClaimDay = today;
                bool bonus = dev.StreakDays >= StreakBonusDays;

                double credited = Math.Round(units * WorkRates[t.Tier] * (bonus ? 1 + StreakBonus : 1), 2);
                string tx = t.Tier.StartsWith("datanode") ? "earn_datanode" : "earn_gpu_work";
                LedgerRow row = AddLedger(dev, tx, credited, t.Tier + " · " + units + " ед. · серия " + dev.StreakDays + " дн.");

                Device referrer;
                if (dev.ReferrerId != null && _byId.TryGetValue(dev.ReferrerId, out referrer))
                {
                    double share = Math.Round(credited * ReferralShare, 2);
                    referrer.ReferralEarned = Math.Round(referrer.ReferralEarned + share, 2);
                    AddLedger(referrer, "earn_referral", share, "10% PoUW " + dev.Id);
                }
                SendJson(ctx, 200, new Dictionary<string, object>
                {
                    { "ok", true }, { "credited_tokens", credited }, { "balance_tokens", dev.Balance },
                    { "streak_days", dev.StreakDays }, { "streak_bonus_active", bonus }, { "ledger_hash", row.Hash }
                });
            }
        }

        // ---- hub: referral, link code, checkout ----

        private void ApplyReferral(HttpListenerContext ctx, Device dev, Dictionary<string, object> req)
        {
            string code = Str(req, "referral_code").Trim().ToUpperInvariant();
            lock (_gate)
            {
                Device owner = _byId.Values.FirstOrDefault(d => d.ReferralCode == code);
                if (owner == null) { Error(ctx, 404, "реферальный код не найден"); return; }
                if (owner == dev) { Error(ctx, 400, "нельзя применить собственный реферальный код"); return; }
                if (dev.ReferrerId != null) { Error(ctx, 409, "реферальный код уже применён на этом устройстве"); return; }
                dev.ReferrerId = owner.Id;
                owner.ReferralsCount++;
                SendJson(ctx, 200, new Dictionary<string, object>
                {
                    { "ok", true }, { "message", "Код " + code + " активирован: пригласившему начисляется 10% ваших PoUW-начислений." }
                });
            }
        }

        private void LinkCode(HttpListenerContext ctx, Device dev)
        {
            lock (_gate)
            {
                string code;
                do code = RandomCode(6); while (_linkCodes.ContainsKey(code));
                _linkCodes[code] = dev.Id;
                SendJson(ctx, 200, new Dictionary<string, object> { { "ok", true }, { "code", code } });
            }
        }

        private void Checkout(HttpListenerContext ctx, Device dev, Dictionary<string, object> req)
        {
            string pack = Str(req, "package_id");
            double[] p;
            if (!Packs.TryGetValue(pack, out p)) { Error(ctx, 400, "неизвестный пакет: " + pack); return; }
            string orderId = "ord_" + RandomHex(6);
            lock (_gate) _orders[orderId] = new[] { dev.Id, pack, "unpaid" };
            SendJson(ctx, 200, new Dictionary<string, object>
            {
                { "ok", true }, { "order_id", orderId }, { "checkout_url", BaseUrl + "/pay/" + orderId }
            });
        }

        /// <summary>The checkout link's page: there is no payment provider behind the stand-in.</summary>
        private void PayPage(HttpListenerContext ctx, string orderId)
        {
            string[] o;
            lock (_gate) _orders.TryGetValue(orderId, out o);
            if (o == null) { SendBytes(ctx, 404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Заказ не найден.")); return; }
            string text = "Заказ " + orderId + " (" + o[1] + "): статус " + o[2] + ". Оплата в стенде сервера недоступна — заказ остаётся неоплаченным.";
            SendBytes(ctx, 200, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text));
        }

        // ---- updates ----

        private string UpdateFilePath { get { return "/studio/v1/update/AURA_GraphiteStudio_Setup_" + _updateVersion + ".exe"; } }

        private void UpdateLatest(HttpListenerContext ctx)
        {
            SendJson(ctx, 200, new Dictionary<string, object>
            {
                { "latest_version", _updateVersion }, { "download_url", BaseUrl + UpdateFilePath },
                { "sha256", UpdateSha256 }
            });
        }

        // ---- plumbing ----

        private static Dictionary<string, object> Parse(byte[] body)
        {
            if (body.Length == 0) return new Dictionary<string, object>();
            try { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body)) ?? new Dictionary<string, object>(); }
            catch { return new Dictionary<string, object>(); }
        }

        private static string Str(Dictionary<string, object> d, string k) { return d.ContainsKey(k) && d[k] != null ? Convert.ToString(d[k], CultureInfo.InvariantCulture) : ""; }
        private static bool Bool(Dictionary<string, object> d, string k) { try { return d.ContainsKey(k) && Convert.ToBoolean(d[k]); } catch { return false; } }
        private static int Int(Dictionary<string, object> d, string k) { try { return d.ContainsKey(k) ? Convert.ToInt32(d[k], CultureInfo.InvariantCulture) : 0; } catch { return 0; } }

        private static void SendJson(HttpListenerContext ctx, int status, Dictionary<string, object> obj)
        {
            SendBytes(ctx, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 }.Serialize(obj)));
        }

        private static void Error(HttpListenerContext ctx, int status, string error)
        {
            SendJson(ctx, status, new Dictionary<string, object> { { "error", error } });
        }

        private static void SendBytes(HttpListenerContext ctx, int status, string contentType, byte[] data)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.OutputStream.Close();
        }

        private static string Money(double v) { return v.ToString("0.00", CultureInfo.InvariantCulture); }
        private static long UnixNow() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }
        private static long UtcDay() { return UnixNow() / 86400; }

        private string RandomHex(int bytes)
        {
            byte[] b = new byte[bytes];
            lock (_rng) _rng.GetBytes(b);
            return string.Concat(b.Select(x => x.ToString("x2")));
        }

        private string RandomCode(int len)
        {
            byte[] b = new byte[len];
            lock (_rng) _rng.GetBytes(b);
            return new string(b.Select(x => CodeAlphabet[x % CodeAlphabet.Length]).ToArray());
        }

        private static string Sha256Hex(byte[] data)
        {
            using (SHA256 sha = SHA256.Create()) return string.Concat(sha.ComputeHash(data).Select(x => x.ToString("x2")));
        }
    }
}
