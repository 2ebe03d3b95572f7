using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Windows.Threading;
using System.Threading;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Management;
using AuraGraphiteStudio.Core;

namespace AuraGraphiteStudio
{
    public sealed partial class MainWindow : Window
    {
        // ════════ ДИЗАЙН-ТОКЕНЫ: «Carbon Neon Glass» · профессиональная тёмная тема ════════
        // Глубокий угольный фон + неоновый пурпурный (#7C3AED) акцент — высокий контраст чёрного
        // с фиолетовыми акцентами, современный dev/AI-рабочий стол. Жёлтый узнаётся по бейджам
        // UNLIMITED/PRO, коралловый — по MAX, изумрудный — по статусам (online/готово/FREE).
        private const string ColBg          = "#0B0E14";   // рабочий фон: графитово-чёрный
        private const string ColTitleTop     = "#151B26";
        private const string ColTitleBot     = "#0E131B";
        private const string ColSidebar      = "#0E121A";   // боковая навигация
        private const string ColCard         = "#131923";   // основные карточки
        private const string ColCardAlt      = "#10151E";   // вложенные блоки / результаты
        private const string ColInput        = "#0A0D13";   // поля ввода
        private const string ColBorder       = "#293446";   // графитовый контур
        private const string ColBorderHi     = "#3D4D66";
        private const string ColText         = "#EFF4FA";   // основной светло-холодный текст
        private const string ColMuted        = "#94A3B8";
        private const string ColDim          = "#64748B";

        private const string ColAccent       = "#7C3AED";   // главный акцент: неоновый пурпурный
        private const string ColAccentHi     = "#A78BFA";
        private const string ColAccentSoft   = "#1E1535";
        private const string ColAccentLine   = "#4C2D8C";

        /// <summary>
        /// Gold and coral mark the UNLIMITED/PRO and MAX badges. Reusing these colours elsewhere
        /// would blur those meanings.
        /// </summary>
        private const string ColGold         = "#F59E0B";   // зарезервирован под бейджи UNLIMITED/PRO
        private const string ColGoldSoft     = "#292011";
        private const string ColGoldLine     = "#6B4F1D";

        private const string ColRed          = "#EF4444";   // бейджи MAX
        private const string ColRedSoft      = "#2B1418";

        // ════════ PATH-ГЕОМЕТРИЯ ПРОФЕССИОНАЛЬНЫХ ИКОНОК (монохромные штрихи) ════════
        private const string IcoPen    = "M12,20 H21 M16.5,3.5 A2.1,2.1 0 0,1 19.5,6.5 L7,19 L3,20 L4,16 Z";
        private const string IcoImage  = "M4,4 H20 A2,2 0 0,1 22,6 V18 A2,2 0 0,1 20,20 H4 A2,2 0 0,1 2,18 V6 A2,2 0 0,1 4,4 Z M8.5,10 A1.5,1.5 0 1,0 8.5,7 A1.5,1.5 0 1,0 8.5,10 Z M22,15 L17,10 L6,20";
        private const string IcoBolt   = "M13,2 L4,14 H12 L11,22 L20,10 H12 Z";
        private const string IcoShield = "M12,3 L20,6 V12 C20,16.5 16.5,20 12,21.5 C7.5,20 4,16.5 4,12 V6 Z";
        private const string IcoCopy   = "M9,9 H20 V20 H9 Z M5,15 H4 A1,1 0 0,1 3,14 V4 A1,1 0 0,1 4,3 H14 A1,1 0 0,1 15,4 V5";
        private const string IcoRef    = "M21,12 A9,9 0 1,1 18.36,5.64 L21,8 M21,3 V8 H16";   // круговая стрелка-обновить
        private const string IcoLock   = "M5,11 H19 V21 H5 Z M8,11 V7 A4,4 0 0,1 16,7 V11";   // замок (защита)

        private readonly bool _startMinimized;
        private readonly string _captureDir;
        private readonly StudioConfig _cfg;
        private readonly EmbeddedGraphiteHost _engine;
        private HardwareIdentity _hwId;
        private StudioApiClient _api;
        private StudioUpdateInfo _pendingUpdate;
        private System.Windows.Forms.NotifyIcon _tray;
        private DispatcherTimer _periodicUpdateTimer, _offlineRetryTimer;
        private Border _outerFrame;
        /// <summary>
        /// This holds the state to restore when coming back from the tray. It defaults to
        /// Maximized, matching the normal startup state.
        /// </summary>
        private WindowState _restoreState = WindowState.Maximized;
        private bool _walletOnline;
        private bool _trayHintShown;

        // Моментальное пробуждение (без ожидания цикла опроса): именованное событие
        // + хоткей Ctrl+Shift+A. По сигналу аккаунт и система сразу опрашиваются на сервере.
        private EventWaitHandle _wakeEvent;
        /// <summary>
        /// It is volatile because a thread outside the UI thread may read it while the Closing
        /// handler writes it.
        /// </summary>
        private volatile bool _wakeStop;
        private readonly List<ChatTurn> _chatHistory = new List<ChatTurn>();
        /// <summary>
        /// Ticket entries may be touched from several threads, so every access has to take
        /// _workTicketLock.
        /// </summary>
        private readonly Dictionary<string, WorkTicket> _activeWorkTickets = new Dictionary<string, WorkTicket>();
        private readonly object _workTicketLock = new object();
        private bool _forceExit, _enginePaused;

        // состояние вкладок/данных
        private int _activeTab;
        private WalletSnapshot _lastWalletSnap;
        /// <summary>
        /// This is replaced for each text stream. Cancelling it stops only the stream that is
        /// currently running.
        /// </summary>
        private CancellationTokenSource _textStreamCts;                 // отмена активного потока
        private List<SavedChatSession> _savedChats = new List<SavedChatSession>();
        private SavedChatSession _currentChat;
        /// <summary>
        /// While this is true, combo box selection handlers are expected to ignore changes the code
        /// makes itself, such as refilling the lists.
        /// </summary>
        private bool _suppressComboEvents;

        // навигация
        private readonly List<Button> _navBtns = new List<Button>();
        private readonly List<Border> _navBars = new List<Border>();
        private readonly List<FrameworkElement> _tabs = new List<FrameworkElement>();

        // плашка (бесплатный контур)
        private TextBlock _lblTopShield;
        private TextBlock _lblPlaqueBalance,_lblPlaqueSubStats, _lblPlaqueRate, _lblPlaqueGoal, _lblPlaqueStreak, _lblPlaqueRefCode;
        private TextBlock _lblPlaqueGpu, _lblPlaqueHwid, _lblPlaqueEngineStatus;
        private Ellipse _dotPlaqueEngine;
        private Button _btnPlaqueToggleEngine;
        private TextBlock _lblPlaqueToggleBtn;
        private StackPanel _plaqueMiniFeed;
        private TextBlock _lblSideNodeStatus;
        private Ellipse _dotSideNode;
        private Border _pbGoalTrack, _pbGoalFill;

        // ИИ-ТЕКСТ
        private string _selectedPlatform = "free";
        private readonly List<Button> _presetBtns = new List<Button>();
        private ComboBox _cmbTextModel, _cmbTextTone, _cmbRecentChats, _cmbTemplates;
        private CheckBox _chkStrictFacts;
        private TextBox _txtTextPrompt, _txtTextOutput;
        private Button _btnGenText;
        private TextBlock _lblBtnGenText, _lblTextMeter;
        private ProgressBar _pbTextGen;

        // ИИ-ИЗОБРАЖЕНИЕ
        private string _selectedStyle = "фотореализм";
        private string _selectedAspect = "16:9";
        private readonly List<Button> _styleBtns = new List<Button>(), _aspectBtns = new List<Button>();
        private ComboBox _cmbImgModel;
        private TextBox _txtImgPrompt, _txtImgHeadline, _txtCoverSub;
        private TextBox _txtCoverBadge;
        private ComboBox _cmbCoverPos, _cmbCoverAccent;
        private Button _btnGenImg;
        private TextBlock _lblBtnGenImg;
        private Button _btnApplyOverlay;
        private Button _btnCopyImg, _btnSaveImg;
        private string _lastSavedImagePath = "";
        private Image _imgPreview;
        private Border _imgPlaceholder;
        private StackPanel _galleryPanel;
        private TextBlock _lblImgMeter;
        private ProgressBar _pbImgGen;

        // ВЫЧИСЛЕНИЯ И РЕЕСТР
        private TextBlock _lblComputeGpu, _lblComputeStatus, _lblComputeStep;
        private Border _progressFill, _progressTrack;
        private TextBlock _lblComputeGov, _lblComputeCounters;
        private CheckBox _chkNightTurbo;
        private ComboBox _cmbNightStart, _cmbNightEnd, _cmbMaxTemp;
        private StackPanel _ledgerListPanel;
        private TextBox _txtEngineLog;

        // ЗАЩИТА И ОБНОВЛЕНИЯ
        private TextBlock _lblSecHwidFull, _lblSecAttest, _lblSecKeyMode, _lblSecThumb, _lblSecDeviceId, _lblSecExeHash;
        private TextBlock _lblUpdStatus;
        private Button _btnUpdInstall;

        private TextBlock _lblFooterMsg;

        public MainWindow(bool startMinimized, string captureDir)
        {
            _startMinimized = startMinimized;
            _captureDir = captureDir;
            _cfg = StudioConfig.Load();
            // The trailing backslash is trimmed from the base directory, so that "C:\\app\\"
            // becomes "C:\\app".
            _engine = new EmbeddedGraphiteHost(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\'), StudioMeta.DataRoot);

            Title = "AURA Graphite Studio";
            Width = 1240; Height = 760;
            MinWidth = 1080; MinHeight = 680;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // A capture run opens in Normal state, not Maximized, so the window keeps its 1240×760
            // size.
            WindowState = string.IsNullOrWhiteSpace(_captureDir) ? WindowState.Maximized : WindowState.Normal;

            WindowStyle = WindowStyle.None;
            // Transparency stays off. The rounded corners come from the WindowChrome CornerRadius,
            // not from per-pixel alpha.
            AllowsTransparency = false;
            ResizeMode = ResizeMode.CanResize;
            Background = B(ColBg);
            Foreground = B(ColText);
            FontFamily = new FontFamily("Segoe UI");
            // Окно без рамки: ресайз по кромке через WindowChrome.ResizeBorderThickness=6.
            WindowChrome.SetWindowChrome(this, new WindowChrome
            {
                CaptionHeight = 0, ResizeBorderThickness = new Thickness(6),
                GlassFrameThickness = new Thickness(0), CornerRadius = new CornerRadius(12),
                UseAeroCaptionButtons = false
            });

            // Styles are merged into the window resources before the visual tree is built, so the
            // first rendered frame already uses the dark templates.
            ApplyStyles();
            BuildLayout();
            WireEngineEvents();

            // The padding is re-applied on every state change, because a borderless maximized
            // window needs different insets from a normal one.
            StateChanged += (s, e) => ApplyWindowStatePadding(); // адаптация отступов под реальный режим (окно/полноэкранное)
            PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Q && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    // The flag has to be set before Close, because the Closing handler reads it to
                    // skip hiding to the tray and do a full exit.
                    _forceExit = true;
                    Close();
                    e.Handled = true;
                }
            };

            Loaded += async (s, e) =>
            {
                ApplyWindowStatePadding();
                InitTray();
                StartWakeListener();
                RegisterWakeHotkey();     // Ctrl+Shift+A — принудительное пробуждение
                // A cached update is shown before any network call, so the prompt appears even
                // when the wallet refresh fails or is slow.
                var cached = UpdaterService.LoadCachedUpdate(_cfg);
                if (cached != null)
                {
                    _pendingUpdate = cached;
                    ShowUpdatePrompt(cached, false);
                    SetProfileMessage("Доступно обновление v" + cached.LatestVersion);
                    AppendEngineLogSafe("Доступно обновление v" + cached.LatestVersion);
                }
                // The wallet and job refresh is awaited before the next job is scheduled and the
                // timers start, so they begin from fresh server state.
                await RefreshWalletAndJobAsync();
                ScheduleNextJob();
                EnsurePeriodicUpdateCheck();
                EnsureOfflineRetry();
                // Start-minimized is ignored in capture mode, since the capture needs a visible,
                // rendered window.
                if (_startMinimized && string.IsNullOrWhiteSpace(_captureDir)) MinimizeToTray();
                if (!string.IsNullOrWhiteSpace(_captureDir))
                {
                    SwitchTab(0);
                    // Fixed demo figures fill every panel, so the screenshots do not depend on
                    // the server or on this PC's history.
                    PopulateVisualPreviewDemo();
                    // The capture is started without awaiting it, so the Loaded handler finishes
                    // first.
                    _ = CaptureTabScreenshotsAsync(_captureDir);
                }
            };

            Closing += (s, e) =>
            {
                // Closing is cancelled and the window goes to the tray only if three things hold:
                // no forced exit, the config asks for tray minimizing, and no capture directory is
                // set. In every other case the code below shuts everything down.
                if (!_forceExit && _cfg.MinimizeToTray && string.IsNullOrWhiteSpace(_captureDir))
                {
                    e.Cancel = true;
                    MinimizeToTray();
                    return;
                }

                // Полный выход: останавливаем ожидание, таймеры, движок и убираем иконку трея.
                _wakeStop = true;
                // Set comes before Dispose so that anything waiting on the wake event is released
                // and can see _wakeStop as true. Once disposed, the field is nulled so this block
                // cannot run on a disposed handle a second time.
                try { if (_wakeEvent != null) { _wakeEvent.Set(); _wakeEvent.Dispose(); _wakeEvent = null; } } catch { }
                try { if (_periodicUpdateTimer != null) _periodicUpdateTimer.Stop(); } catch { }
                try { if (_offlineRetryTimer != null) _offlineRetryTimer.Stop(); } catch { }
                try { _engine.Stop(); } catch { }
                try { if (_tray != null) { _tray.Visible = false; _tray.Dispose(); _tray = null; } } catch { }
            };
        }

        private void ApplyStyles()
        {
            // The style values are literal hex strings, not the Col* constants, so editing a
            // constant does not restyle scrollbars, text boxes, check boxes, progress bars or
            // combo boxes. Both places must be changed together.
            Resources.MergedDictionaries.Add((ResourceDictionary)System.Windows.Markup.XamlReader.Parse(@"
<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
                    xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
  <Style TargetType='ScrollBar'>
    <Setter Property='Width' Value='6'/>
    <Setter Property='MinWidth' Value='6'/>
    <Setter Property='Background' Value='Transparent'/>
    <Setter Property='Template'>
      <Setter.Value>
        <ControlTemplate TargetType='ScrollBar'>
          <Grid Background='Transparent' Margin='2,4,0,4'>
            <Track x:Name='PART_Track' IsDirectionReversed='True'>
              <Track.Thumb>
                <Thumb>
                  <Thumb.Template>
                    <ControlTemplate TargetType='Thumb'>
                      <Border Background='#334155' CornerRadius='3'/>
                    </ControlTemplate>
                  </Thumb.Template>
                </Thumb>
              </Track.Thumb>
            </Track>
          </Grid>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
  <Style TargetType='TextBox'>
    <Setter Property='Background' Value='#0A0D13'/>
    <Setter Property='Foreground' Value='#EFF4FA'/>
    <Setter Property='CaretBrush' Value='#A78BFA'/>
    <Setter Property='SelectionBrush' Value='#7C3AED'/>
    <Setter Property='BorderBrush' Value='#293446'/>
    <Setter Property='BorderThickness' Value='1'/>
    <Setter Property='Padding' Value='10,8'/>
    <Setter Property='FontSize' Value='12.2'/>
    <Setter Property='Template'>
      <Setter.Value>
        <ControlTemplate TargetType='TextBox'>
          <Border x:Name='tbBd' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='7' SnapsToDevicePixels='True'>
            <ScrollViewer x:Name='PART_ContentHost' Focusable='False' HorizontalScrollBarVisibility='Hidden' VerticalScrollBarVisibility='{TemplateBinding VerticalScrollBarVisibility}'/>
          </Border>
          <ControlTemplate.Triggers>
            <Trigger Property='IsKeyboardFocused' Value='True'>
              <Setter TargetName='tbBd' Property='BorderBrush' Value='#7C3AED'/>
            </Trigger>
            <Trigger Property='IsMouseOver' Value='True'>
              <Setter TargetName='tbBd' Property='BorderBrush' Value='#4C2D8C'/>
            </Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
  <Style TargetType='CheckBox'>
    <Setter Property='Foreground' Value='#CBD5E1'/>
    <Setter Property='FontSize' Value='11.4'/>
    <Setter Property='VerticalContentAlignment' Value='Center'/>
  </Style>
  <Style TargetType='ProgressBar'>
    <Setter Property='Background' Value='#0A0F17'/>
    <Setter Property='Foreground' Value='#8B5CF6'/>
    <Setter Property='BorderBrush' Value='#2A2145'/>
    <Setter Property='BorderThickness' Value='1'/>
    <Setter Property='Height' Value='5'/>
  </Style>
  <Style TargetType='ComboBoxItem'>
    <Setter Property='Background' Value='#111722'/>
    <Setter Property='Foreground' Value='#EFF4FA'/>
    <Setter Property='Padding' Value='10,6'/>
    <Setter Property='Template'>
      <Setter.Value>
        <ControlTemplate TargetType='ComboBoxItem'>
          <Border x:Name='Bd' Background='{TemplateBinding Background}' Padding='{TemplateBinding Padding}'>
            <ContentPresenter/>
          </Border>
          <ControlTemplate.Triggers>
            <Trigger Property='IsHighlighted' Value='True'>
              <Setter TargetName='Bd' Property='Background' Value='#2A1E4D'/>
            </Trigger>
            <Trigger Property='IsSelected' Value='True'>
              <Setter TargetName='Bd' Property='Background' Value='#20163B'/>
            </Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
  <Style TargetType='ComboBox'>
    <Setter Property='Background' Value='#0E131B'/>
    <Setter Property='Foreground' Value='#EFF4FA'/>
    <Setter Property='BorderBrush' Value='#293446'/>
    <Setter Property='BorderThickness' Value='1'/>
    <Setter Property='Padding' Value='10,5'/>
    <Setter Property='FontSize' Value='11.4'/>
    <Setter Property='Template'>
      <Setter.Value>
        <ControlTemplate TargetType='ComboBox'>
          <Grid>
            <ToggleButton Focusable='False' IsChecked='{Binding IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}' ClickMode='Press'>
              <ToggleButton.Template>
                <ControlTemplate TargetType='ToggleButton'>
                  <Border Background='#0E131B' BorderBrush='#2D3B50' BorderThickness='1' CornerRadius='7'>
                    <Grid>
                      <Grid.ColumnDefinitions>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='24'/>
                      </Grid.ColumnDefinitions>
                      <TextBlock Grid.Column='1' Text='▾' Foreground='#94A3B8' HorizontalAlignment='Center' VerticalAlignment='Center' FontSize='11'/>
                    </Grid>
                  </Border>
                </ControlTemplate>
              </ToggleButton.Template>
            </ToggleButton>
            <ContentPresenter IsHitTestVisible='False' Content='{TemplateBinding SelectionBoxItem}' ContentTemplate='{TemplateBinding SelectionBoxItemTemplate}' Margin='10,5,26,5' VerticalAlignment='Center'/>
            <Popup Placement='Bottom' IsOpen='{TemplateBinding IsDropDownOpen}' AllowsTransparency='True' Focusable='False' PopupAnimation='Slide'>
              <Border MinWidth='{TemplateBinding ActualWidth}' Background='#111722' BorderBrush='#A78BFA' BorderThickness='1' CornerRadius='7' Margin='0,3,0,0'>
                <ScrollViewer MaxHeight='220'>
                  <StackPanel IsItemsHost='True'/>
                </ScrollViewer>
              </Border>
            </Popup>
          </Grid>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
</ResourceDictionary>"));
        }

        private void BuildLayout()
        {
            _outerFrame = new Border
            {
                Background = B(ColBg),
                BorderBrush = B(ColBorderHi),
                BorderThickness = new Thickness(1),
                SnapsToDevicePixels = true
            };
            var root = new Grid();
            // The rows are a 46 px title bar, the content that takes the remaining height, and a
            // 28 px footer.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(46) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(28) });

            var title = BuildTitleBar(); Grid.SetRow(title, 0); root.Children.Add(title);

            var main = new Grid();
            // Both side columns have fixed widths, 226 + 272 = 498 px. With MinWidth 1080 that
            // leaves at least 582 px, minus the outer border, for the central tab area.
            main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(226) });
            main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });     // ЦЕНТРАЛЬНАЯ область
            main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(272) });

            var side = BuildLeftSidebar(); Grid.SetColumn(side, 0); main.Children.Add(side);

            // Вкладки: страницы наложены в одну сетку — переключение видимости (без перестроения дерева)
            var stack = new Grid { Margin = new Thickness(14, 12, 12, 12) };
            // The order these are added in fixes the tab indices: 0 text, 1 image, 2 compute and
            // ledger, 3 security and updates. SwitchTab and the nav buttons depend on those
            // indices.
            _tabs.Add(BuildTextGenTab());
            _tabs.Add(BuildImageGenTab());
            _tabs.Add(BuildComputeLedgerTab());
            _tabs.Add(BuildSecurityUpdatesTab());
            // Every tab page lives in the same grid cell, and only index 0 starts Visible.
            // Switching tabs changes visibility, so each page keeps its state, such as typed
            // prompts, while hidden.
            for (int i = 0; i < _tabs.Count; i++)
            {
                _tabs[i].Visibility = i == 0 ? Visibility.Visible : Visibility.Collapsed;
                stack.Children.Add(_tabs[i]);
            }
            Grid.SetColumn(stack, 1); main.Children.Add(stack);

            var right = BuildVerticalConditionalFreePlaque();
            Grid.SetColumn(right, 2); main.Children.Add(right);
            Grid.SetRow(main, 1); root.Children.Add(main);

            var footer = new Border
            {
                Background = B("#090C11"), BorderBrush = B("#1E293B"), BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(14, 0, 14, 0)
            };
            var foot = new Grid();
            foot.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            foot.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // This is static text. It is replaced only by code that writes to _lblFooterMsg.
            _lblFooterMsg = new TextBlock { Text = "AURA Graphite Studio v2.0.0 · Привязка к железу (HWID + ECDSA P-256) · Каждый токен подтверждён сервером", FontSize = 10.6, Foreground = B(ColDim), VerticalAlignment = VerticalAlignment.Center };
            var footRight = new TextBlock { Text = "Zero-Trust Ledger · SHA-256 Auto-Update", FontSize = 10.4, FontFamily = new FontFamily("Consolas"), Foreground = B(ColAccentHi), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(footRight, 1);
            foot.Children.Add(_lblFooterMsg);
            foot.Children.Add(footRight);
            footer.Child = foot;
            Grid.SetRow(footer, 2); root.Children.Add(footer);

            _outerFrame.Child = root;
            Content = _outerFrame;
            // This runs after all four tabs are in _tabs, so SwitchTab(0) can sync the nav
            // highlight with the visible page.
            SwitchTab(0);
        }
    }
}
