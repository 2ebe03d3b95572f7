using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using AuraGraphiteStudio.Core;

namespace AuraGraphiteStudio
{
    public sealed partial class MainWindow
    {
        /// <summary>
        /// Read only by RunImageGenerationAsync, which is not wired to any control:
        /// GenerateImageAsync sends the headline text itself, so no check box is built for this.
        /// </summary>
        private CheckBox _chkImgHl;

        /// <summary>
        /// The last GPU figures the engine reported. They are written on the engine's reader
        /// thread and read on a pool thread when the device registers, hence volatile.
        /// </summary>
        private volatile string _lastGpuName;
        private volatile int _lastGpuVramMb;
        private bool _engineStarted;

        private const int WakeHotkeyId = 0x4147;

        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        // ==================== STYLE HELPERS (same look as the installer's B / Grad / ApplyFlat / MakePill) ====================
        private static SolidColorBrush B(string h)
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(h));
        }

        /// <summary>Left-to-right gradient from colour a to colour b along the vertical middle.</summary>
        private static LinearGradientBrush MakeHorizGrad(string a, string b)
        {
            return new LinearGradientBrush(B(a).Color, B(b).Color, new Point(0, 0.5), new Point(1, 0.5));
        }

        /// <summary>
        /// Replaces the default button chrome, which ignores Background on hover, with a rounded
        /// Border. Background, border, padding and content alignment come from template bindings,
        /// so each button's own values still apply; hover only dims the border to 86%.
        /// </summary>
        private static void ApplyFlatBtnTemplate(Button btn, double r)
        {
            var tpl = new ControlTemplate(typeof(Button));
            var gridF = new FrameworkElementFactory(typeof(Grid));
            var bd = new FrameworkElementFactory(typeof(Border), "bd");
            bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(r));
            bd.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            bd.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Button.BorderBrushProperty));
            bd.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Button.BorderThicknessProperty));
            var cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(ContentPresenter.MarginProperty, new TemplateBindingExtension(Button.PaddingProperty));
            cp.SetValue(ContentPresenter.HorizontalAlignmentProperty, new TemplateBindingExtension(Button.HorizontalContentAlignmentProperty));
            cp.SetValue(ContentPresenter.VerticalAlignmentProperty, new TemplateBindingExtension(Button.VerticalContentAlignmentProperty));
            gridF.AppendChild(bd);
            gridF.AppendChild(cp);
            tpl.VisualTree = gridF;
            var over = new Trigger { Property = IsMouseOverProperty, Value = true };
            over.Setters.Add(new Setter(OpacityProperty, 0.86, "bd"));
            tpl.Triggers.Add(over);
            btn.Template = tpl;
        }

        private static Border MakePill(string txt, string bg, string br, string fg, Thickness m)
        {
            return new Border
            {
                Background = B(bg), BorderBrush = B(br), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5), Padding = new Thickness(7, 2, 7, 2), Margin = m,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = txt, FontSize = 9, FontFamily = new FontFamily("Consolas"), FontWeight = FontWeights.Bold, Foreground = B(fg) }
            };
        }

        /// <summary>The Ico* strings are 24×24 stroke outlines, so they are drawn stroked, not filled.</summary>
        private static FrameworkElement MakeIcon(string pathData, string colorHex, double size, Thickness margin)
        {
            return new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(pathData), Stroke = B(colorHex), StrokeThickness = 1.8,
                StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                Stretch = Stretch.Uniform, Width = size, Height = size, Margin = margin,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        private static Button MakeFlatBtn(string ico, string text, double height, string icoColor, out TextBlock label)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            if (ico != null) sp.Children.Add(MakeIcon(ico, icoColor, 13, new Thickness(0, 0, 7, 0)));
            label = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
            sp.Children.Add(label);
            var btn = new Button
            {
                Content = sp, Height = height, Padding = new Thickness(12, 0, 12, 0), FontSize = 11.6,
                BorderThickness = new Thickness(1), Cursor = Cursors.Hand
            };
            ApplyFlatBtnTemplate(btn, 7);
            return btn;
        }

        private static Button MakeGhostBtn(string ico, string text, double height)
        {
            TextBlock label;
            var btn = MakeFlatBtn(ico, text, height, ColAccentHi, out label);
            btn.Background = B(ColCardAlt);
            btn.BorderBrush = B(ColBorder);
            btn.Foreground = B(ColText);
            return btn;
        }

        private static Button MakeAccentBtn(string ico, string text, double height)
        {
            TextBlock label;
            return MakeAccentBtn(ico, text, height, out label);
        }

        /// <summary>
        /// The colours match what RunTextGenerationAsync restores after a stream, so a button that
        /// was recoloured for Stop comes back looking exactly as built.
        /// </summary>
        private static Button MakeAccentBtn(string ico, string text, double height, out TextBlock label)
        {
            var btn = MakeFlatBtn(ico, text, height, "#FFFFFF", out label);
            btn.Background = MakeHorizGrad(ColAccent, "#9333EA");
            btn.BorderBrush = B("#C4B5FD");
            btn.Foreground = Brushes.White;
            btn.FontWeight = FontWeights.Bold;
            return btn;
        }

        /// <summary>A selectable chip; the caller puts its key in Tag for RefreshChips.</summary>
        private static Button MakeChipBtn(string text, bool active)
        {
            var btn = new Button
            {
                Content = text, Height = 26, Padding = new Thickness(11, 0, 11, 0), Margin = new Thickness(0, 0, 6, 6),
                FontSize = 11, BorderThickness = new Thickness(1), Cursor = Cursors.Hand
            };
            ApplyFlatBtnTemplate(btn, 13);
            StyleChip(btn, active);
            return btn;
        }

        private static void RefreshChips(List<Button> chips, string selectedKey)
        {
            foreach (var b in chips) StyleChip(b, string.Equals(b.Tag as string, selectedKey, StringComparison.Ordinal));
        }

        private static void StyleChip(Button b, bool active)
        {
            b.Background = B(active ? ColAccentSoft : ColCardAlt);
            b.BorderBrush = B(active ? ColAccent : ColBorder);
            b.Foreground = B(active ? ColAccentHi : ColMuted);
        }

        private static Button MakeChromeBtn(string glyph, string tooltip, bool isClose)
        {
            var btn = new Button
            {
                Content = glyph, ToolTip = tooltip, Width = 34, Height = 28, Margin = new Thickness(4, 0, 0, 0),
                Background = B(isClose ? "#1E1933" : "#161D29"), BorderBrush = B(isClose ? "#5E2630" : ColBorder),
                Foreground = B(isClose ? "#FCA5A5" : ColMuted), BorderThickness = new Thickness(1),
                FontWeight = FontWeights.Bold, Cursor = Cursors.Hand
            };
            ApplyFlatBtnTemplate(btn, 6);
            return btn;
        }

        /// <summary>Selects the item whose Tag reads the same as tag; nothing changes when none does.</summary>
        private static void SelectComboByTag(ComboBox combo, object tag)
        {
            if (combo == null || tag == null) return;
            foreach (object o in combo.Items)
            {
                var it = o as ComboBoxItem;
                if (it != null && it.Tag != null && it.Tag.ToString() == tag.ToString())
                {
                    combo.SelectedItem = it;
                    return;
                }
            }
        }

        /// <summary>
        /// Lays the window out and then waits, on the UI thread, until every queued operation
        /// above Background priority (layout, render) has run, so a capture sees a finished frame.
        /// </summary>
        private void DispatcherUpdate()
        {
            UpdateLayout();
            Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));
        }

        /// <summary>
        /// The goal is the next full hundred tokens (100 is the smallest AURA Hub pack), so the bar
        /// always shows the way to the next hundred: 47.5 fills 47.5% of the way to 100.
        /// </summary>
        private void UpdateGoalProgressBar(double balance)
        {
            double bal = Math.Max(0, balance);
            double goal = (Math.Floor(bal / 100.0) + 1) * 100.0;
            _pbGoalFill.RenderTransform = new ScaleTransform(bal / goal, 1);
            _lblPlaqueGoal.Text = string.Format("Цель {0:0} тк · осталось {1:0.00} тк", goal, goal - bal);
        }

        /// <summary>
        /// A planning figure, not a server promise: 0.6 tokens per hour per GB of VRAM, and 0.5 for
        /// CPU-only work (no GPU figures). An 8 GB card reads ≈ 4.8 тк/ч.
        /// </summary>
        private void UpdateGpuRateEstimate(int vramTotalMb)
        {
            double rate = vramTotalMb > 0 ? 0.6 * vramTotalMb / 1024.0 : 0.5;
            _lblPlaqueRate.Text = string.Format("≈ {0:0.0} тк/ч · оценка по {1}", rate,
                vramTotalMb > 0 ? string.Format("VRAM {0:0} ГБ", vramTotalMb / 1024.0) : "CPU");
        }

        private void SetProfileMessage(string text)
        {
            _lblFooterMsg.Text = text;
        }

        /// <summary>
        /// Shows a known update on the security tab and enables its install button. askNow also
        /// offers to install at once; the cached update at start passes false, so the start is
        /// never interrupted by a box.
        /// </summary>
        private async void ShowUpdatePrompt(StudioUpdateInfo info, bool askNow)
        {
            _lblUpdStatus.Text = "Доступно обновление v" + info.LatestVersion + " — нажмите «Установить обновление»";
            _btnUpdInstall.IsEnabled = info.Available;
            _btnUpdInstall.Opacity = info.Available ? 1d : 0.45;
            if (askNow && info.Available && MessageBox.Show("Установить обновление v" + info.LatestVersion + " сейчас?",
                    "AURA Graphite Studio", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                await InstallPendingUpdateAsync();
        }

        // ==================== IDENTITY, WALLET, ENGINE START ====================
        /// <summary>
        /// Runs on a pool thread (LoadDeviceIdentityAsync): WMI and key loading take a while. The
        /// worker path is the one Program's self-test hashes, so both report the same WorkerSha256.
        /// </summary>
        private void CollectHardwareIdentity()
        {
            string worker = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ai_core", "graphite_worker.py");
            _hwId = HardwareSecurity.GetIdentity(StudioMeta.DataRoot, worker);
            _api = new StudioApiClient(_cfg, _hwId);
        }

        /// <summary>
        /// Pool thread. Registration is repeated on every refresh: the server maps the same HWID to
        /// the same device id, and the GPU it records stays current. Before the engine has reported
        /// a GPU, the client sends its neutral name and 0 GB.
        /// </summary>
        private WalletSnapshot FetchWalletSnapshot()
        {
            int vramMb = _lastGpuVramMb;
            return _api.RegisterAndSyncWallet(_lastGpuName, vramMb / 1024.0);
        }

        /// <summary>
        /// UI thread. An offline snapshot carries no figures, so the last good ones stay on screen
        /// (and in _lastWalletSnap for the AURA Hub dialog); only the status says why.
        /// </summary>
        private void ApplyWalletSnapshot(WalletSnapshot snap)
        {
            if (snap == null) return;
            _walletOnline = snap.Online;
            if (!snap.Online)
            {
                _dotSideNode.Fill = B(ColRed);
                _lblSideNodeStatus.Text = "Нет связи с сервером · повтор каждую минуту";
                SetProfileMessage(snap.StatusNote);
                return;
            }

            _lastWalletSnap = snap;
            _lblPlaqueBalance.Text = snap.BalanceTokens.ToString("0.00");
            _lblPlaqueSubStats.Text = string.Format("+{0:0.00} заработ. · −{1:0.00} потрач.", snap.TotalEarned, snap.TotalSpent);
            _lblPlaqueStreak.Text = snap.StreakDays > 0
                ? "🔥 Серия " + snap.StreakDays + " дн." + (snap.StreakBonusActive ? " · Бонус серии активен!" : "")
                : "Серия: 0 дн. · вычисляйте каждый день ради бонуса";
            _lblPlaqueStreak.Foreground = B(snap.StreakBonusActive ? ColAccentHi : ColMuted);
            _lblPlaqueRefCode.Text = string.IsNullOrEmpty(snap.ReferralCode) ? "Код: —" : "Код: " + snap.ReferralCode + " (+10%)";
            _dotSideNode.Fill = B(_enginePaused ? ColGold : ColAccentHi);
            _lblSideNodeStatus.Text = "Узел в сети · кошелёк синхронизирован";
            if (!string.IsNullOrEmpty(snap.DeviceId)) _lblSecDeviceId.Text = snap.DeviceId;
            UpdateGoalProgressBar(snap.BalanceTokens);
            RenderLedgerRows(snap.Ledger);
        }

        /// <summary>
        /// Saved chats and the gallery need no server, so they appear before the identity and
        /// wallet round-trip, which can take up to the client's 90 s timeout when offline.
        /// </summary>
        private async Task RefreshWalletAndJobAsync()
        {
            LoadSavedChatsUi();
            RefreshLocalGallery();
            await LoadDeviceIdentityAsync();
        }

        /// <summary>
        /// Starts the compute engine once, after the first wallet refresh, and hands it the saved
        /// schedule. The host reports its own start failures (no worker, no Python) through its
        /// status and log events. A capture run never starts it.
        /// </summary>
        private void ScheduleNextJob()
        {
            if (_engineStarted || !string.IsNullOrWhiteSpace(_captureDir)) return;
            _engineStarted = true;
            _engine.Start();
            _engine.SendSchedule(_cfg.NightTurboEnabled, _cfg.NightStartHour, _cfg.NightEndHour, _cfg.MaxGpuTempC);
        }

        /// <summary>
        /// The first tick comes a minute after start (the early silent check); from then on the
        /// timer runs every six hours. A failed silent check only leaves a log line.
        /// </summary>
        private void EnsurePeriodicUpdateCheck()
        {
            if (_periodicUpdateTimer != null || !string.IsNullOrWhiteSpace(_captureDir)) return;
            _periodicUpdateTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            _periodicUpdateTimer.Tick += async (s, e) =>
            {
                _periodicUpdateTimer.Interval = TimeSpan.FromHours(6);
                try { await CheckForUpdatesAsync(true); }
                catch (Exception ex) { AppendEngineLogSafe("[UPDATE] Проверка обновлений не удалась: " + ex.Message); }
            };
            _periodicUpdateTimer.Start();
        }

        /// <summary>While the last wallet refresh was offline, the wallet is asked again every minute.</summary>
        private void EnsureOfflineRetry()
        {
            if (_offlineRetryTimer != null || !string.IsNullOrWhiteSpace(_captureDir)) return;
            _offlineRetryTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            _offlineRetryTimer.Tick += async (s, e) =>
            {
                if (!_walletOnline) await RefreshWalletAsync();
            };
            _offlineRetryTimer.Start();
        }

        // ==================== WAKE: EVENT, wake.signal, Ctrl+Shift+A ====================
        /// <summary>
        /// Ctrl+Shift+A reaches the window even while it is hidden in the tray, because a hidden
        /// window keeps its handle. If another program owns the combination, RegisterHotKey fails
        /// and the other two wake routes remain.
        /// </summary>
        private void RegisterWakeHotkey()
        {
            if (!string.IsNullOrWhiteSpace(_captureDir)) return;
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            HwndSource src = HwndSource.FromHwnd(hwnd);
            if (src == null) return;
            src.AddHook(WakeHotkeyHook);
            // MOD_CONTROL | MOD_SHIFT | MOD_NOREPEAT, virtual key 'A'.
            RegisterHotKey(hwnd, WakeHotkeyId, 0x0002 | 0x0004 | 0x4000, 0x41);
        }

        private IntPtr WakeHotkeyHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            const int WM_HOTKEY = 0x0312;
            if (msg == WM_HOTKEY && wParam.ToInt32() == WakeHotkeyId)
            {
                handled = true;
                WakeAndPoll();
            }
            return IntPtr.Zero;
        }

        /// <summary>Every wake route brings the window back and asks the server at once.</summary>
        private async void WakeAndPoll()
        {
            RestoreFromTray();
            await RefreshWalletAsync();
        }

        /// <summary>
        /// Called by the wake listener thread each round. The file is deleted before it counts, so
        /// one second launch wakes the window once; a file that can't be deleted doesn't count.
        /// </summary>
        private static bool ConsumeWakeSignal()
        {
            string f = Path.Combine(StudioMeta.DataRoot, "wake.signal");
            if (!File.Exists(f)) return false;
            try { File.Delete(f); return true; } catch { return false; }
        }
    }
}
