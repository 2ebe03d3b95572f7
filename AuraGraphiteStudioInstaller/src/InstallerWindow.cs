/*
 * Builds a borderless WPF installer window entirely in code, with a title strip, a feature list, a
 * folder picker, a progress bar and one action button. The action button drives a two-stage flow.
 * The first click copies the edited folder into _installDir and runs Program.PerformInstall on a
 * worker thread, whose progress callbacks are posted back through the Dispatcher to update the bar
 * and status text. After success, _done flips and the same button launches the installed
 * executable and closes the window. When a capture path is supplied, the window instead renders
 * itself to that PNG once loaded and closes without installing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;

namespace AuraGraphiteStudioInstaller
{
    /// <summary>
    /// The window's visuals are created in BuildUi rather than XAML, and the controls the install
    /// flow must disable, relabel or update are kept in fields.
    /// </summary>
    public sealed class InstallerWindow : Window
    {
        /// <summary>
        /// Output path for a screenshot; a non-blank value makes OnLoadedAsync save an image and
        /// close instead of waiting for the user.
        /// </summary>
        private readonly string _capturePng;
        /// <summary>
        /// Target folder, seeded from Program.GetSavedOrDefaultDir and replaced from the text box
        /// when an install starts. The launch branch reads it again, so after success it holds the
        /// folder the install actually used.
        /// </summary>
        private string _installDir;
        /// <summary>
        /// These controls are referenced again by OnActionClickAsync and Install after BuildUi has
        /// placed them in the tree.
        /// </summary>
        private TextBox _txtDir;
        private ProgressBar _pb;
        private TextBlock _lblStatus;
        private Button _btnAction;
        private Button _btnBrowse;
        /// <summary>
        /// Set only after Install returns without throwing; from then on the action button launches
        /// instead of installing.
        /// </summary>
        private bool _done;

        /// <summary>
        /// WindowStyle.None plus a WindowChrome with CaptionHeight 0 removes the system title bar,
        /// so dragging and closing depend entirely on the custom strip built in BuildUi.
        /// </summary>
        public InstallerWindow(string capturePng)
        {
            _capturePng = capturePng;
            _installDir = Program.GetSavedOrDefaultDir();
            Title = "Установка AURA GRAPHITE studio ai 2.0.0";
            Width = 600;
            Height = 496;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = false;
            Background = B("#0C0B16");
            Foreground = B("#F1F5F9");
            FontFamily = new FontFamily("Segoe UI");
            WindowChrome.SetWindowChrome(this, new WindowChrome
            {
                CaptionHeight = 0,
                ResizeBorderThickness = new Thickness(0),
                GlassFrameThickness = new Thickness(0),
                CornerRadius = new CornerRadius(12)
            });
            // The tree is built before Loaded is hooked, so a capture run renders the finished
            // layout.
            BuildUi();
            Loaded += OnLoadedAsync;
        }

        private void BuildUi()
        {
            Border outer = new Border
            {
                Background = B("#0C0B16"),
                BorderBrush = B("#4C2D8C"),
                BorderThickness = new Thickness(1)
            };
            Grid root = new Grid();
            // Four rows from the top: a 3-unit accent stripe, a 44-unit title strip, a star-sized
            // body that takes the leftover height, and an auto-sized footer that keeps the action
            // button at its natural height.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(44) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            Border accent = new Border { Background = Grad("#7C3AED", "#A78BFA") };
            Grid.SetRow(accent, 0);
            root.Children.Add(accent);

            Grid tb = new Grid { Background = B("#121022") };
            // DragMove throws when the left button is no longer pressed by the time it runs; the
            // empty catch keeps such a click from ending the app.
            tb.MouseLeftButtonDown += delegate
            {
                try { DragMove(); } catch { }
            };
            tb.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            tb.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            StackPanel tbSp = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(16, 0, 0, 0)
            };
            tbSp.Children.Add(new TextBlock
            {
                Text = "УСТАНОВКА",
                FontSize = 10.2,
                FontFamily = new FontFamily("Consolas"),
                FontWeight = FontWeights.Bold,
                Foreground = B("#64748B"),
                VerticalAlignment = VerticalAlignment.Center
            });
            tbSp.Children.Add(new TextBlock
            {
                Text = "  ·  AURA GRAPHITE studio ai 2.0.0",
                FontSize = 10.6,
                FontFamily = new FontFamily("Consolas"),
                FontWeight = FontWeights.Bold,
                Foreground = B("#A78BFA"),
                VerticalAlignment = VerticalAlignment.Center
            });
            tb.Children.Add(tbSp);
            // With no system caption, this button and the launch branch are the only in-window
            // ways to close.
            Button winClose = new Button
            {
                Content = "✕",
                Width = 34,
                Height = 28,
                Margin = new Thickness(0, 0, 10, 0),
                Background = B("#1E1933"),
                BorderBrush = B("#5E2630"),
                Foreground = B("#FCA5A5"),
                BorderThickness = new Thickness(1),
                FontWeight = FontWeights.Bold,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // ApplyFlat replaces the default template, so the background, border and 6-unit radius
            // set above are what actually gets drawn.
            ApplyFlat(winClose, 6);
            winClose.Click += delegate { Close(); };
            Grid.SetColumn(winClose, 1);
            tb.Children.Add(winClose);
            Grid.SetRow(tb, 1);
            root.Children.Add(tb);

            StackPanel body = new StackPanel { Margin = new Thickness(24, 18, 24, 14) };
            Grid hero = new Grid { Margin = new Thickness(0, 0, 0, 16) };
            hero.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            hero.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // LoadEmblem returns null for a missing or unreadable resource; then no image is
            // added, the auto-sized column 0 collapses to zero width, and the titles still sit in
            // column 1.
            ImageSource logo = LoadEmblem();
            if (logo != null)
            {
                Image img = new Image
                {
                    Source = logo,
                    Width = 60,
                    Height = 60,
                    Margin = new Thickness(0, 0, 16, 0)
                };
                hero.Children.Add(img);
            }
            StackPanel titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            StackPanel t1 = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            t1.Children.Add(new TextBlock
            {
                Text = "AURA",
                FontSize = 23,
                FontWeight = FontWeights.ExtraBold,
                Foreground = B("#F1F5F9")
            });
            t1.Children.Add(new TextBlock
            {
                Text = " GRAPHITE",
                FontSize = 23,
                FontWeight = FontWeights.SemiBold,
                Foreground = B("#A78BFA")
            });
            t1.Children.Add(new TextBlock
            {
                Text = " studio ai",
                FontSize = 13,
                FontWeight = FontWeights.Medium,
                Foreground = B("#94A3B8"),
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(4, 0, 0, 4)
            });
            t1.Children.Add(MakePill("v2.0.0", "#1E1535", "#4C2D8C", "#A78BFA", new Thickness(10, 0, 0, 0)));
            titles.Children.Add(t1);
            titles.Children.Add(new TextBlock
            {
                Text = "Свободный ИИ-чат без цензуры · Генерация текстов и HD-изображений за мощности ПК",
                FontSize = 11.4,
                Foreground = B("#94A3B8"),
                Margin = new Thickness(0, 3, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
            Grid.SetColumn(titles, 1);
            hero.Children.Add(titles);
            body.Children.Add(hero);

            Border benefits = new Border
            {
                Background = B("#131122"),
                BorderBrush = B("#2C214C"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 0, 0, 14)
            };
            StackPanel bl = new StackPanel();
            // Only the last bullet passes true, so it alone drops the 7-unit bottom gap inside the
            // bordered box.
            bl.Children.Add(MakeBullet("Честный обмен мощностями", "Генерация текстов и HD-обложек за токены ПК · Серия 7 дн. (+15%) и рефералка (+10%)", false));
            bl.Children.Add(MakeBullet("Потоковый ИИ + 6 моделей и 4 арт-движка", "SSE-стриминг с кнопкой Стоп, история чатов, шаблоны ниш и редактор обложек 0 тк", false));
            bl.Children.Add(MakeBullet("Авто-вход по железу (HWID + ECDSA)", "Без паролей · Аттестация ПК, хэш-цепочка токенов и автоустановка Python 3.12", false));
            bl.Children.Add(MakeBullet("Умная защита ПК, Ночной Турбо и 0% в играх", "Реальная пауза GPU в играх, расписание ×1.5 и свой лимит температуры GPU", true));
            benefits.Child = bl;
            body.Children.Add(benefits);

            Grid pathRow = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            pathRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            pathRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            pathRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock lbl = new TextBlock
            {
                Text = "Папка:",
                FontSize = 11.2,
                Foreground = B("#94A3B8"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            pathRow.Children.Add(lbl);
            // The box is editable; its text, not _installDir, holds the user's choice until an
            // install starts.
            _txtDir = new TextBox
            {
                Text = _installDir,
                Height = 30,
                Background = B("#0A0914"),
                Foreground = B("#CBD5E1"),
                BorderBrush = B("#2E234D"),
                Padding = new Thickness(8, 5, 8, 5),
                FontFamily = new FontFamily("Consolas"),
                FontSize = 10.6,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(_txtDir, 1);
            pathRow.Children.Add(_txtDir);
            _btnBrowse = new Button
            {
                Content = "Изменить…",
                Height = 30,
                Padding = new Thickness(12, 0, 12, 0),
                Margin = new Thickness(8, 0, 0, 0),
                Background = B("#1B1730"),
                BorderBrush = B("#3B2D63"),
                Foreground = B("#E2E8F0"),
                BorderThickness = new Thickness(1),
                FontSize = 11.2,
                FontWeight = FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            ApplyFlat(_btnBrowse, 6);
            // The current text seeds the dialog's starting folder, and cancelling leaves the text
            // unchanged.
            _btnBrowse.Click += delegate
            {
                using (System.Windows.Forms.FolderBrowserDialog fb = new System.Windows.Forms.FolderBrowserDialog())
                {
                    fb.SelectedPath = _txtDir.Text;
                    fb.Description = "Выберите папку установки AURA Graphite";
                    if (fb.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        _txtDir.Text = fb.SelectedPath;
                }
            };
            Grid.SetColumn(_btnBrowse, 2);
            pathRow.Children.Add(_btnBrowse);
            body.Children.Add(pathRow);

            // With a range of 0 to 100, the callback's pct acts as a percentage; WPF coerces
            // out-of-range values, so 130 shows as a full bar and -5 as empty.
            _pb = new ProgressBar
            {
                Height = 6,
                Minimum = 0,
                Maximum = 100,
                Value = 0,
                Background = B("#0A0914"),
                Foreground = B("#8B5CF6"),
                BorderBrush = B("#3B2D63"),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, 6)
            };
            _lblStatus = new TextBlock
            {
                Text = "Готово к установке в 1 клик · Тихие SHA-256 обновления и работа в трее включены",
                FontSize = 10.8,
                Foreground = B("#64748B")
            };
            body.Children.Add(_pb);
            body.Children.Add(_lblStatus);
            Grid.SetRow(body, 2);
            root.Children.Add(body);

            Border footer = new Border
            {
                Background = B("#100E1E"),
                BorderBrush = B("#281F44"),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(24, 12, 24, 14)
            };
            Grid fg = new Grid();
            fg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            fg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            fg.Children.Add(new TextBlock
            {
                Text = "AURA ECOSYSTEM · ZERO-TRUST AI · WINDOWS x64",
                FontSize = 10,
                FontFamily = new FontFamily("Consolas"),
                Foreground = B("#475569"),
                VerticalAlignment = VerticalAlignment.Center
            });
            _btnAction = new Button
            {
                Content = "⚡ Установить AURA Graphite",
                Height = 38,
                Padding = new Thickness(24, 0, 24, 0),
                Background = Grad("#7C3AED", "#9333EA"),
                BorderBrush = B("#C4B5FD"),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(1),
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            ApplyFlat(_btnAction, 8);
            // The delegate only awaits; install failures are caught inside OnActionClickAsync
            // itself.
            _btnAction.Click += async delegate
            {
                await OnActionClickAsync();
            };
            Grid.SetColumn(_btnAction, 1);
            fg.Children.Add(_btnAction);
            footer.Child = fg;
            Grid.SetRow(footer, 3);
            root.Children.Add(footer);

            outer.Child = root;
            Content = outer;
        }

        /// <summary>
        /// In capture mode it forces a layout pass, waits 250 ms for rendering to settle, writes
        /// the PNG and closes. With a null or whitespace path it does nothing and the window stays
        /// interactive.
        /// </summary>
        private async void OnLoadedAsync(object s, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(_capturePng))
            {
                UpdateLayout();
                await Task.Delay(250);
                SavePng(_capturePng);
                Close();
            }
        }

        /// <summary>
        /// Starts an install on the first click. It reads and trims the folder, locks the inputs,
        /// runs Install on the thread pool and resumes on the UI thread. On success only the action
        /// button comes back, relabelled to launch. On failure all three inputs return so the
        /// folder can be changed, the button offers a retry, and the exception message shows in
        /// red.
        /// </summary>
        private async Task OnActionClickAsync()
        {
            // After a successful install, a click starts the exe through the shell if it exists
            // and closes the window whether or not it was found.
            if (_done)
            {
                string exe = Path.Combine(_installDir, "AURAGraphiteStudio.exe");
                if (File.Exists(exe)) Process.Start(new ProcessStartInfo { FileName = exe, UseShellExecute = true });
                Close();
                return;
            }
            // For example, "  D:\Apps  " becomes "D:\Apps"; an all-space entry trims to empty and
            // falls back to the saved or default folder.
            _installDir = (_txtDir.Text ?? "").Trim();
            if (string.IsNullOrEmpty(_installDir)) _installDir = Program.GetSavedOrDefaultDir();
            // Disabling before the await keeps a second click from starting a parallel install
            // while Task.Run is in progress.
            _btnAction.IsEnabled = false;
            _btnBrowse.IsEnabled = false;
            _txtDir.IsEnabled = false;
            _btnAction.Content = "Установка…";
            try
            {
                // Install reads _installDir from the worker thread; the field is assigned above
                // before the task starts and is not touched again until the await completes.
                await Task.Run(Install);
                // This and the catch block run back on the UI thread because the await captured
                // WPF's synchronization context, so touching controls here is allowed.
                _done = true;
                _btnAction.IsEnabled = true;
                _btnAction.Content = "🚀 Запустить AURA Graphite";
            }
            catch (Exception ex)
            {
                _lblStatus.Text = "Ошибка установки: " + ex.Message;
                _lblStatus.Foreground = B("#F87171");
                _btnAction.IsEnabled = true;
                _btnBrowse.IsEnabled = true;
                _txtDir.IsEnabled = true;
                _btnAction.Content = "Повторить установку";
            }
        }

        /// <summary>
        /// Builds one feature row: a small dot and a wrapping text block holding the bold title
        /// with a colon, then the description. The fixed 500 width is what lets wrapping happen,
        /// since a horizontal StackPanel otherwise gives its children unbounded width.
        /// </summary>
        private static StackPanel MakeBullet(string title, string desc, bool last = false)
        {
            StackPanel sp = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, last ? 0 : 7)
            };
            sp.Children.Add(new TextBlock
            {
                Text = "●",
                FontSize = 9,
                Foreground = B("#A78BFA"),
                Margin = new Thickness(0, 3, 8, 0)
            });
            TextBlock tb = new TextBlock
            {
                FontSize = 11.2,
                TextWrapping = TextWrapping.Wrap,
                Foreground = B("#CBD5E1"),
                Width = 500
            };
            tb.Inlines.Add(new Run(title + ": ")
            {
                FontWeight = FontWeights.Bold,
                Foreground = B("#F1F5F9")
            });
            tb.Inlines.Add(new Run(desc));
            sp.Children.Add(tb);
            return sp;
        }

        /// <summary>
        /// Small rounded badge; the three colours are hex strings parsed by B, and the margin
        /// places it beside its neighbours.
        /// </summary>
        private static Border MakePill(string txt, string bg, string br, string fg, Thickness m)
        {
            return new Border
            {
                Background = B(bg),
                BorderBrush = B(br),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(7, 2, 7, 2),
                Margin = m,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = txt,
                    FontSize = 9,
                    FontFamily = new FontFamily("Consolas"),
                    FontWeight = FontWeights.Bold,
                    Foreground = B(fg)
                }
            };
        }

        /// <summary>
        /// Swaps the button's template for a Grid holding a rounded Border and a centred
        /// ContentPresenter. The Border is bound to the button's Background, BorderBrush and
        /// BorderThickness, and the presenter's margin takes the button's Padding. No trigger
        /// reacts to IsEnabled or pressing, so only the relabelled Content signals a disabled
        /// state.
        /// </summary>
        private static void ApplyFlat(Button btn, double r)
        {
            ControlTemplate tpl = new ControlTemplate(typeof(Button));
            FrameworkElementFactory gridF = new FrameworkElementFactory(typeof(Grid));
            FrameworkElementFactory bd = new FrameworkElementFactory(typeof(Border), "bd");
            bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(r));
            bd.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            bd.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Button.BorderBrushProperty));
            bd.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Button.BorderThicknessProperty));
            FrameworkElementFactory cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(ContentPresenter.MarginProperty, new TemplateBindingExtension(Button.PaddingProperty));
            cp.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cp.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            gridF.AppendChild(bd);
            gridF.AppendChild(cp);
            tpl.VisualTree = gridF;
            Trigger over = new Trigger { Property = IsMouseOverProperty, Value = true };
            // The setter targets the element named "bd", so on hover only the border fades to 0.86
            // while the content stays fully opaque.
            over.Setters.Add(new Setter(OpacityProperty, 0.86, "bd"));
            tpl.Triggers.Add(over);
            btn.Template = tpl;
        }

        /// <summary>
        /// Loads the emblem from an embedded resource by its manifest name; returns null when the
        /// resource is absent or decoding throws.
        /// </summary>
        private static ImageSource LoadEmblem()
        {
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                using (Stream s = asm.GetManifestResourceStream("aura_graphite_512.png"))
                {
                    if (s == null) return null;
                    BitmapImage bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.StreamSource = s;
                    // OnLoad decodes the whole stream during EndInit, which is required because
                    // the stream is disposed when the using block exits. Freeze then makes the
                    // bitmap immutable and usable from any thread.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    bmp.Freeze();
                    return bmp;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Renders the window at the monitor's DPI using the scale from TransformToDevice. At 150%
        /// scaling M11 is 1.5, so dx is 144 and a 600 by 496 window becomes a 900 by 744 pixel
        /// image. Without a presentation source it stays at 96 DPI, one pixel per unit.
        /// </summary>
        private void SavePng(string path)
        {
            double dx = 96;
            double dy = 96;
            PresentationSource ps = PresentationSource.FromVisual(this);
            if (ps != null && ps.CompositionTarget != null)
            {
                dx = 96.0 * ps.CompositionTarget.TransformToDevice.M11;
                dy = 96.0 * ps.CompositionTarget.TransformToDevice.M22;
            }
            RenderTargetBitmap rtb = new RenderTargetBitmap(
                (int)System.Math.Round(ActualWidth * dx / 96.0),
                (int)System.Math.Round(ActualHeight * dy / 96.0),
                dx,
                dy,
                System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(this);
            PngBitmapEncoder enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(rtb));
            // File.Create overwrites any existing file at that path.
            using (FileStream fs = File.Create(path))
                enc.Save(fs);
        }

        /// <summary>
        /// Parses a colour string such as "#0C0B16"; a malformed string makes ConvertFromString
        /// throw while the UI is being built.
        /// </summary>
        private static SolidColorBrush B(string h)
        {
            return new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(h));
        }

        /// <summary>
        /// Horizontal gradient running between the left and right edges at half height, so colour a
        /// on the left blends into colour b on the right.
        /// </summary>
        private static LinearGradientBrush Grad(string a, string b)
        {
            return new LinearGradientBrush(
                (Color)System.Windows.Media.ColorConverter.ConvertFromString(a),
                (Color)System.Windows.Media.ColorConverter.ConvertFromString(b),
                new Point(0, 0.5),
                new Point(1, 0.5));
        }

        /// <summary>
        /// Runs on a thread-pool thread via Task.Run, so the progress callback cannot touch
        /// controls directly. Each report is queued with BeginInvoke, which does not block the
        /// installing thread while the UI catches up.
        /// </summary>
        private void Install()
        {
            Program.PerformInstall(_installDir, (pct, msg) =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _pb.Value = pct;
                    _lblStatus.Text = msg;
                    // The colour is reset on every report, so after a red error from a failed
                    // attempt, the next try's progress shows in the normal accent colour again.
                    _lblStatus.Foreground = B("#A78BFA");
                }));
            });
        }
    }
}
