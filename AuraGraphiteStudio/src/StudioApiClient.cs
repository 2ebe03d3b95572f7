/*
 * Client for a remote token-accounting server that speaks JSON over HTTP: it handles device
 * registration, wallet sync, text and image generation (including streamed text), work tickets,
 * referrals, account link codes and top-up checkout. Every call except the streaming one goes
 * through SendJson. SendJson builds the request with CreateDirectRequest, can attach headers from
 * HardwareSecurity.CreateSignedHeaders, and returns the parsed JSON object plus the status and
 * error text through out parameters. Public methods turn that loosely typed dictionary into result
 * objects, with GetDouble and GetInt defaulting to zero. Signed calls carry _cfg.DeviceId, which
 * RegisterAndSyncWallet stores and saves, so registration comes before wallet and work calls.
 * Network and HTTP failures come back as results with Ok false instead of exceptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using AuraGraphiteStudio.Core;

namespace AuraGraphiteStudio
{
    /// <summary>
    /// Apart from the shared config object, whose DeviceId registration may rewrite and save, an
    /// instance keeps only fixed settings. Each method call builds and finishes its own HTTP
    /// request.
    /// </summary>
    public sealed class StudioApiClient
    {
        private readonly string _serverBase;
        private readonly HardwareIdentity _id;
        private readonly StudioConfig _cfg;
        /// <summary>
        /// The limit is raised to 32 * 1024 * 1024 = 33,554,432 characters so that large responses,
        /// such as base64 image payloads, fit under the serializer's length check. The same
        /// instance does both serializing and deserializing.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };

        public StudioApiClient(StudioConfig cfg, HardwareIdentity id)
        {
            _cfg = cfg;
            _id = id;
            // The server address is chosen in this order: the environment variable, then the
            // config override, then the built-in default. Values that are empty or only whitespace
            // count as unset.
            string env = Environment.GetEnvironmentVariable("AURA_STUDIO_SERVER") ?? "";
            string resolved = !string.IsNullOrWhiteSpace(env) ? env :
                              !string.IsNullOrWhiteSpace(cfg.ServerBaseOverride) ? cfg.ServerBaseOverride :
                              "https://tokens.backend.example";
            _serverBase = resolved.TrimEnd('/');
            // Runs once per client, before any request is created.
            HardwareSecurity.HardenNetworking();
        }

        public string ServerBase { get { return _serverBase; } }

        /// <summary>
        /// Proxy = null makes requests skip any system proxy. Timeout covers getting the request
        /// stream and the response. ReadWriteTimeout covers each read or write on the streams. Both
        /// are 90 seconds. The JSON content type is set even on GET requests, which have no body.
        /// </summary>
        private HttpWebRequest CreateDirectRequest(string method, string path)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(_serverBase + path);
            req.Method = method;
            req.Proxy = null;
            req.UserAgent = "AURA-Graphite-Studio/" + StudioMeta.Version;
            req.Timeout = 90000;
            req.ReadWriteTimeout = 90000;
            req.ContentType = "application/json; charset=utf-8";
            return req;
        }

        /// <summary>
        /// Return contract: on success, the parsed object. On an HTTP error status with a JSON
        /// body, that body's object is still returned, so callers must check httpStatus as well as
        /// null. On no response, or an error body that is not JSON, it returns null. httpStatus
        /// stays 0 when no response arrived. rawError takes the body's "error" field, else the raw
        /// error body, else the exception message.
        /// </summary>
        private Dictionary<string, object> SendJson(string method, string path, object payloadObj, bool signed, out int httpStatus, out string rawError)
        {
            httpStatus = 0;
            rawError = "";
            // The body is serialized once, before signing, so the signed bytes are exactly the
            // bytes written. With no payload the empty array is still what gets signed.
            byte[] body = payloadObj != null ? Encoding.UTF8.GetBytes(_json.Serialize(payloadObj)) : new byte[0];
            HttpWebRequest req = CreateDirectRequest(method, path);

            if (signed)
            {
                // The headers are computed from the device id, the hardware hash, the method, the
                // relative path (not the full URL) and the body bytes. Each one is copied onto the
                // request, and a name that appears twice replaces the earlier value.
                Dictionary<string, string> hdrs = HardwareSecurity.CreateSignedHeaders(_cfg.DeviceId, _id.HwidHash, method, path, body, StudioMeta.DataRoot);
                foreach (KeyValuePair<string, string> kv in hdrs) req.Headers[kv.Key] = kv.Value;
            }

            try
            {
                // Only POST and PUT write a body. A GET sends nothing but was signed over the
                // empty array.
                if (method == "POST" || method == "PUT")
                {
                    req.ContentLength = body.Length;
                    using (Stream rs = req.GetRequestStream()) rs.Write(body, 0, body.Length);
                }

                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    httpStatus = (int)resp.StatusCode;
                    using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    {
                        string text = sr.ReadToEnd();
                        // The response text must be a JSON object to come back as a string-keyed
                        // dictionary.
                        return (Dictionary<string, object>)_json.Deserialize(text, typeof(Dictionary<string, object>));
                    }
                }
            }
            catch (WebException wex)
            {
                // HttpWebRequest throws WebException for non-success statuses, and the server's
                // response is attached. Connection failures and timeouts have no Response and take
                // the else branch.
                HttpWebResponse eresp = wex.Response as HttpWebResponse;
                if (eresp != null)
                {
                    httpStatus = (int)eresp.StatusCode;
                    try
                    {
                        using (StreamReader sr = new StreamReader(eresp.GetResponseStream(), Encoding.UTF8))
                        {
                            string eText = sr.ReadToEnd();
                            Dictionary<string, object> obj = (Dictionary<string, object>)_json.Deserialize(eText, typeof(Dictionary<string, object>));
                            // A JSON error body without an "error" key keeps the whole body text
                            // as the error message.
                            if (obj != null && obj.ContainsKey("error")) rawError = Convert.ToString(obj["error"]);
                            else rawError = eText;
                            // The error object is returned along with the non-200 status, and
                            // callers treat that combination as failure.
                            return obj;
                        }
                    }
                    catch { rawError = wex.Message; }
                }
                else rawError = wex.Message;
                return null;
            }
        }

        /// <summary>
        /// The registration POST is unsigned, because a new device has no DeviceId yet to sign
        /// with. A null GPU name is sent as a placeholder string. On success the flow takes two
        /// round trips: this one, then a signed FetchWallet.
        /// </summary>
        public WalletSnapshot RegisterAndSyncWallet(string gpuName, double vramGb)
        {
            WalletSnapshot snap = new WalletSnapshot();
            int code;
            string err;
            Dictionary<string, object> t = SendJson("POST", "/studio/v1/register", new { hwid_hash = _id.HwidHash, public_key_pem = _id.PublicKeyPem, gpu_model = gpuName ?? "Detecting GPU", vram_gb = vramGb, binary_build_sha256 = "2.0.0", is_vm = _id.IsVm, hw_factors_valid = _id.HwFactorsValid }, false, out code, out err);
            // Three cases count as failure: no object, a non-200 status, or no device_id in the
            // reply. The note then shows the error text, or "HTTP <code>" when there is none.
            if (t == null || code != 200 || !t.ContainsKey("device_id"))
            {
                snap.Online = false;
                snap.StatusNote = "Нет связи с сервером учёта токенов (" + (string.IsNullOrEmpty(err) ? "HTTP " + code : err) + ")";
                return snap;
            }
            string did = Convert.ToString(t["device_id"]);
            // Config is written only when the server's id differs from the stored one, so a repeat
            // registration with the same id causes no save.
            if (_cfg.DeviceId != did) { _cfg.DeviceId = did; _cfg.Save(); }
            return FetchWallet();
        }

        /// <summary>
        /// Reads the wallet with a signed GET and maps every field into a snapshot. Any field the
        /// server leaves out becomes 0, "" or false rather than an error.
        /// </summary>
        public WalletSnapshot FetchWallet()
        {
            WalletSnapshot snap = new WalletSnapshot();
            snap.DeviceId = _cfg.DeviceId;
            // With no DeviceId the method returns without any network request, because a signed
            // call would have no device to name.
            if (string.IsNullOrWhiteSpace(_cfg.DeviceId)) { snap.Online = false; snap.StatusNote = "Устройство не привязано к серверу."; return snap; }
            int code;
            string err;
            Dictionary<string, object> w = SendJson("GET", "/studio/v1/wallet", null, true, out code, out err);
            // The status code here is 0 when the server could not be reached at all.
            if (w == null || code != 200) { snap.Online = false; snap.StatusNote = "Ошибка синхронизации кошелька (" + code + "): " + (string.IsNullOrEmpty(err) ? "сервер недоступен" : err); return snap; }

            snap.Online = true;
            snap.StatusNote = "Zero-Trust синхронизирован · Подпись ECDSA P-256 проверена";
            snap.BalanceTokens = GetDouble(w, "balance_tokens");
            snap.TotalEarned = GetDouble(w, "total_earned_tokens");
            snap.TotalSpent = GetDouble(w, "total_spent_tokens");
            snap.TotalPromptTokens = GetInt(w, "total_prompt_tokens");
            snap.TotalCompletionTokens = GetInt(w, "total_completion_tokens");
            snap.TotalImages = GetInt(w, "total_images_generated");
            // A boolean field is true only when present and convertible to true. A missing key
            // gives false.
            snap.IsVm = w.ContainsKey("is_vm") && Convert.ToBoolean(w["is_vm"]);
            snap.ReferralCode = w.ContainsKey("referral_code") ? Convert.ToString(w["referral_code"]) : "";
            snap.ReferredByActive = w.ContainsKey("referred_by_active") && Convert.ToBoolean(w["referred_by_active"]);
            snap.ReferralsCount = GetInt(w, "referrals_count");
            snap.ReferralEarnedTokens = GetDouble(w, "referral_earned_tokens");
            snap.StreakDays = GetInt(w, "streak_days");
            snap.StreakBonusActive = w.ContainsKey("streak_bonus_active") && Convert.ToBoolean(w["streak_bonus_active"]);
            snap.LinkedAccountId = w.ContainsKey("linked_account_id") ? Convert.ToString(w["linked_account_id"]) : "";

            // JavaScriptSerializer turns JSON arrays into ArrayList when the target is object, so
            // the ledger is tested for that type. A ledger of any other shape is ignored, and the
            // ledger stays empty.
            if (w.ContainsKey("ledger") && w["ledger"] is ArrayList)
            {
                ArrayList arr = (ArrayList)w["ledger"];
                foreach (object el in arr)
                {
                    Dictionary<string, object> row = el as Dictionary<string, object>;
                    // Entries that are not JSON objects are skipped, so the view can hold fewer
                    // rows than the server sent.
                    if (row == null) continue;
                    double delta = GetDouble(row, "delta_tokens");
                    // The timestamp is read as a double and then truncated to whole seconds, so
                    // 12.9 becomes 12. A missing value gives 0, which is the Unix epoch.
                    long ts = (long)GetDouble(row, "ts_unix");
                    // Seconds are added to the UTC epoch and the result is converted to local
                    // time. The display format that follows shows day, month and time but no year.
                    DateTime tDate = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(ts).ToLocalTime();
                    string txType = Convert.ToString(row.ContainsKey("tx_type") ? row["tx_type"] : "");
                    // A negative delta already carries "-" from ToString, so only non-negative
                    // values get "+". For example 2.5 shows as "+2.50 тк" and -1 as "-1.00 тк". A
                    // zero delta counts as earned. The number formats use the current culture's
                    // decimal separator.
                    snap.Ledger.Add(new LedgerEntryView
                    {
                        TimeStr = tDate.ToString("dd.MM HH:mm:ss"),
                        Operation = FormatTxType(txType),
                        DeltaStr = (delta >= 0 ? "+" : "") + delta.ToString("0.00") + " тк",
                        BalanceStr = GetDouble(row, "balance_after").ToString("0.00") + " тк",
                        Details = Convert.ToString(row.ContainsKey("ref_id") ? row["ref_id"] : ""),
                        HashStr = Convert.ToString(row.ContainsKey("hash") ? row["hash"] : ""),
                        IsEarn = delta >= 0
                    });
                }
            }
            return snap;
        }

        /// <summary>
        /// History is sent only for the "free" platform; any other value gets an empty list. Only
        /// the last 12 turns are looked at. With 20 turns, start = 8, so indices 8 to 19 are used.
        /// Null or blank turns are dropped, so fewer than 12 can be sent.
        /// </summary>
        private List<Dictionary<string, string>> BuildHistoryPayload(List<ChatTurn> history, string platform)
        {
            List<Dictionary<string, string>> list = new List<Dictionary<string, string>>();
            if (history != null && platform == "free")
            {
                int start = Math.Max(0, history.Count - 12);
                for (int i = start; i < history.Count; i++)
                {
                    ChatTurn t = history[i];
                    if (t == null || string.IsNullOrWhiteSpace(t.Content)) continue;
                    Dictionary<string, string> m = new Dictionary<string, string>();
                    m["role"] = t.Role;
                    m["content"] = t.Content;
                    list.Add(m);
                }
            }
            return list;
        }

        /// <summary>
        /// Signed POST. Success needs status 200 and an "ok" field that converts to true. A 402
        /// status becomes an insufficient-tokens message that carries the server's error text.
        /// </summary>
        public TextGenResult GenerateText(string prompt, string platform, string modelId, string tone, bool strictFacts, List<ChatTurn> history = null)
        {
            var hpay = BuildHistoryPayload(history, platform);
            int code; string err;
            Dictionary<string, object> d = SendJson("POST", "/studio/v1/generate/text", new { prompt = prompt, platform = platform, model_id = modelId, tone = tone, strict_facts = strictFacts, history = hpay }, true, out code, out err);
            if (d == null || code != 200 || !d.ContainsKey("ok") || !Convert.ToBoolean(d["ok"]))
            {
                // With no server text, the generic error names the status, which is 0 if no
                // response arrived.
                return new TextGenResult { Ok = false, Error = code == 402 ? "Недостаточно токенов: " + err : "Ошибка сервера (" + code + "): " + (string.IsNullOrEmpty(err) ? "нет ответа от сервера" : err) };
            }
            // A missing model_id falls back to the requested modelId. Token counts and charges
            // default to 0 when absent.
            return new TextGenResult
            {
                Ok = true,
                Text = Convert.ToString(d.ContainsKey("text") ? d["text"] : ""),
                ModelId = Convert.ToString(d.ContainsKey("model_id") ? d["model_id"] : modelId),
                PromptTokens = GetInt(d, "prompt_tokens"),
                CompletionTokens = GetInt(d, "completion_tokens"),
                ChargedTokens = GetDouble(d, "charged_tokens"),
                BalanceAfter = GetDouble(d, "balance_tokens"),
                LedgerHash = Convert.ToString(d.ContainsKey("ledger_hash") ? d["ledger_hash"] : "")
            };
        }

        /// <summary>
        /// Uses its own request instead of SendJson, because the response is read line by line as
        /// server-sent events while it arrives. The payload, history rules and signing match
        /// GenerateText, so the 404 fallback below can repeat the same call.
        /// </summary>
        public TextGenResult GenerateTextStream(string prompt, string platform, string modelId, string tone, bool strictFacts,
                                                 List<ChatTurn> history, Action<string> onDelta, CancellationToken ct)
        {
            string pathStream = "/studio/v1/generate/text/stream";
            var payload = new { prompt = prompt, platform = platform, model_id = modelId, tone = tone, strict_facts = strictFacts, history = BuildHistoryPayload(history, platform) };
            // Serialized once, so the bytes signed below are identical to the bytes written to the
            // request stream.
            byte[] body = Encoding.UTF8.GetBytes(_json.Serialize(payload));
            HttpWebRequest req = CreateDirectRequest("POST", pathStream);
            req.Accept = "text/event-stream";
            Dictionary<string, string> hdrs = HardwareSecurity.CreateSignedHeaders(_cfg.DeviceId, _id.HwidHash, "POST", pathStream, body, StudioMeta.DataRoot);
            foreach (KeyValuePair<string, string> kv in hdrs) req.Headers[kv.Key] = kv.Value;
            req.ContentLength = body.Length;
            // When the token is cancelled, the request is aborted. That makes a blocked
            // GetResponse or ReadLine throw a WebException, which the catch block handles as an
            // abort. Errors from Abort are swallowed. Disposing the registration at the end
            // unhooks the callback.
            using (ct.Register(() => { try { req.Abort(); } catch { } }))
            {
                StringBuilder sb = new StringBuilder();
                TextGenResult result = new TextGenResult { ModelId = modelId };
                try
                {
                    using (Stream rs = req.GetRequestStream()) rs.Write(body, 0, body.Length);
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    {
                        string line;
                        // Only lines starting with "data:" carry events; other lines are skipped.
                        // For example, "data: {\"delta\":\"Hi\"}" yields the JSON text
                        // {"delta":"Hi"}.
                        while ((line = sr.ReadLine()) != null)
                        {
                            // Cancellation is also checked between lines, which stops reading even
                            // when the abort callback has not broken the read.
                            if (ct.IsCancellationRequested) { result.Aborted = true; break; }
                            if (!line.StartsWith("data:")) continue;
                            string json = line.Substring(5).Trim();
                            if (string.IsNullOrEmpty(json)) continue;
                            Dictionary<string, object> evt = null;
                            // A data line that fails to parse is skipped, and the stream goes on.
                            try { evt = (Dictionary<string, object>)_json.Deserialize(json, typeof(Dictionary<string, object>)); }
                            catch { continue; }
                            if (evt == null) continue;
                            // An error event ends the call with Ok false and no Text, even though
                            // earlier deltas were already passed to onDelta.
                            if (evt.ContainsKey("error"))
                            {
                                result.Ok = false;
                                result.Error = Convert.ToString(evt["error"]);
                                return result;
                            }
                            // Each non-empty delta is added to the running text and passed to
                            // onDelta at once, on the thread that called this method.
                            if (evt.ContainsKey("delta"))
                            {
                                string d = Convert.ToString(evt["delta"]);
                                if (!string.IsNullOrEmpty(d))
                                {
                                    sb.Append(d);
                                    if (onDelta != null) onDelta(d);
                                }
                            }
                            // One event can carry both a last delta and done. The delta is handled
                            // first, so the final Text includes it. Usage figures come only from
                            // this done event.
                            if (evt.ContainsKey("done") && Convert.ToBoolean(evt["done"]))
                            {
                                result.Ok = true;
                                result.Text = sb.ToString();
                                result.PromptTokens = GetInt(evt, "prompt_tokens");
                                result.CompletionTokens = GetInt(evt, "completion_tokens");
                                result.ChargedTokens = GetDouble(evt, "charged_tokens");
                                result.BalanceAfter = GetDouble(evt, "balance_tokens");
                                result.LedgerHash = Convert.ToString(evt.ContainsKey("ledger_hash") ? evt["ledger_hash"] : "");
                                return result;
                            }
                        }
                    }
                    // The stream ended without a done event. Any text that arrived counts as
                    // success, but the token counts stay at 0.
                    result.Text = sb.ToString();
                    result.Ok = result.Text.Length > 0;
                    if (ct.IsCancellationRequested) result.Aborted = true;
                    if (!result.Ok && string.IsNullOrEmpty(result.Error)) result.Error = "Поток завершился без ответа.";
                    return result;
                }
                catch (WebException wex)
                {
                    // After cancellation the abort shows up here as a WebException. The text
                    // received so far is kept and marked Aborted instead of being reported as an
                    // error.
                    if (ct.IsCancellationRequested)
                    {
                        result.Text = sb.ToString();
                        result.Ok = result.Text.Length > 0;
                        result.Aborted = true;
                        return result;
                    }
                    // Code is 0 when no HTTP response exists, for example after a connection
                    // failure or timeout.
                    HttpWebResponse er = wex.Response as HttpWebResponse;
                    int code = er != null ? (int)er.StatusCode : 0;
                    if (code == 404)
                    {
                        // A 404 from the streaming endpoint means the server does not offer
                        // streaming, so the request is repeated once through the non-streaming
                        // endpoint with the same arguments. Any deltas already passed to onDelta
                        // are not undone, but a 404 normally arrives before any stream body.
                        // The 404 response is closed first so its connection goes back to the pool.
                        er.Close();
                        return GenerateText(prompt, platform, modelId, tone, strictFacts, history);
                    }
                    // The exception message is the default error text. It is replaced by the
                    // "error" field when the error body parses as JSON with that key.
                    string err = wex.Message;
                    if (er != null)
                    {
                        try
                        {
                            using (StreamReader osr = new StreamReader(er.GetResponseStream(), Encoding.UTF8))
                            {
                                Dictionary<string, object> oo = (Dictionary<string, object>)_json.Deserialize(osr.ReadToEnd(), typeof(Dictionary<string, object>));
                                if (oo != null && oo.ContainsKey("error")) err = Convert.ToString(oo["error"]);
                            }
                        }
                        catch { }
                    }
                    // As in GenerateText, 402 maps to the insufficient-tokens message. Every other
                    // failure names the stream status.
                    return new TextGenResult { Ok = false, Error = code == 402 ? "Недостаточно токенов: " + err : "Ошибка потока (" + code + "): " + err };
                }
            }
        }

        /// <summary>
        /// Signed POST. A null headline is sent as "", and a null or empty model falls back to
        /// "z-image-turbo" in the payload.
        /// </summary>
        public ImageGenResult GenerateImage(string prompt, string style, string aspect, string coverHeadline, string imageModel = "z-image-turbo")
        {
            int code; string err;
            Dictionary<string, object> d = SendJson("POST", "/studio/v1/generate/image", new { prompt = prompt, style = style, aspect = aspect, cover_headline = coverHeadline ?? "", image_model = string.IsNullOrEmpty(imageModel) ? "z-image-turbo" : imageModel }, true, out code, out err);
            if (d == null || code != 200 || !d.ContainsKey("ok") || !Convert.ToBoolean(d["ok"]))
            {
                return new ImageGenResult { Ok = false, Error = code == 402 ? "Недостаточно токенов: " + err : "Ошибка сервера (" + code + "): " + (string.IsNullOrEmpty(err) ? "нет ответа от сервера" : err) };
            }

            // If the server sends no image_b64, the result is still Ok but LocalImagePath is
            // empty.
            string b64 = Convert.ToString(d.ContainsKey("image_b64") ? d["image_b64"] : "");
            string localPath = "";
            if (!string.IsNullOrEmpty(b64))
            {
                // Malformed base64 is reported as a failed result rather than thrown to the UI.
                byte[] png;
                try { png = Convert.FromBase64String(b64); }
                catch (FormatException) { return new ImageGenResult { Ok = false, Error = "Сервер вернул повреждённое изображение." }; }
                // The file name comes from local time to the second, giving
                // aura_yyyyMMdd_HHmmss.png. WriteAllBytes needs the output folder to exist
                // already, and its IO exceptions are not caught here.
                localPath = Path.Combine(StudioMeta.OutputImagesDir, "aura_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".png");
                File.WriteAllBytes(localPath, png);
            }

            return new ImageGenResult
            {
                Ok = true,
                LocalImagePath = localPath,
                ImageModel = Convert.ToString(d.ContainsKey("image_model") ? d["image_model"] : imageModel),
                Headline = Convert.ToString(d.ContainsKey("headline") ? d["headline"] : ""),
                Subheadline = Convert.ToString(d.ContainsKey("subheadline") ? d["subheadline"] : ""),
                Badge = Convert.ToString(d.ContainsKey("badge") ? d["badge"] : ""),
                ChargedTokens = GetDouble(d, "charged_tokens"),
                BalanceAfter = GetDouble(d, "balance_tokens"),
                LedgerHash = Convert.ToString(d.ContainsKey("ledger_hash") ? d["ledger_hash"] : "")
            };
        }

        /// <summary>
        /// A ticket needs a registered device. The requested unit count is clamped to between 1 and
        /// 60: 0 becomes 1, 100 becomes 60, 25 stays 25.
        /// </summary>
        public WorkTicket IssueWorkTicket(string workTier, int expectedUnits)
        {
            if (string.IsNullOrWhiteSpace(_cfg.DeviceId))
                return new WorkTicket { Ok = false, Error = "Устройство не зарегистрировано." };
            int code; string err;
            Dictionary<string, object> d = SendJson("POST", "/studio/v1/work/issue", new { work_tier = workTier, expected_units = Math.Max(1, Math.Min(60, expectedUnits)) }, true, out code, out err);
            if (d == null || code != 200 || !d.ContainsKey("ok") || !Convert.ToBoolean(d["ok"]))
                return new WorkTicket { Ok = false, Error = string.IsNullOrEmpty(err) ? "HTTP " + code : err };
            // ExpectedUnits comes from the server's reply, not the request, and is 0 if absent.
            // ClaimWorkTicket uses it as the cap on claimed units.
            return new WorkTicket
            {
                Ok = true,
                WorkToken = Convert.ToString(d.ContainsKey("work_token") ? d["work_token"] : ""),
                WorkTier = Convert.ToString(d.ContainsKey("work_tier") ? d["work_tier"] : workTier),
                ExpectedUnits = GetInt(d, "expected_units"),
                ChallengeSeed = Convert.ToString(d.ContainsKey("challenge_seed") ? d["challenge_seed"] : "")
            };
        }

        /// <summary>
        /// Checks first that the ticket is valid and the device is registered, and sends nothing if
        /// either check fails.
        /// </summary>
        public WorkClaimResult ClaimWorkTicket(WorkTicket ticket, int completedUnits, string artifactSha256, bool isIdleTurbo, string trainerReceipt = "")
        {
            if (ticket == null || !ticket.Ok || string.IsNullOrWhiteSpace(ticket.WorkToken))
                return new WorkClaimResult { Ok = false, Error = "Недействительный рабочий билет." };
            if (string.IsNullOrWhiteSpace(_cfg.DeviceId))
                return new WorkClaimResult { Ok = false, Error = "Устройство не зарегистрировано." };

            // Units are clamped to between 1 and the ticket's expected units, and that cap is at
            // least 1. With ExpectedUnits 10: 15 becomes 10 and 0 becomes 1. With ExpectedUnits 0
            // every claim becomes 1.
            int units = Math.Max(1, Math.Min(completedUnits, Math.Max(1, ticket.ExpectedUnits)));
            // The hash is trimmed and lowercased, so the proof below and the artifact_sha256 field
            // are built from the same text.
            string artSha = (artifactSha256 ?? "").Trim().ToLowerInvariant();
            // The proof uses the clamped units, the same value sent as completed_units, so the two
            // stay consistent.
            string proof = HardwareSecurity.ComputeWorkProofHash(ticket.ChallengeSeed, artSha, _cfg.DeviceId, units);
            int code; string err;
            Dictionary<string, object> d = SendJson("POST", "/studio/v1/work/claim", new
            {
                work_token = ticket.WorkToken,
                completed_units = units,
                artifact_sha256 = artSha,
                work_proof_hash = proof,
                is_idle_turbo = isIdleTurbo,
                trainer_receipt = trainerReceipt ?? ""
            }, true, out code, out err);
            if (d == null || code != 200 || !d.ContainsKey("ok") || !Convert.ToBoolean(d["ok"]))
                return new WorkClaimResult { Ok = false, Error = string.IsNullOrEmpty(err) ? "HTTP " + code : err };

            return new WorkClaimResult
            {
                Ok = true,
                CreditedTokens = GetDouble(d, "credited_tokens"),
                BalanceAfter = GetDouble(d, "balance_tokens"),
                StreakDays = GetInt(d, "streak_days"),
                StreakBonusActive = d.ContainsKey("streak_bonus_active") && Convert.ToBoolean(d["streak_bonus_active"]),
                LedgerHash = Convert.ToString(d.ContainsKey("ledger_hash") ? d["ledger_hash"] : "")
            };
        }

        /// <summary>
        /// The code is trimmed before sending, and a null code is sent as "".
        /// </summary>
        public ApiActionResult ApplyReferralCode(string referralCode)
        {
            int code; string err;
            Dictionary<string, object> d = SendJson("POST", "/studio/v1/referral/apply", new { referral_code = (referralCode ?? "").Trim() }, true, out code, out err);
            if (d == null || code != 200 || !d.ContainsKey("ok") || !Convert.ToBoolean(d["ok"]))
                return new ApiActionResult { Ok = false, Error = string.IsNullOrEmpty(err) ? "HTTP " + code : err };
            return new ApiActionResult { Ok = true, Message = Convert.ToString(d.ContainsKey("message") ? d["message"] : "Реферальный код активирован.") };
        }

        /// <summary>
        /// Sends an empty JSON object "{}" as the signed body. Value holds the code from the
        /// server, and the message text is fixed on the client side.
        /// </summary>
        public ApiActionResult CreateAccountLinkCode()
        {
            int code; string err;
            Dictionary<string, object> d = SendJson("POST", "/studio/v1/account/link-code", new { }, true, out code, out err);
            if (d == null || code != 200 || !d.ContainsKey("ok") || !Convert.ToBoolean(d["ok"]))
                return new ApiActionResult { Ok = false, Error = string.IsNullOrEmpty(err) ? "HTTP " + code : err };
            return new ApiActionResult { Ok = true, Value = Convert.ToString(d.ContainsKey("code") ? d["code"] : ""), Message = "Одноразовый код привязки к AURA Contenta действует 10 минут." };
        }

        /// <summary>
        /// On success, Value holds the checkout URL. The message names the order_id, which is empty
        /// if the server left it out.
        /// </summary>
        public ApiActionResult CreateTopupCheckout(string packageId)
        {
            int code; string err;
            Dictionary<string, object> d = SendJson("POST", "/studio/v1/billing/checkout", new { package_id = packageId }, true, out code, out err);
            if (d == null || code != 200 || !d.ContainsKey("ok") || !Convert.ToBoolean(d["ok"]))
                return new ApiActionResult { Ok = false, Error = string.IsNullOrEmpty(err) ? "HTTP " + code : err };
            return new ApiActionResult { Ok = true, Value = Convert.ToString(d.ContainsKey("checkout_url") ? d["checkout_url"] : ""), Message = "Заказ " + Convert.ToString(d.ContainsKey("order_id") ? d["order_id"] : "") + " создан." };
        }

        /// <summary>
        /// Exact names are matched before prefixes, and the order matters. For example,
        /// "spend_text_4b" gets its own label before the general "spend_text" prefix.
        /// "spend_image_" is tested before "spend_image", so "spend_image_16_9" becomes "...
        /// (16:9)". Unknown types are shown as they are.
        /// </summary>
        private static string FormatTxType(string t)
        {
            if (t == "welcome_bonus") return "Стартовый бонус";
            if (t == "admin_test_grant") return "Тестовый грант";
            if (t == "paid_topup") return "Пополнение баланса";
            if (t == "earn_referral") return "Реферал (+10% PoUW)";
            if (t == "earn_gpu_work") return "Вклад GPU (Graphite)";
            if (t == "earn_datanode") return "Вклад ПК (DataNode)";
            if (t == "spend_text_14b") return "Текст (14B Flagship)";
            if (t == "spend_text_4b") return "Текст (4B Pro)";
            if (t == "spend_text_1.7b") return "Текст (1.7B Fast)";
            if (t.StartsWith("spend_text")) return "Генерация текста";
            if (t.StartsWith("spend_image_")) return "Изображение HD (" + t.Substring("spend_image_".Length).Replace("_", ":") + ")";
            if (t.StartsWith("spend_image")) return "Генерация изображения";
            return t;
        }

        /// <summary>
        /// Returns 0 for a missing key, a null value or anything that does not convert. The
        /// invariant culture makes a string like "1.5" parse as 1.5 whatever the system's locale.
        /// </summary>
        private static double GetDouble(Dictionary<string, object> d, string k)
        {
            if (!d.ContainsKey(k) || d[k] == null) return 0;
            try { return Convert.ToDouble(d[k], CultureInfo.InvariantCulture); } catch { return 0; }
        }

        /// <summary>
        /// Convert.ToInt32 rounds non-integers to the nearest even number on ties, so 2.5 gives 2
        /// and 3.5 gives 4. Values outside the int range throw and are returned as 0.
        /// </summary>
        private static int GetInt(Dictionary<string, object> d, string k)
        {
            if (!d.ContainsKey(k) || d[k] == null) return 0;
            try { return Convert.ToInt32(d[k]); } catch { return 0; }
        }
    }
}
