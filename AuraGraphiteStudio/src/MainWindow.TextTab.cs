/*
 * Builds the text-generation tab as a three-row grid: a parameters card with model and tone
 * pickers, platform chips and the recent-chat and template combos; a prompt card with the generate
 * trigger; and an output card with a meter label, a progress bar and a read-only result box. The
 * method only creates controls, stores them in window fields and attaches handlers. Generation,
 * template and chat logic run in other methods reached through those handlers. The platform chips
 * share _selectedPlatform and _presetBtns, and the new-dialog button resets _chatHistory and
 * _currentChat.
 */
using System;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.IO.Compression;
using System.Management;

namespace AuraGraphiteStudio
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Returns the finished root grid for the caller to place. Handlers attached here refer to
        /// fields assigned further down, such as _txtTextOutput. That works only because the
        /// handlers run later, after the whole method has finished.
        /// </summary>
        private FrameworkElement BuildTextGenTab()
        {
            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The prompt card gets a fixed 160-pixel row. The output card in the star row takes
            // whatever height remains, so resizing the window changes only the output area.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(160) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // ── Row 0: сітка параметрів (модель / тон / платформа / шаблони) ──
            var paramsCard = MakeCard(new Thickness(14, 12, 14, 12), new Thickness(0, 0, 0, 10));
            var paramsRoot = new StackPanel();

            var topRow = new Grid();
            topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var leftLbl = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
            leftLbl.Children.Add(new TextBlock
            {
                Text = "Генератор текста AURA AI", FontSize = 15.5, FontWeight = FontWeights.Bold,
                Foreground = B(ColText), TextTrimming = TextTrimming.CharacterEllipsis
            });
            leftLbl.Children.Add(new TextBlock
            {
                Text = "Свободный чат без цензуры + 8 форматов контента",
                FontSize = 11, Foreground = B(ColMuted), Margin = new Thickness(0, 2, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            topRow.Children.Add(leftLbl);

            var spRight = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            _cmbTextModel = new ComboBox { Width = 246, Margin = new Thickness(0, 0, 8, 0) };
            // Each model item shows a human-readable label in Content and carries a short
            // identifier string in Tag. Code that needs the model id can read Tag instead of
            // parsing the label. The Pro entry starts selected.
            _cmbTextModel.Items.Add(new ComboBoxItem { Content = "AURA 4B Pro (Qwen3 · ~3–5 тк)",     Tag = "aura-ru-pro",  IsSelected = true });
            _cmbTextModel.Items.Add(new ComboBoxItem { Content = "AURA 1.7B Fast (Qwen3 · ~1–2 тк)", Tag = "aura-ru-fast" });
            _cmbTextModel.Items.Add(new ComboBoxItem { Content = "AURA 14B Flagship (Qwen3 · ~5–8 тк)", Tag = "aura-ru-14b" });
            _cmbTextModel.Items.Add(new ComboBoxItem { Content = "T-Pro 2.0 RU (Т-Банк · Apache 2.0)",  Tag = "aura-tpro" });
            _cmbTextModel.Items.Add(new ComboBoxItem { Content = "Vikhr-Nemo 12B RU (Apache 2.0)",      Tag = "aura-vikhr" });
            _cmbTextModel.Items.Add(new ComboBoxItem { Content = "DeepSeek-R1 14B Think (MIT)",         Tag = "aura-think" });

            // Tone items carry no Tag, so any code reading the chosen tone has to use the item's
            // Content text.
            _cmbTextTone = new ComboBox { Width = 128 };
            _cmbTextTone.Items.Add(new ComboBoxItem { Content = "Уверенный",       IsSelected = true });
            _cmbTextTone.Items.Add(new ComboBoxItem { Content = "Дружелюбный" });
            _cmbTextTone.Items.Add(new ComboBoxItem { Content = "Экспертный" });
            _cmbTextTone.Items.Add(new ComboBoxItem { Content = "Короткий / Дерзкий" });

            spRight.Children.Add(_cmbTextModel);
            spRight.Children.Add(_cmbTextTone);
            Grid.SetColumn(spRight, 1);
            topRow.Children.Add(spRight);

            paramsRoot.Children.Add(topRow);

            // Chips платформ
            var chipsWrap = new WrapPanel { Margin = new Thickness(0, 9, 0, 0) };
            // Each inner array is a pair: the key at index 0 is what _selectedPlatform stores, and
            // the label at index 1 is what the chip shows.
            string[][] platformChips =
            {
                new[] { "free",       "Свободный чат"      },
                new[] { "vk",         "Пост ВК"            },
                new[] { "telegram",   "Telegram"           },
                new[] { "instagram",  "Instagram"          },
                new[] { "threads",    "Threads"            },
                new[] { "wb_ozon",    "Карточка WB/Ozon"   },
                new[] { "objection",  "Возражение / 1★"   },
                new[] { "shorts",     "Сценарий Reels"     },
                new[] { "zen",        "Дзен-статья"        },
            };
            foreach (var p in platformChips)
            {
                // Each iteration gets its own key local, so every chip's click lambda sets the
                // platform for that chip only.
                var key = p[0];
                // The chip whose key equals _selectedPlatform at build time starts highlighted. If
                // no key matches, no chip is highlighted until one is clicked.
                var b = MakeChipBtn(p[1], key == _selectedPlatform);
                b.Tag = key;
                // A click updates the shared selection first and then passes the full chip list to
                // RefreshChips. That lets every chip, not just the clicked one, be restyled
                // against the new key.
                b.Click += (s, e) => { _selectedPlatform = key; RefreshChips(_presetBtns, _selectedPlatform); };
                _presetBtns.Add(b);
                chipsWrap.Children.Add(b);
            }
            paramsRoot.Children.Add(chipsWrap);

            // Комбобок шаблонів + кнопка «В шаблоны»
            var tmplRow = new Grid { Margin = new Thickness(0, 7, 0, 0) };
            tmplRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            tmplRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            tmplRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _cmbRecentChats = new ComboBox { Margin = new Thickness(0, 0, 8, 0), Height = 28 };
            // The recent-chats combo gets its handler here but no items. Its contents come from
            // whatever code fills it elsewhere.
            _cmbRecentChats.SelectionChanged += (s, e) => OnRecentChatSelected();
            tmplRow.Children.Add(_cmbRecentChats);

            _cmbTemplates = new ComboBox { Margin = new Thickness(0, 0, 8, 0), Height = 28 };
            // The combo is filled before its SelectionChanged handler is attached. As a result,
            // any selection change made while populating does not call OnTemplateSelected.
            PopulateTemplatesCombo();
            _cmbTemplates.SelectionChanged += (s, e) => OnTemplateSelected();
            Grid.SetColumn(_cmbTemplates, 1);
            tmplRow.Children.Add(_cmbTemplates);

            var btnSaveTmpl = MakeGhostBtn(null, "★ В шаблоны", 28);
            btnSaveTmpl.Click += (s, e) => SaveCurrentPromptAsTemplate();
            Grid.SetColumn(btnSaveTmpl, 2);
            tmplRow.Children.Add(btnSaveTmpl);

            paramsRoot.Children.Add(tmplRow);
            paramsCard.Child = paramsRoot;
            Grid.SetRow(paramsCard, 0);
            root.Children.Add(paramsCard);

            // ── Row 1: промпт + кнопка генерации ──
            var promptCard = MakeCard(new Thickness(14, 11, 14, 11), new Thickness(0, 0, 0, 10));
            var promptSp = new Grid();
            promptSp.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            promptSp.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            _txtTextPrompt = new TextBox
            {
                AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                VerticalContentAlignment = VerticalAlignment.Top,
                Text = "Напиши продающий пост для ВК про свободное окно на маникюр завтра в 15:00: комби + укрепление гелем 2 000 ₽, 1 ч 45 мин, сухожар ГП-10, 3 хэштега.",
                ToolTip = "Ctrl+Enter — отправить запрос (SSE-стриминг)"
            };
            // PreviewKeyDown tunnels to the handler before the TextBox processes the key itself.
            // That ordering is what lets it intercept Return ahead of the newline insertion.
            _txtTextPrompt.PreviewKeyDown += (s, e) =>
            {
                // The modifier test only checks that the Control bit is set. Ctrl+Shift+Enter also
                // sends, while plain Enter still inserts a newline.
                if (e.Key == Key.Return && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
                {
                    // Marking the key handled keeps Ctrl+Enter from also inserting a newline into
                    // the prompt, since AcceptsReturn is on.
                    e.Handled = true; OnGenTextClick(s, e);
                }
            };
            promptSp.Children.Add(_txtTextPrompt);

            var genRow = new Grid { Margin = new Thickness(0, 9, 0, 0) };
            genRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            genRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Starts checked, so strict fact control is on unless the user clears it.
            _chkStrictFacts = new CheckBox
            {
                Content = "Строгий контроль фактов (не выдумывать скидки, акции и доставку)",
                IsChecked = true
            };
            genRow.Children.Add(_chkStrictFacts);

            // Besides the button, the helper hands back its label element through the out
            // parameter into _lblBtnGenText. That keeps a reference to the caption for later use.
            _btnGenText = MakeAccentBtn(IcoBolt, "Сгенерировать текст", 34, out _lblBtnGenText);
            // The button and Ctrl+Enter both call the same method. Neither path disables the
            // trigger here, so any guard against overlapping requests has to live inside
            // OnGenTextClick.
            _btnGenText.Click += OnGenTextClick;
            Grid.SetColumn(_btnGenText, 1);
            genRow.Children.Add(_btnGenText);

            Grid.SetRow(genRow, 1);
            promptSp.Children.Add(genRow);
            promptCard.Child = promptSp;
            Grid.SetRow(promptCard, 1);
            root.Children.Add(promptCard);

            // ── Row 2: вивідна панель ──
            var outCard = MakeCard(new Thickness(14, 11, 14, 11), new Thickness(0));
            var outSp = new Grid();
            outSp.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            outSp.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            outSp.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var meterRow = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            meterRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            meterRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _lblTextMeter = new TextBlock
            {
                Text = "Результат генерации", FontSize = 11, FontFamily = new FontFamily("Consolas"),
                Foreground = B(ColAccentHi), VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 10, 0)
            };
            meterRow.Children.Add(_lblTextMeter);

            var spBtns = new StackPanel { Orientation = Orientation.Horizontal };
            var btnCopyText = MakeGhostBtn(IcoCopy, "Копировать", 26);
            btnCopyText.Margin = new Thickness(0, 0, 6, 0);
            btnCopyText.Click += (s, e) =>
            {
                // Copying is skipped only for an empty box. Before any generation the box holds
                // the ready message, so that text is what gets copied.
                if (!string.IsNullOrEmpty(_txtTextOutput.Text))
                {
                    // The footer message is set only after SetText returns, so it appears only
                    // when the clipboard call completes without throwing.
                    Clipboard.SetText(_txtTextOutput.Text);
                    _lblFooterMsg.Text = "Текст скопирован в буфер обмена.";
                }
            };
            spBtns.Children.Add(btnCopyText);

            var btnClear = MakeGhostBtn(null, "Новый диалог", 26);
            btnClear.Click += (s, e) =>
            {
                // Starting a new dialog drops the accumulated history and replaces the current
                // session with a fresh one tagged with the platform selected at that moment. It
                // leaves the prompt text and the recent-chats combo as they are.
                _chatHistory.Clear();
                _currentChat = new SavedChatSession { Platform = _selectedPlatform };
                _txtTextOutput.Text = "";
                // The meter colour is set back to the accent brush, overriding any other colour
                // assigned to the label since it was built.
                _lblTextMeter.Foreground = B(ColAccentHi);
                _lblTextMeter.Text = "Новый диалог · Готово к генерации";
            };
            spBtns.Children.Add(btnClear);

            Grid.SetColumn(spBtns, 1);
            meterRow.Children.Add(spBtns);
            outSp.Children.Add(meterRow);

            // Starts collapsed and indeterminate, because no completion fraction is tracked. It
            // stays hidden until some code changes its Visibility.
            _pbTextGen = new ProgressBar
            {
                Height = 5, IsIndeterminate = true, Visibility = Visibility.Collapsed,
                Margin = new Thickness(0, 0, 0, 8)
            };
            Grid.SetRow(_pbTextGen, 1);
            outSp.Children.Add(_pbTextGen);

            // The output is read-only but keeps AcceptsReturn and wrapping, so multi-line results
            // display with their line breaks. The dark background separates it from the editable
            // prompt.
            _txtTextOutput = new TextBox
            {
                IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                VerticalContentAlignment = VerticalAlignment.Top,
                FontSize = 12.6, Background = B("#080B10"),
                Text = "Готово к работе. Введите задачу или вопрос выше и нажмите «Сгенерировать текст»."
            };
            // Placed in the star row, the result box absorbs all vertical space left after the
            // meter row and the progress bar.
            Grid.SetRow(_txtTextOutput, 2);
            outSp.Children.Add(_txtTextOutput);

            outCard.Child = outSp;
            Grid.SetRow(outCard, 2);
            root.Children.Add(outCard);

            return root;
        }
    }
}
