/*
 * Parses the command line, then takes one of two paths. With --self-test-crypto it runs a headless
 * end-to-end pass against the studio API, writes a key=value report and returns an exit code.
 * Otherwise it starts the WPF application. Normal launches are limited to one instance per session
 * by a named mutex, and a second launch wakes the first through a named event and a wake.signal
 * file, then exits. Capture mode skips that check, and startup exceptions are logged to fatal.log
 * and shown in a message box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using AuraGraphiteStudio.Core;

namespace AuraGraphiteStudio
{
    public static class Program
    {
        /// <summary>
        /// Holds the single-instance mutex, created already owned, for the life of the process; it
        /// stays null in capture and self-test runs.
        /// </summary>
        private static Mutex _mutex;

        /// <summary>
        /// WPF needs the entry thread to be a single-threaded apartment to create the Application
        /// and its windows.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // Defaults used when a flag is absent: no capture folder, a visible window and the
            // normal UI path.
            string captureDir = null;
            bool minimized = false;
            bool cryptoSelfTest = false;
            if (args != null)
            {
                // Arguments match case-insensitively, and later ones overwrite earlier ones;
                // --capture with nothing after it is ignored, leaving captureDir null.
                for (int i = 0; i < args.Length; i++)
                {
                    if (string.Equals(args[i], "--capture", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                    {
                        captureDir = args[i + 1];
                    }
                    else if (string.Equals(args[i], "--minimized", StringComparison.OrdinalIgnoreCase))
                    {
                        minimized = true;
                    }
                    else if (string.Equals(args[i], "--self-test-crypto", StringComparison.OrdinalIgnoreCase))
                    {
                        cryptoSelfTest = true;
                    }
                }
            }

            // This branch returns before the single-instance check, so a self-test can run while a
            // studio window is already open, and it never creates a window.
            if (cryptoSelfTest)
            {
                // Headless e2e: identity → register → wallet → text-gen
                // → SSE streaming → image-gen → PoUW loop (issue → claim)
                // → second image → local cover overlay → link code → checkout.
                // Writes a report file. Exit codes:
                //   0 = online, 2 = registration not reachable,
                //   1 = hard failure.
                try
                {
                    // The worker script is looked up beside the executable, under ai_core, and
                    // passed into the identity lookup.
                    string workerPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ai_core", "graphite_worker.py");
                    HardwareIdentity idSelf = HardwareSecurity.GetIdentity(StudioMeta.DataRoot, workerPath);
                    StudioConfig cfgSelf = StudioConfig.Load();
                    StudioApiClient apiSelf = new StudioApiClient(cfgSelf, idSelf);
                    // Whether this call reports the wallet as online decides two things: whether
                    // the remaining online steps run at all, and whether the exit code is 0 or 2.
                    WalletSnapshot wallSelf = apiSelf.RegisterAndSyncWallet("Test RTX GPU", 8.0);
                    string reportSelf = System.IO.Path.Combine(StudioMeta.DataRoot, "crypto_selftest.txt");
                    StringBuilder rep = new StringBuilder();
                    rep.AppendLine("VERSION=" + StudioMeta.Version);
                    rep.AppendLine("HWID=" + idSelf.HwidHash);
                    rep.AppendLine("IS_VM=" + idSelf.IsVm);
                    rep.AppendLine("HW_FACTORS=" + idSelf.HwFactorsValid);
                    rep.AppendLine("KEY_MODE=" + idSelf.KeyStorageMode);
                    rep.AppendLine("ONLINE=" + wallSelf.Online);
                    rep.AppendLine("DEVICE_ID=" + wallSelf.DeviceId);
                    rep.AppendLine("REF_CODE=" + wallSelf.ReferralCode);
                    // Invariant culture keeps the report the same on every locale; a balance of
                    // 12.5 is always written as "12.50".
                    rep.AppendLine("BALANCE=" + wallSelf.BalanceTokens.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
                    rep.AppendLine("NOTE=" + wallSelf.StatusNote);
                    // When the wallet is offline, the report holds only the identity and wallet
                    // lines above.
                    if (wallSelf.Online)
                    {
                        TextGenResult textSelf = apiSelf.GenerateText("Тестовый пост для ВК", "vk", "aura-ru-pro", "Уверенный", true, null);
                        rep.AppendLine("GEN_TEXT_OK=" + textSelf.Ok);
                        rep.AppendLine("CHARGED=" + textSelf.ChargedTokens.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
                        rep.AppendLine("BALANCE_AFTER=" + textSelf.BalanceAfter.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
                        rep.AppendLine("LEDGER_HASH=" + textSelf.LedgerHash);

                        // Streaming with continuation history (SSE)
                        var historySelf = new List<ChatTurn>
                        {
                            new ChatTurn { Role = "user", Content = "Привет" },
                            new ChatTurn { Role = "assistant", Content = "Привет! Чем помочь?" }
                        };
                        // The delegate adds one to this counter for each streamed callback, so
                        // SSE_CHUNKS records how many deltas arrived, not their length.
                        int chunks = 0;
                        TextGenResult streamSelf = apiSelf.GenerateTextStream("Продолжи диалог в потоке", "free", "aura-ru-fast", "Дружелюбный", false, historySelf, delegate(string d) { chunks++; }, CancellationToken.None);
                        rep.AppendLine("SSE_STREAM_OK=" + streamSelf.Ok);
                        rep.AppendLine("SSE_CHUNKS=" + chunks);
                        rep.AppendLine("SSE_TEXT=" + streamSelf.Text);

                        // The first image is generated before any work credit is earned, so its
                        // result shows whether generation succeeds on the balance as it stands.
                        ImageGenResult imgSelf = apiSelf.GenerateImage("Кофе раф на тёмном мраморе", "фотореализм", "16:9", "СЕЗОННЫЙ РАФ", "z-image-turbo");
                        rep.AppendLine("GEN_IMG_BEFORE_POUW_OK=" + imgSelf.Ok);

                        // PoUW loop: issue → claim
                        WorkTicket ticket = apiSelf.IssueWorkTicket("datanode_dpo_pair", 30);
                        rep.AppendLine("POUW_ISSUE_OK=" + ticket.Ok);
                        // Appending the current UTC ticks gives each run a different artifact
                        // hash.
                        string artifactSelf = HardwareSecurity.Sha256Hex(Encoding.UTF8.GetBytes("e2e-pouw-v2-artifact-" + DateTime.UtcNow.Ticks));
                        // The claim uses the ticket just issued, with the same value 30, and runs
                        // even when ticket.Ok is false; both outcomes are recorded separately.
                        WorkClaimResult claim = apiSelf.ClaimWorkTicket(ticket, 30, artifactSelf, false, "");
                        rep.AppendLine("POUW_CLAIM_OK=" + claim.Ok);
                        rep.AppendLine("POUW_CREDITED=" + claim.CreditedTokens.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
                        rep.AppendLine("POUW_STREAK=" + claim.StreakDays);
                        rep.AppendLine("POUW_BALANCE_AFTER=" + claim.BalanceAfter.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));

                        // Second image on another model
                        ImageGenResult imgSelf2 = apiSelf.GenerateImage("Кофе раф на тёмном мраморе", "фотореализм", "16:9", "СЕЗОННЫЙ РАФ", "flux-schnell");
                        rep.AppendLine("GEN_IMG_AFTER_POUW_OK=" + imgSelf2.Ok);
                        rep.AppendLine("IMG_MODEL=" + imgSelf2.ImageModel);
                        rep.AppendLine("IMG_CHARGED=" + imgSelf2.ChargedTokens.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
                        rep.AppendLine("IMG_BALANCE_AFTER=" + imgSelf2.BalanceAfter.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
                        // True only when a path came back and the file is actually on disk.
                        rep.AppendLine("IMG_SAVED_EXISTS=" + (!string.IsNullOrEmpty(imgSelf2.LocalImagePath) && System.IO.File.Exists(imgSelf2.LocalImagePath)));

                        // Local cover overlay on the generated image, then cleanup.
                        if (imgSelf2.Ok && System.IO.File.Exists(imgSelf2.LocalImagePath))
                        {
                            // The overlay is rendered on the saved second image; its returned path
                            // is then checked for existence.
                            string coverSelf = LocalCoverComposer.RenderCoverOverlay(imgSelf2.LocalImagePath, "ТЕСТ ОБЛОЖКИ", "0 токенов локально", "AURA HD", "bottom", "#7C3AED");
                            rep.AppendLine("LOCAL_OVERLAY_OK=" + System.IO.File.Exists(coverSelf));
                            // Deletion errors are swallowed so that cleanup cannot turn a finished
                            // run into exit code 1.
                            try { if (System.IO.File.Exists(coverSelf)) System.IO.File.Delete(coverSelf); } catch { }
                            try { if (System.IO.File.Exists(imgSelf2.LocalImagePath)) System.IO.File.Delete(imgSelf2.LocalImagePath); } catch { }
                        }
                        var linkSelf = apiSelf.CreateAccountLinkCode();
                        // The link code counts as valid only if the call succeeded and the value
                        // is exactly six characters long.
                        rep.AppendLine("LINK_CODE_OK=" + (linkSelf.Ok && !string.IsNullOrEmpty(linkSelf.Value) && linkSelf.Value.Length == 6));
                        var checkoutSelf = apiSelf.CreateTopupCheckout("pack_100");
                        rep.AppendLine("CHECKOUT_OK=" + (checkoutSelf.Ok && !string.IsNullOrEmpty(checkoutSelf.Value)));
                    }
                    // The report is written only after every step has run. An exception at any
                    // earlier point skips it and goes to the catch.
                    System.IO.File.WriteAllText(reportSelf, rep.ToString(), Encoding.UTF8);
                    return wallSelf.Online ? 0 : 2;
                }
                catch (Exception exSelf)
                {
                    // A hard failure leaves the full exception text in a separate file instead of
                    // the report, then returns 1.
                    System.IO.File.WriteAllText(System.IO.Path.Combine(StudioMeta.DataRoot, "crypto_selftest_err.txt"), exSelf.ToString(), Encoding.UTF8);
                    return 1;
                }
            }

            // With a capture folder the single-instance check is skipped and a MainWindow opens in
            // capture mode.
            if (string.IsNullOrEmpty(captureDir))
            {
                bool createdNew;
                // The Local\ prefix scopes the mutex to the current logon session. createdNew
                // comes back false when another instance in this session already holds it.
                _mutex = new Mutex(true, "Local\\AURA_Graphite_Studio_SingleInstance_v1", out createdNew);
                if (!createdNew)
                {
                    try
                    {
                        // OpenExisting throws if no running instance has created the wake event.
                        // That is ignored, and the file below is still written.
                        using (EventWaitHandle wake = EventWaitHandle.OpenExisting("Local\\AURA_Graphite_Studio_Wake_v1"))
                        {
                            wake.Set();
                        }
                    }
                    catch
                    {
                    }
                    // Writes the current UTC ticks to a file in the data root as a second wake
                    // signal, then this launch exits with 0 without opening a window.
                    try { File.WriteAllText(Path.Combine(StudioMeta.DataRoot, "wake.signal"), DateTime.UtcNow.Ticks.ToString()); } catch { }
                    return 0;
                }
            }

            try
            {
                Application app = new Application();
                // Run blocks until the application shuts down, so the lines after it run only once
                // the UI has ended.
                app.Run(new MainWindow(minimized, captureDir));
                // Keeps the mutex referenced until after Run returns, so the single-instance lock
                // covers the whole UI session.
                if (_mutex != null) GC.KeepAlive(_mutex);
                return 0;
            }
            catch (Exception ex)
            {
                // The log write and the message box are each wrapped separately, so a failure in
                // one does not stop the other, and the exit code is 1 either way.
                try
                {
                    File.WriteAllText(Path.Combine(StudioMeta.DataRoot, "fatal.log"), ex.ToString());
                }
                catch
                {
                }
                try
                {
                    MessageBox.Show("Ошибка запуска AURA Graphite Studio:\n" + ex.Message, "AURA Graphite Studio", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                catch
                {
                }
                return 1;
            }
        }
    }
}
