/*
 * Builds and runs the main window's shell: the account hub dialog, the navigation tabs, the engine
 * log and pause switch, the tray icon, a wake listener, per-user autostart, and an automated run
 * that saves a screenshot of each tab. `_restoreState` is shared by ApplyWindowStatePadding,
 * MinimizeToTray and RestoreFromTray, so a window restored from the tray returns to its last
 * Normal or Maximized state. MakeNavItem appends to `_navBars` and `_navBtns` in pairs, which lets
 * SwitchTab use one index for the tab, its button and its bar. When `_captureDir` is set, the tray
 * and the wake listener are skipped. The tray Exit item and the capture run both set `_forceExit`
 * before calling Close.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using System.Web.Script.Serialization;
using AuraGraphiteStudio.Core;

namespace AuraGraphiteStudio
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Builds and shows the modal hub dialog with the referral, device-linking and one-off
        /// purchase cards. The cards show `_lastWalletSnap` as it is when the dialog opens;
        /// WireAccountDialog joins the buttons to the server.
        /// </summary>
        private void OpenAccountHubDialog()
        {
            // Borderless fixed-size window; the WindowChrome below gives it rounded corners, and
            // its zero caption height means the chrome provides no drag area of its own.
            var dlg = new Window {
                Title = "AURA Hub — Пополнение, Contenta и Рефералка",
                Owner = this, Width = 510, Height = 478,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize, WindowStyle = WindowStyle.None,
                Background = B(ColBg), Foreground = B(ColText),
                FontFamily = new FontFamily("Segoe UI")
            };
            WindowChrome.SetWindowChrome(dlg, new WindowChrome {
                CaptionHeight = 0, ResizeBorderThickness = new Thickness(0),
                GlassFrameThickness = new Thickness(0), CornerRadius = new CornerRadius(12) });
            var frame = new Border { Background = B(ColBg), BorderBrush = B(ColAccentLine), BorderThickness = new Thickness(1) };
            var g = new Grid();
            // Three rows: a 3-pixel accent strip, a 40-pixel title bar, then the cards, which take
            // the remaining height.
            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3) });
            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            // Not given a row, so it falls into row 0 and becomes the thin gradient strip.
            g.Children.Add(new Border { Background = MakeHorizGrad(ColAccent, ColAccentHi) });
            var top = new Grid { Background = B(ColTitleTop) };
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            top.Children.Add(new TextBlock {
                Text = "AURA HUB · ПОПОЛНЕНИЕ · CONTENTA · РЕФЕРАЛКА",
                FontSize = 10.6, FontFamily = new FontFamily("Consolas"), FontWeight = FontWeights.Bold,
                Foreground = B(ColAccentHi), VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(14, 0, 0, 0) });
            // The close button sits in the Auto column, so it keeps its width while the title text
            // takes the rest of the bar.
            var xButton = MakeChromeBtn("✕", "Закрыть", true);
            xButton.Margin = new Thickness(0, 0, 8, 0);
            Grid.SetColumn(xButton, 1);
            top.Children.Add(xButton);
            Grid.SetRow(top, 1); g.Children.Add(top);
            var inner = new StackPanel { Margin = new Thickness(16, 14, 16, 14) };
            // Created first so it can be passed to WireAccountDialog, but added to the panel after
            // all three cards so it shows at the bottom.
            var lblStatus = new TextBlock {
                Text = "Все операции подтверждаются криптоподписью ECDSA P-256 на сервере.",
                FontSize = 10.6, Foreground = B(ColMuted), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10) };
            var refCard = MakeCard(new Thickness(12, 10, 12, 10), new Thickness(0, 0, 0, 10));
            var refIn = new StackPanel();
            // With no snapshot yet, the card shows "—", 0 invited and +0.00 earned rather than
            // failing on null.
            var myRef = _lastWalletSnap != null && !String.IsNullOrEmpty(_lastWalletSnap.ReferralCode)
                ? _lastWalletSnap.ReferralCode : "—";
            var cnt = _lastWalletSnap != null ? _lastWalletSnap.ReferralsCount : 0;
            var earned = _lastWalletSnap != null ? _lastWalletSnap.ReferralEarnedTokens : 0.0;
            refIn.Children.Add(new TextBlock { Text = "Реферальная программа (+10% от заработка друзей)", FontSize = 12.2,
                FontWeight = FontWeights.Bold, Foreground = B(ColText) });
            // Example: code "AB12", 3 invited and 1.5 earned give "Ваш код: AB12 · Приглашено: 3 ·
            // Получено: +1.50 тк".
            refIn.Children.Add(new TextBlock { Text = String.Format("Ваш код: {0} · Приглашено: {1} · Получено: +{2:0.00} тк",
                myRef, cnt, earned), FontSize = 10.5, FontFamily = new FontFamily("Consolas"), Foreground = B(ColAccentHi),
                Margin = new Thickness(0, 3, 0, 7) });
            var refRow = new Grid();
            refRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            refRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var txtRef = new TextBox { Height = 29, Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 0, 8, 0),
                Background = B(ColInput), Foreground = B(ColText), BorderBrush = B(ColBorder),
                FontFamily = new FontFamily("Consolas") };
            var btnRef = MakeGhostBtn(null, "Применить код", 29);
            btnRef.BorderBrush = B(ColAccentLine);
            refRow.Children.Add(txtRef);
            Grid.SetColumn(btnRef, 1);
            refRow.Children.Add(btnRef);
            refIn.Children.Add(refRow);
            refCard.Child = refIn;
            inner.Children.Add(refCard);
            var linkCard = MakeCard(new Thickness(12, 10, 12, 10), new Thickness(0, 0, 0, 10));
            var linkIn = new StackPanel();
            // Shows the linked account id only when the snapshot has a non-empty one; otherwise it
            // shows the prompt to link.
            var linkedText = _lastWalletSnap != null && !String.IsNullOrEmpty(_lastWalletSnap.LinkedAccountId)
                ? "Привязано к: " + _lastWalletSnap.LinkedAccountId
                : "Не привязано · синхронизируйте баланс с AURA Contenta и Telegram";
            linkIn.Children.Add(new TextBlock { Text = "Привязка устройства к аккаунту AURA Contenta", FontSize = 12.2,
                FontWeight = FontWeights.Bold, Foreground = B(ColText) });
            linkIn.Children.Add(new TextBlock { Text = linkedText, FontSize = 10.4, Foreground = B(ColMuted),
                Margin = new Thickness(0, 3, 0, 7) });
            var linkRow = new Grid();
            linkRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            linkRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Dash placeholder text for the six-digit code; the label object itself goes to
            // WireAccountDialog.
            var lblCode = new TextBlock { Text = "Код: — — — — — —", FontSize = 14.5,
                FontFamily = new FontFamily("Consolas"), FontWeight = FontWeights.ExtraBold,
                Foreground = B(ColGold), VerticalAlignment = VerticalAlignment.Center };
            var btnCode = MakeGhostBtn(null, "Создать 6-значный код", 29);
            btnCode.BorderBrush = B(ColGoldLine);
            linkRow.Children.Add(lblCode);
            Grid.SetColumn(btnCode, 1);
            linkRow.Children.Add(btnCode);
            linkIn.Children.Add(linkRow);
            linkCard.Child = linkIn;
            inner.Children.Add(linkCard);
            var payCard = MakeCard(new Thickness(12, 10, 12, 10), new Thickness(0, 0, 0, 10));
            var payIn = new StackPanel();
            payIn.Children.Add(new TextBlock { Text = "Срочное пополнение токенов (опционально, без ожидания GPU)", FontSize = 12.2,
                FontWeight = FontWeights.Bold, Foreground = B(ColText) });
            payIn.Children.Add(new TextBlock {
                Text = "Подписка не нужна — докупите пакет разово, если нужны HD-обложки прямо сейчас:", FontSize = 10.4,
                Foreground = B(ColMuted), Margin = new Thickness(0, 3, 0, 8) });
            var payRow = new Grid();
            payRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            payRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            payRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Each entry pairs a pack id with the caption shown on its button; only the id travels
            // on, inside `packs`.
            string[][] payPacks = new string[][] {
                new string[] { "pack_100", "+100 тк · 190 ₽" },
                new string[] { "pack_350", "+350 тк · 490 ₽" },
                new string[] { "pack_1000", "+1000 тк · 1190 ₽" }
            };
            var packs = new List<KeyValuePair<string, Button>>();
            for (int pi = 0; pi < payPacks.Length; pi++) {
                // Copies the pack id into a per-iteration local, paired with its button for
                // WireAccountDialog.
                string pid = payPacks[pi][0];
                var pbtn = MakeAccentBtn(null, payPacks[pi][1], 32);
                pbtn.Padding = new Thickness(6, 0, 6, 0);
                // Outer buttons get no margin on their outer edge, and neighbours get 4 + 4 pixels
                // between them, so the row lines up with the card edges. The `pi == 2` test fits
                // exactly three packs.
                pbtn.Margin = new Thickness(pi == 0 ? 0 : 4, 0, pi == 2 ? 0 : 4, 0);
                packs.Add(new KeyValuePair<string, Button>(pid, pbtn));
                Grid.SetColumn(pbtn, pi);
                payRow.Children.Add(pbtn);
            }
            payIn.Children.Add(payRow);
            payCard.Child = payIn;
            inner.Children.Add(payCard);
            inner.Children.Add(lblStatus);
            Grid.SetRow(inner, 2); g.Children.Add(inner);
            frame.Child = g; dlg.Content = frame;
            // The controls go to WireAccountDialog, which joins them to the signed StudioApiClient
            // calls (referral, link code, checkout) and sets the close and drag handlers.
            WireAccountDialog(dlg, top, xButton, lblStatus, txtRef, btnRef, lblCode, btnCode, packs);
            // ShowDialog blocks until the hub closes, so the handlers wired above live only for
            // this call.
            dlg.ShowDialog();
        }

        private void AppendEngineLogSafe(string ln)
        {
            // Posts the append to the UI thread, so any thread may call this; calls queued at the
            // same priority run in the order they were posted.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Caps the log size: above 20000 characters the oldest 10000 are dropped. Example:
                // 20500 characters shrink to the newest 10500 before the new line is added. The
                // cut can fall in the middle of a line.
                if (_txtEngineLog.Text.Length > 20000)
                {
                    _txtEngineLog.Text = _txtEngineLog.Text.Substring(10000);
                }
                _txtEngineLog.AppendText(ln + Environment.NewLine);
                _txtEngineLog.ScrollToEnd();
            }));
        }

        private void ToggleEnginePause()
        {
            // The flag flips first, and the command, labels and both dots are all derived from the
            // new value. Example: going from running to paused sends "pause" and turns both dots
            // gold.
            _enginePaused = !_enginePaused;
            _engine.SendCommand(new { cmd = _enginePaused ? "pause" : "resume" });
            _lblPlaqueToggleBtn.Text = _enginePaused ? "Возобновить" : "Пауза мощностей";
            _lblPlaqueEngineStatus.Text = _enginePaused ? "На паузе" : "Начисление активно";
            _dotPlaqueEngine.Fill = B(_enginePaused ? ColGold : ColAccentHi);
            _dotSideNode.Fill = B(_enginePaused ? ColGold : ColAccentHi);
        }

        private void InitTray()
        {
            // A non-empty capture directory means a screenshot run, and that run must not leave a
            // tray icon behind.
            if (!String.IsNullOrWhiteSpace(_captureDir))
            {
                return;
            }
            try
            {
                string icoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "aura_graphite.ico");
                // Uses the icon file beside the executable when it exists, otherwise the stock
                // application icon.
                System.Drawing.Icon trayIcon = File.Exists(icoPath)
                    ? new System.Drawing.Icon(icoPath)
                    : System.Drawing.SystemIcons.Application;
                var menu = new System.Windows.Forms.ContextMenuStrip();
                menu.Items.Add("Открыть AURA Graphite Studio", null, delegate(object s, System.EventArgs e)
                {
                    // Each menu action is posted to the WPF dispatcher rather than run inside the
                    // WinForms handler.
                    this.Dispatcher.BeginInvoke(new Action(RestoreFromTray));
                });
                menu.Items.Add("Пауза / Возобновить мощности", null, delegate(object s, System.EventArgs e)
                {
                    this.Dispatcher.BeginInvoke(new Action(ToggleEnginePause));
                });
                menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
                menu.Items.Add("Выход", null, delegate(object s, System.EventArgs e)
                {
                    // `_forceExit` is set before Close so that Close is reached with the flag
                    // already true.
                    this.Dispatcher.BeginInvoke(new Action(() => { _forceExit = true; this.Close(); }));
                });
                _tray = new System.Windows.Forms.NotifyIcon
                {
                    Icon = trayIcon,
                    Text = "AURA Graphite Studio v2.0.0",
                    ContextMenuStrip = menu,
                    Visible = true
                };
                _tray.DoubleClick += delegate(object s, System.EventArgs e)
                {
                    this.Dispatcher.BeginInvoke(new Action(RestoreFromTray));
                };
            }
            catch
            {
            }
        }

        private void StartWakeListener()
        {
            // Skipped during a screenshot run for the same reason as InitTray.
            if (!String.IsNullOrWhiteSpace(_captureDir))
            {
                return;
            }
            try
            {
                bool createdNew;
                // A named event in the session's Local namespace, so another process in the same
                // session can open it by name and signal it. AutoReset means each Set releases a
                // single wait.
                _wakeEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\AURA_Graphite_Studio_Wake_v1", out createdNew);
                Thread th = new Thread(delegate()
                {
                    while (!_wakeStop)
                    {
                        try
                        {
                            // The 1.5 s timeout lets the loop recheck `_wakeStop` even when
                            // nothing signals. The non-short-circuit `|` also consumes a
                            // wake.signal file each round, the second route a launch uses.
                            if ((_wakeEvent != null && _wakeEvent.WaitOne(1500)) | ConsumeWakeSignal())
                            {
                                // Rechecked after waking so that a signal arriving during shutdown
                                // does not start WakeAndPoll.
                                if (_wakeStop)
                                {
                                    break;
                                }
                                // Posts rather than Invokes, so the listener thread never waits on
                                // the UI thread.
                                this.Dispatcher.BeginInvoke(new Action(WakeAndPoll));
                            }
                        }
                        catch
                        {
                            // Any exception, such as one from a disposed handle, ends the loop for
                            // good.
                            break;
                        }
                    }
                });
                // A background thread does not keep the process alive once the window closes.
                th.IsBackground = true;
                th.Name = "studio-wake-listener";
                // A wake.signal left from an earlier run is dropped, so a --minimized start stays
                // in the tray.
                ConsumeWakeSignal();
                th.Start();
            }
            catch
            {
            }
        }

        private void ApplyWindowStatePadding()
        {
            // Guards calls made before the outer frame exists.
            if (_outerFrame == null)
            {
                return;
            }
            // Only Maximized and Normal change the padding and `_restoreState`. Minimized leaves
            // both unchanged, so a later restore uses the last visible state.
            if (WindowState == WindowState.Maximized)
            {
                _outerFrame.Padding = new Thickness(7);
                _restoreState = WindowState.Maximized;
            }
            else if (WindowState == WindowState.Normal)
            {
                _outerFrame.Padding = new Thickness(0);
                _restoreState = WindowState.Normal;
            }
        }

        private void MinimizeToTray()
        {
            // Records the state only when it is visible, so hiding an already minimized window
            // keeps the earlier Normal or Maximized value.
            if (WindowState == WindowState.Maximized || WindowState == WindowState.Normal)
            {
                _restoreState = WindowState;
            }
            Hide();
            // The balloon hint is shown at most once per run and only when a tray icon exists. The
            // flag is set before the attempt, so a failed balloon is not retried.
            if (!_trayHintShown && _tray != null)
            {
                _trayHintShown = true;
                try
                {
                    _tray.ShowBalloonTip(2500, "AURA Graphite Studio",
                        "Свернуто в трей — начисление токенов продолжается. Полный выход — через меню трея.",
                        System.Windows.Forms.ToolTipIcon.Info);
                }
                catch
                {
                }
            }
        }

        private void RestoreFromTray()
        {
            // Show comes before the state change, and the padding is reapplied afterwards so a
            // restore to Maximized gets its 7-pixel inset.
            this.Show();
            this.WindowState = _restoreState;
            ApplyWindowStatePadding();
            this.Activate();
            // Turning Topmost on and straight off brings the window above other windows without
            // leaving it always on top.
            this.Topmost = true;
            this.Topmost = false;
            this.Focus();
        }

        private static bool IsWinAutostartEnabled()
        {
            try
            {
                // Opens the per-user Run key read-only. Only the presence of the value is checked,
                // not the path it holds; any error counts as disabled.
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", false))
                {
                    return k != null && k.GetValue("AURA_Graphite_Studio") != null;
                }
            }
            catch
            {
                return false;
            }
        }

        private static void SetWinAutostart(bool enable)
        {
            try
            {
                // Opened writable. If the key is missing or any call fails, the method returns
                // silently with nothing changed.
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true))
                {
                    if (k == null)
                    {
                        return;
                    }
                    string exe = System.Reflection.Assembly.GetExecutingAssembly().Location;
                    if (enable)
                    {
                        // Quoting the path keeps a path with spaces as one argument, and
                        // `--minimized` starts the app in the tray.
                        k.SetValue("AURA_Graphite_Studio", "\"" + exe + "\" --minimized");
                    }
                    else
                    {
                        // `false` makes the delete a no-op when the value is already absent.
                        k.DeleteValue("AURA_Graphite_Studio", false);
                    }
                }
            }
            catch
            {
            }
        }

        private void PopulateVisualPreviewDemo()
        {
            // Fills the platform chip, security, balance, GPU, text, log, chat and ledger controls
            // with fixed literal values.
            _selectedPlatform = "vk";
            RefreshChips(_presetBtns, _selectedPlatform);
            _lblSecDeviceId.Text = "ags-9f4a81c2e7b104d2";
            // Only the attestation, streak and referral labels are null-checked; every other
            // control here is used as if it already exists.
            if (_lblSecAttest != null)
            {
                _lblSecAttest.Text = "Физический ПК подтверждён (7/7 аппаратных факторов)";
                _lblSecAttest.Foreground = B(ColAccentHi);
            }
            _lblPlaqueBalance.Text = "47.50";
            _lblPlaqueSubStats.Text = "+58.20 заработ. · −10.70 потрач.";
            // The same 8188 also appears as the VRAM total in the GPU label set below.
            UpdateGpuRateEstimate(8188);
            UpdateGoalProgressBar(47.50);
            if (_lblPlaqueStreak != null)
            {
                _lblPlaqueStreak.Text = "🔥 Серия 7 дн. · Бонус +15% активен!";
                _lblPlaqueStreak.Foreground = B(ColAccentHi);
            }
            if (_lblPlaqueRefCode != null)
            {
                _lblPlaqueRefCode.Text = "Код: AURA-9F4A81 (+10%)";
            }
            _lblPlaqueGpu.Text = "RTX 4070 Laptop GPU (63°C)";
            _lblComputeGpu.Text = "GPU: NVIDIA GeForce RTX 4070 Laptop GPU · 63°C · VRAM 4180/8188 МБ";
            _lblComputeStatus.Text = "[Мощный ПК · Офис 70% GPU] 4B: Обучение шарда AURA EngineAI…";
            _lblComputeStep.Text = "Шаг 28/40 · loss 0.784";
            _lblComputeCounters.Text = "Шардов: 6 · Шагов: 248 · DPO-пар: 34";
            _txtTextOutput.Text =
                "Освободилось одно дневное окно на маникюр — завтра в 15:00.\n\n" +
                "В стоимость 2 000 ₽ уже входит всё необходимое:\n" +
                "• Чистый комбинированный маникюр без пропилов и порезов.\n" +
                "• Тонкое укрепление твёрдым гелем + ровное покрытие (носка 3–4 недели).\n" +
                "• Инструменты стерилизуются в сухожаре ГП-10 при 180°C (крафт-пакет вскрываю при вас).\n\n" +
                "Время работы — 1 ч 45 мин. Напишите «ОКНО» в сообщения, чтобы забрать место!\n\n" +
                "#маникюр #укреплениегелем #комбиманикюр";
            _lblTextMeter.Text = "298 вх + 182 вых · −3.90 тк · Остаток 47.50 тк · #9f4a81c2";
            _txtEngineLog.Text =
                "[23:41:01] AURA Graphite Studio v2.0.0 · Авто-вход HWID + ECDSA P-256 · Коммерческий стек (Apache 2.0/MIT).\r\n" +
                "[23:41:04] [POUW] Шард #42 (4B) верифицирован сервером: +13.46 тк (серия 7 дн. +15% · хэш #8a1d7c4e).\r\n" +
                "[23:42:12] SSE-поток (T-Pro 2.0 RU): 480 токенов -> −3.90 тк · Остаток: 47.50 тк.\r\n";
            // Replaces `_savedChats` with a two-item list and then refreshes the combo that reads
            // from it.
            _savedChats = new List<SavedChatSession>
            {
                new SavedChatSession { Title = "Пост ВК: окно на маникюр 15:00", Platform = "vk", ModelId = "aura-ru-pro" },
                new SavedChatSession { Title = "Юнит-экономика карточки WB", Platform = "wb_ozon", ModelId = "aura-tpro" }
            };
            RefreshRecentChatsCombo();
            RefreshLocalGallery();
            // Ledger rows are given newest first; RenderLedgerRows receives them in that order.
            RenderLedgerRows(new List<LedgerEntryView>
            {
                new LedgerEntryView { TimeStr = "03.12 23:42:12", Operation = "Текст (T-Pro 2.0 RU)", DeltaStr = "-3.90 тк", BalanceStr = "47.50 тк", HashStr = "9f4a81c2e7b1", IsEarn = false },
                new LedgerEntryView { TimeStr = "03.12 23:41:04", Operation = "Вклад GPU (Серия 7 дн. +15%)", DeltaStr = "+13.46 тк", BalanceStr = "51.40 тк", HashStr = "8a1d7c4e5502", IsEarn = true },
                new LedgerEntryView { TimeStr = "03.12 23:04:41", Operation = "Изображение HD (FLUX 16:9)", DeltaStr = "-12.00 тк", BalanceStr = "37.94 тк", HashStr = "4c88b21a9e33", IsEarn = false },
                new LedgerEntryView { TimeStr = "03.12 22:30:10", Operation = "Реферал (+10% PoUW друга)", DeltaStr = "+1.75 тк", BalanceStr = "49.94 тк", HashStr = "11be490fa7d0", IsEarn = true },
                new LedgerEntryView { TimeStr = "03.12 21:00:00", Operation = "Стартовый бонус (HWID)", DeltaStr = "+10.00 тк", BalanceStr = "10.00 тк", HashStr = "77de12ab4401", IsEarn = true }
            });
        }

        private async Task CaptureAllTabsAsync(string dir)
        {
            try
            {
                // The sleeps give the window time to lay out and render. They block the calling
                // thread, while the UI work itself is marshalled through Dispatcher.Invoke.
                Thread.Sleep(1400);
                this.Dispatcher.Invoke(new Action(() => DispatcherUpdate()));
                // Four file names for four tabs: index i of this array is saved after
                // SwitchTab(i).
                string[] names = new string[] { "01_dashboard.png", "02_copywriter.png", "03_gallery.png", "04_workroom.png" };
                for (int i = 0; i < names.Length; i++)
                {
                    // Invoke waits for the delegate to finish, so the captured loop variable still
                    // holds the current index when SwitchTab runs.
                    this.Dispatcher.Invoke(new Action(() => SwitchTab(i)));
                    Thread.Sleep(520);
                    this.Dispatcher.Invoke(new Action(() => DispatcherUpdate()));
                    Thread.Sleep(280);
                    SaveWindowPng(Path.Combine(dir, names[i]));
                }
                // ok.txt is written only after all four images are saved; a failure instead writes
                // the exception message to error.txt.
                File.WriteAllText(Path.Combine(dir, "ok.txt"), "ok");
            }
            catch (Exception ex)
            {
                File.WriteAllText(Path.Combine(dir, "error.txt"), ex.Message);
            }
            finally
            {
                // Runs on success and on failure, so a capture run always ends by closing the
                // window.
                this.Dispatcher.Invoke(new Action(() => { _forceExit = true; Close(); }));
            }
        }

        private void SaveWindowPng(string path)
        {
            double dpiX = 96, dpiY = 96;
            var pres = PresentationSource.FromVisual(this);
            if (pres != null && pres.CompositionTarget != null)
            {
                // Turns the device transform into DPI. Example: 150% scaling gives M11 = 1.5, so
                // dpiX = 144, and a window 1280 units wide renders 1920 pixels across.
                dpiX = 96.0 * pres.CompositionTarget.TransformToDevice.M11;
                dpiY = 96.0 * pres.CompositionTarget.TransformToDevice.M22;
            }
            // The Max keeps each dimension at least 1 pixel even when the window reports zero
            // size.
            int pw = Math.Max(1, (int)Math.Round(ActualWidth * dpiX / 96.0));
            int ph = Math.Max(1, (int)Math.Round(ActualHeight * dpiY / 96.0));
            // Rendered at the device DPI, so the PNG matches the screen pixels instead of being
            // drawn at 96 DPI.
            RenderTargetBitmap rtb = new RenderTargetBitmap(pw, ph, dpiX, dpiY, PixelFormats.Pbgra32);
            rtb.Render(this);
            PngBitmapEncoder enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(rtb));
            using (FileStream fs = File.Create(path))
            {
                enc.Save(fs);
            }
        }

        private void SwitchTab(int idx)
        {
            // An out-of-range index hides every tab and highlights no button, because both loops
            // only compare against idx and never index with it.
            _activeTab = idx;
            for (int i = 0; i < _tabs.Count; i++)
            {
                _tabs[i].Visibility = (i == idx) ? Visibility.Visible : Visibility.Collapsed;
            }
            // Assumes `_navBars` is at least as long as `_navBtns`; MakeNavItem adds one of each
            // per call.
            for (int n = 0; n < _navBtns.Count; n++)
            {
                bool act = (n == idx);
                _navBtns[n].Background = act ? B("#1D1633") : Brushes.Transparent;
                _navBtns[n].BorderBrush = act ? B(ColAccentLine) : Brushes.Transparent;
                _navBars[n].Visibility = act ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private Button MakeNavItem(int idx, string ico, string title, string badge)
        {
            // The left accent bar starts collapsed; SwitchTab shows it for the active item only.
            var bar = new Border { Width = 3, Height = 20, Background = B(ColAccentHi), CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 0, 8, 0), Visibility = Visibility.Collapsed };
            // The position in `_navBars` and `_navBtns` comes from the order of calls, so idx must
            // equal the number of items created before this one.
            _navBars.Add(bar);
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.Children.Add(bar);
            var icnV = MakeIcon(ico, ColAccentHi, 14, new Thickness(0, 0, 8, 0));
            Grid.SetColumn(icnV, 1); g.Children.Add(icnV);
            var titleT = new TextBlock { Text = title, FontSize = 11.8, FontWeight = FontWeights.SemiBold, Foreground = B(ColText), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(titleT, 2); g.Children.Add(titleT);
            var badgeP = MakePill(badge, "#131C28", "#233044", ColMuted, new Thickness(4, 0, 0, 0));
            Grid.SetColumn(badgeP, 3); g.Children.Add(badgeP);
            var btn = new Button {
                Content = g, Height = 38, HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(6, 0, 8, 0), Margin = new Thickness(0, 0, 0, 4),
                Background = Brushes.Transparent, BorderBrush = Brushes.Transparent, BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand
            };
            ApplyFlatBtnTemplate(btn, 8);
            // The handler captures this call's idx, so each button switches to its own tab.
            btn.Click += delegate(object s, RoutedEventArgs e) { SwitchTab(idx); };
            _navBtns.Add(btn);
            return btn;
        }

        private static Border MakeCard(Thickness pad, Thickness margin)
        {
            // Shared card style for the hub cards: card background, 1-pixel border and 11-pixel
            // corners, with padding and margin set by the caller.
            return new Border { Background = B(ColCard), BorderBrush = B(ColBorder), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(11), Padding = pad, Margin = margin };
        }
    }
}
