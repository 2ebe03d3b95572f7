/*
 * Builds and refreshes the main window's changing content: the wallet ledger list with its
 * four-row mini feed, the compute page labels fed by engine events, the prompt-template and
 * saved-chat combo boxes, the image preview with its local gallery and cover overlay, and the
 * night schedule settings. Engine callbacks that touch controls do so through
 * Dispatcher.BeginInvoke, while ticket requests run on the thread pool and store their results
 * under _workTicketLock. Combo rebuilds raise _suppressComboEvents so that their selection
 * handlers ignore the rebuild. Templates and chat sessions are loaded from and saved to
 * LocalStudioStore, and the path of the last shown image ties the preview, the overlay and the
 * gallery highlight together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AuraGraphiteStudio.Core;

namespace AuraGraphiteStudio
{
    public sealed partial class MainWindow : Window
    {
        // ==================== DYNAMIC USER WALLET LEDGER RENDERING ====================
        private void RenderLedgerRows(List<LedgerEntryView> rows)
        {
            // Both panels are cleared first, so each call replaces the previous render instead of
            // appending to it.
            _ledgerListPanel.Children.Clear();
            _plaqueMiniFeed.Children.Clear();

            // A null or empty list puts a placeholder in both the full list and the mini feed and
            // stops there.
            if (rows == null || rows.Count == 0)
            {
                _ledgerListPanel.Children.Add(new TextBlock
                {
                    Text = "Операций пока нет — после запуска движка здесь появится каждая транзакция с криптохэшем.",
                    FontSize = 11.2,
                    Foreground = B(ColDim)
                });
                _plaqueMiniFeed.Children.Add(new TextBlock { Text = "Нет операций", FontSize = 9.8, Foreground = B(ColDim) });
                return;
            }

            // Rows for compute page table
            foreach (var r in rows)
            {
                // Each entry becomes a bordered five-column grid: time (104 px), operation (takes
                // the leftover width), delta (86), balance (92) and hash (122), with the three
                // numeric columns right-aligned.
                var rowBorder = new Border { Background = B("#0D121B"), BorderBrush = B("#1E293B"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 0, 5) };
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(104) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(86) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(92) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(122) });

                var tm = new TextBlock { Text = r.TimeStr, FontSize = 10.4, FontFamily = new FontFamily("Consolas"), Foreground = B(ColDim), VerticalAlignment = VerticalAlignment.Center };
                grid.Children.Add(tm);

                var op = new TextBlock { Text = r.Operation, FontSize = 11.0, FontWeight = FontWeights.SemiBold, Foreground = B(ColText), VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(op, 1);
                grid.Children.Add(op);

                // Earn entries are drawn in the accent colour and all others in gold. The mini feed
                // uses the same rule.
                var delta = new TextBlock { Text = r.DeltaStr, FontSize = 11.0, FontFamily = new FontFamily("Consolas"), FontWeight = FontWeights.Bold, Foreground = B(r.IsEarn ? ColAccentHi : ColGold), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(delta, 2);
                grid.Children.Add(delta);

                var bal = new TextBlock { Text = r.BalanceStr, FontSize = 10.6, FontFamily = new FontFamily("Consolas"), Foreground = B(ColMuted), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(bal, 3);
                grid.Children.Add(bal);

                var hsh = new TextBlock { Text = "#" + r.HashStr, FontSize = 9.8, FontFamily = new FontFamily("Consolas"), Foreground = B(ColDim), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(hsh, 4);
                grid.Children.Add(hsh);

                rowBorder.Child = grid;
                _ledgerListPanel.Children.Add(rowBorder);
            }

            // Mini feed rows for plaque (top 4)
            int maxMini = Math.Min(rows.Count, 4);
            // The mini feed shows the first four entries in the order the caller passed them, so
            // 10 rows give 4 mini rows and 2 rows give 2.
            for (int i = 0; i < maxMini; i++)
            {
                var r = rows[i];
                // Operation text takes the star column and is cut with an ellipsis when it is too
                // long, while the delta keeps its natural width in the Auto column.
                var mg = new Grid { Margin = new Thickness(0, 0, 0, 3) };
                mg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                mg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var mop = new TextBlock { Text = r.Operation, FontSize = 9.6, Foreground = B(ColMuted), TextTrimming = TextTrimming.CharacterEllipsis };
                mg.Children.Add(mop);

                var md = new TextBlock { Text = r.DeltaStr, FontSize = 9.6, FontFamily = new FontFamily("Consolas"), FontWeight = FontWeights.Bold, Foreground = B(r.IsEarn ? ColAccentHi : ColGold) };
                Grid.SetColumn(md, 1);
                mg.Children.Add(md);

                _plaqueMiniFeed.Children.Add(mg);
            }
        }

        // ==================== ENGINE EVENT DISPATCHERS ====================
        private void WireEngineEvents()
        {
            // Each handler is added with +=, so calling WireEngineEvents a second time would add a
            // second set and every event would update the UI twice.
            _engine.OnLog += (ln) =>
            {
                // The update is queued to the window's dispatcher with BeginInvoke, so the
                // engine's caller is not blocked and the controls are touched only on the UI
                // thread.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Keeps the log box bounded: past 20000 characters the first 10000 are
                    // dropped, so a 20500-character log shrinks to its last 10500 before the new
                    // line is appended.
                    if (_txtEngineLog.Text.Length > 20000)
                    {
                        _txtEngineLog.Text = _txtEngineLog.Text.Substring(10000);
                    }
                    _txtEngineLog.AppendText(ln + Environment.NewLine);
                    _txtEngineLog.ScrollToEnd();
                }));
            };

            _engine.OnStatus += (st) =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _lblComputeStatus.Text = st;
                }));
            };

            _engine.OnProgress += (pct, txt) =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _lblComputeStep.Text = txt;
                    // Fill width is pct percent of the track's inner width, clamped to between 0
                    // and the track width. With ActualWidth 302 and pct 40 the fill is 300 × 0.4 =
                    // 120, and pct 150 caps at 300.
                    double trackW = Math.Max(0, _progressTrack.ActualWidth - 2);
                    _progressFill.Width = Math.Max(0, Math.Min(trackW, trackW * pct / 100.0));
                }));
            };

            _engine.OnGpu += (nm, temp, used, tot) =>
            {
                // Kept for the next device registration (FetchWalletSnapshot).
                _lastGpuName = nm;
                // These two fields are written on the event's own thread, outside the dispatcher
                // call.
                _lastGpuVramMb = tot;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // A positive total VRAM selects the full GPU line with temperature and memory;
                    // otherwise only the name is shown, as a mode label.
                    string gpuStr = tot > 0 ? string.Format("GPU: {0} · {1}°C · VRAM {2}/{3} МБ", nm, temp, used, tot) : "Режим: " + nm;
                    _lblComputeGpu.Text = gpuStr;

                    // Show temperature on the compute plaque
                    if (tot > 0)
                    {
                        _lblPlaqueGpu.Text = string.Format("{0} ({1}°C)", nm, temp);
                    }
                    else
                    {
                        _lblPlaqueGpu.Text = nm;
                    }

                    // The rate estimate is recomputed from the same total VRAM on every GPU
                    // report.
                    UpdateGpuRateEstimate(tot);
                }));
            };

            _engine.OnGovernor += (turbo, idleMin, dutyPct, modeLabel) =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // A non-empty label from the engine overrides the built-in wording.
                    if (!string.IsNullOrEmpty(modeLabel))
                    {
                        _lblComputeGov.Text = modeLabel;
                    }
                    else
                    {
                        // The turbo text shows idle minutes floored at 10. Otherwise the countdown
                        // is 10 minus the idle minutes, floored at 1, so idleMin 7 shows 3 minutes
                        // and idleMin 12 still shows 1.
                        _lblComputeGov.Text = turbo
                            ? string.Format("⚡ АВТО-ТУРБО: 100% GPU (простой {0} мин · начисление ×1.5!)", Math.Max(10, idleMin))
                            : string.Format("● ДИНАМИКА: {0}% GPU (100% через {1} мин простоя)", dutyPct, Math.Max(1, 10 - idleMin));
                    }
                }));
            };

            _engine.OnCounters += (r, s, d) =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _lblComputeCounters.Text = string.Format("Шардов: {0} · Шагов: {1} · DPO-пар: {2}", r, s, d);
                }));
            };

            _engine.OnWorkStart += (workTier, expectedUnits) =>
            {
                // The ticket request runs on the thread pool so the engine's event thread is not
                // held during the API call. With no _api, nothing is requested.
                Task.Run(() =>
                {
                    if (_api == null)
                    {
                        return;
                    }
                    var ticket = _api.IssueWorkTicket(workTier, expectedUnits);
                    // Only a non-null ticket with Ok set is kept; a failed or missing ticket is
                    // dropped without a log line.
                    if (ticket != null && ticket.Ok)
                    {
                        // The ticket dictionary is written from pool threads, so writes go under
                        // _workTicketLock. A new ticket for the same tier replaces the earlier
                        // one.
                        lock (_workTicketLock)
                        {
                            _activeWorkTickets[workTier] = ticket;
                        }
                        AppendEngineLogSafe(string.Format("[POUW] Получен серверный билет {0} ({1}, до {2} ед.).", ticket.WorkToken, workTier, ticket.ExpectedUnits));
                    }
                });
            };

            _engine.OnWorkDone += (workTier, units, artifactSha, isIdleTurbo, trainerReceipt) =>
            {
                // The real ticket claim (issue on demand, proof, credit) lives in
                // ClaimWorkInBackground, which already runs on the thread pool.
                ClaimWorkInBackground(workTier, units, artifactSha, isIdleTurbo, trainerReceipt);
            };
        }

        // ==================== PRESET TEMPLATE & CHAT PERSISTENCE LOGIC ====================
        private void PopulateTemplatesCombo()
        {
            if (_cmbTemplates == null) return;
            // Clearing, adding items and marking the head IsSelected all fire selection changes.
            // The flag makes OnTemplateSelected ignore them, and the finally block clears the flag
            // even if loading throws.
            _suppressComboEvents = true;
            try
            {
                _cmbTemplates.Items.Clear();
                // The head item carries a null Tag, so selecting it applies nothing.
                var head = new ComboBoxItem { Content = "⚡ Библиотека шаблонов (6 ниш + ваши)…", Tag = null, IsSelected = true };
                _cmbTemplates.Items.Add(head);

                // Load custom saved ones
                var custom = LocalStudioStore.LoadCustomPrompts();
                // Saved templates are listed before the built-in ones and are marked with a star
                // prefix.
                foreach (var t in custom)
                {
                    var item = new ComboBoxItem { Content = "★ " + t.Name, Tag = t };
                    _cmbTemplates.Items.Add(item);
                }

                // Load 6 core niches
                var builtIn = LocalStudioStore.GetBuiltInNicheTemplates();
                foreach (var t in builtIn)
                {
                    var item = new ComboBoxItem { Content = t.Name, Tag = t };
                    _cmbTemplates.Items.Add(item);
                }
            }
            finally
            {
                _suppressComboEvents = false;
            }
        }

        private void OnTemplateSelected()
        {
            // Only items whose Tag is a PromptTemplateItem are applied; the head entry falls out
            // here.
            if (_suppressComboEvents || _cmbTemplates == null) return;
            var it = _cmbTemplates.SelectedItem as ComboBoxItem;
            var selT = it != null ? it.Tag as PromptTemplateItem : null;
            if (selT == null) return;

            _txtTextPrompt.Text = selT.PromptText;
            // Platform and model change only when the template sets them, so a template without
            // them keeps the current choice.
            if (!string.IsNullOrEmpty(selT.Platform))
            {
                _selectedPlatform = selT.Platform;
                RefreshChips(_presetBtns, _selectedPlatform);
            }
            if (!string.IsNullOrEmpty(selT.ModelId))
            {
                SelectComboByTag(_cmbTextModel, selT.ModelId);
            }

            _lblFooterMsg.Text = "Применён шаблон: " + selT.Name;
        }

        private void SaveCurrentPromptAsTemplate()
        {
            string text = (_txtTextPrompt.Text ?? "").Trim();
            if (string.IsNullOrEmpty(text))
            {
                _lblFooterMsg.Text = "Введите промпт перед сохранением в шаблоны.";
                return;
            }

            // A title over 34 characters keeps the first 34 plus an ellipsis, with line breaks
            // turned into spaces. A 50-character prompt gives a 35-character title.
            string title = text.Length > 34 ? text.Substring(0, 34).Replace("\r", " ").Replace("\n", " ") + "…" : text.Replace("\r", " ").Replace("\n", " ");
            var selItem = _cmbTextModel != null ? _cmbTextModel.SelectedItem as ComboBoxItem : null;
            // With no model picked, or an item without a Tag, the template is stored with
            // "aura-ru-pro".
            string model = selItem != null && selItem.Tag != null ? selItem.Tag.ToString() : "aura-ru-pro";

            LocalStudioStore.SaveCustomPrompt(new PromptTemplateItem
            {
                Name = title,
                Platform = _selectedPlatform,
                ModelId = model,
                PromptText = text,
                IsCustom = true
            });

            // The combo is rebuilt so the new template appears at once among the starred entries.
            PopulateTemplatesCombo();
            _lblFooterMsg.Text = "Промпт сохранён в ваши шаблоны.";
        }

        private void LoadSavedChatsUi()
        {
            if (_cmbRecentChats == null) return;
            // _savedChats becomes the list that PersistChatSession later edits and writes back.
            _savedChats = LocalStudioStore.LoadChats();
            RefreshRecentChatsCombo();
        }

        private void RefreshRecentChatsCombo()
        {
            if (_cmbRecentChats == null) return;
            _suppressComboEvents = true;
            try
            {
                _cmbRecentChats.Items.Clear();
                // The head item shows the saved-chat count and has a null Tag, so
                // OnRecentChatSelected skips it.
                var head = new ComboBoxItem { Content = "💬 История диалогов (" + _savedChats.Count + ")", Tag = null, IsSelected = true };
                _cmbRecentChats.Items.Add(head);

                foreach (var chat in _savedChats)
                {
                    // Chats with no platform are labelled "chat".
                    string label = string.Format("[{0}] {1}", string.IsNullOrEmpty(chat.Platform) ? "chat" : chat.Platform, chat.Title);
                    var item = new ComboBoxItem { Content = label, Tag = chat };
                    _cmbRecentChats.Items.Add(item);
                }
            }
            finally
            {
                _suppressComboEvents = false;
            }
        }

        private void PersistChatSession(string prompt, string reply, string platform, string modelId, bool isFreeChat)
        {
            try
            {
                // A non-free request always starts a new session. A free chat reuses the current
                // one and renames it only when its title is empty or still the default.
                if (!isFreeChat || _currentChat == null)
                {
                    // The title keeps the first 36 characters plus an ellipsis for longer prompts,
                    // with line breaks turned into spaces.
                    _currentChat = new SavedChatSession
                    {
                        Platform = platform,
                        ModelId = modelId,
                        Title = prompt.Length > 36 ? prompt.Substring(0, 36).Replace("\r", " ").Replace("\n", " ") + "…" : prompt.Replace("\r", " ").Replace("\n", " ")
                    };
                }
                else
                {
                    if (string.IsNullOrEmpty(_currentChat.Title) || _currentChat.Title == "Новый диалог")
                    {
                        _currentChat.Title = prompt.Length > 36 ? prompt.Substring(0, 36).Replace("\r", " ").Replace("\n", " ") + "…" : prompt.Replace("\r", " ").Replace("\n", " ");
                    }
                }

                _currentChat.Platform = platform;
                _currentChat.ModelId = modelId;
                // UpdatedUnix holds UTC seconds since the Unix epoch at the moment of saving.
                _currentChat.UpdatedUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

                if (isFreeChat)
                {
                    // A free chat stores a new list built from the whole running history, so later
                    // additions to _chatHistory do not grow the saved list. Other modes store only
                    // this prompt and reply pair.
                    _currentChat.Turns = new List<ChatTurn>(_chatHistory);
                }
                else
                {
                    _currentChat.Turns = new List<ChatTurn>
                    {
                        new ChatTurn { Role = "user", Content = prompt },
                        new ChatTurn { Role = "assistant", Content = reply }
                    };
                }

                // Remove old identical and insert at top
                _savedChats.RemoveAll(x => x.Id == _currentChat.Id);
                // Removing by Id and then inserting at index 0 keeps one entry per session, with
                // the most recently saved first.
                _savedChats.Insert(0, _currentChat);

                // Max 25 saved chats
                if (_savedChats.Count > 25)
                {
                    // Entries past index 24 are the oldest and are dropped, so 27 saved chats lose
                    // the last 2.
                    _savedChats.RemoveRange(25, _savedChats.Count - 25);
                }

                // The list is written out and the combo rebuilt. Any exception in this method is
                // caught and ignored, so a failed save shows no message.
                LocalStudioStore.SaveChats(_savedChats);
                RefreshRecentChatsCombo();
            }
            catch { }
        }

        private void OnRecentChatSelected()
        {
            if (_suppressComboEvents || _cmbRecentChats == null) return;
            var it = _cmbRecentChats.SelectedItem as ComboBoxItem;
            var selChat = it != null ? it.Tag as SavedChatSession : null;
            if (selChat == null) return;

            // The chosen session becomes _currentChat. A following free-chat save therefore
            // updates it and moves it to the top instead of creating a new entry.
            _currentChat = selChat;
            // A session with no platform is reopened as "free".
            _selectedPlatform = string.IsNullOrEmpty(selChat.Platform) ? "free" : selChat.Platform;
            RefreshChips(_presetBtns, _selectedPlatform);
            if (!string.IsNullOrEmpty(selChat.ModelId))
            {
                SelectComboByTag(_cmbTextModel, selChat.ModelId);
            }

            // The shared history is refilled from the saved turns, so further free-chat messages
            // continue this dialogue.
            _chatHistory.Clear();
            if (selChat.Turns != null)
            {
                _chatHistory.AddRange(selChat.Turns);
            }

            RenderChatTurns(_chatHistory);
            _lblTextMeter.Foreground = B(ColAccentHi);
            _lblTextMeter.Text = "Загружен сохранённый диалог · " + selChat.Title;
        }

        private void RenderChatTurns(List<ChatTurn> turns)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < turns.Count; i++)
            {
                var turn = turns[i];
                // The separator goes only between turns, never before the first one.
                if (i > 0)
                {
                    sb.AppendLine().AppendLine("────────────────────────────────────────").AppendLine();
                }
                // Any role other than "user" gets the assistant heading.
                sb.AppendLine(turn.Role == "user" ? "ВЫ:" : "AURA AI:");
                sb.AppendLine(turn.Content);
            }
            // TrimEnd drops the trailing line break left by the last AppendLine.
            _txtTextOutput.Text = sb.ToString().TrimEnd();
            _txtTextOutput.ScrollToEnd();
        }

        // ==================== IMAGE EDITOR & GALLERY LOGIC ====================
        private void LoadPreviewImage(string path)
        {
            // A missing file is ignored and the current preview stays as it is.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            try
            {
                // This path is the image that ApplyLocalCoverOverlay draws on and that
                // RefreshLocalGallery highlights.
                _lastSavedImagePath = path;
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(path);
                // OnLoad reads the pixels during EndInit so the file is not kept open.
                // IgnoreImageCache makes a file rewritten at the same path load fresh instead of
                // coming from WPF's cache.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bmp.EndInit();
                
                _imgPreview.Source = bmp;
                _imgPreview.Visibility = Visibility.Visible;
                _imgPlaceholder.Visibility = Visibility.Collapsed;

                // The copy and save buttons are enabled once an image is shown.
                if (_btnCopyImg != null) { _btnCopyImg.IsEnabled = true; _btnCopyImg.Opacity = 1.0; }
                if (_btnSaveImg != null) { _btnSaveImg.IsEnabled = true; _btnSaveImg.Opacity = 1.0; }
            }
            catch { }
        }

        private void ApplyLocalCoverOverlay()
        {
            // Without a current image on disk, the meter shows a gold prompt to generate or pick
            // one, and nothing is composed.
            if (string.IsNullOrEmpty(_lastSavedImagePath) || !File.Exists(_lastSavedImagePath))
            {
                _lblImgMeter.Foreground = B(ColGold);
                _lblImgMeter.Text = "Сначала сгенерируйте изображение или выберите готовое из галереи ниже.";
                return;
            }

            try
            {
                // Missing text boxes count as empty strings.
                string head = (_txtImgHeadline != null ? _txtImgHeadline.Text : "").Trim();
                string sub = (_txtCoverSub != null ? _txtCoverSub.Text : "").Trim();
                string badge = (_txtCoverBadge != null ? _txtCoverBadge.Text : "").Trim();
                
                var itemPos = _cmbCoverPos != null ? _cmbCoverPos.SelectedItem as ComboBoxItem : null;
                string pos = itemPos != null && itemPos.Tag != null ? itemPos.Tag.ToString() : "bottom";
                
                var itemAcc = _cmbCoverAccent != null ? _cmbCoverAccent.SelectedItem as ComboBoxItem : null;
                // Without a chosen position the overlay goes at the bottom. Without a chosen
                // accent it uses the main accent colour.
                string accent = itemAcc != null && itemAcc.Tag != null ? itemAcc.Tag.ToString() : ColAccent;

                // LocalCoverComposer returns the path of the rendered image.
                string outPath = LocalCoverComposer.RenderCoverOverlay(_lastSavedImagePath, head, sub, badge, pos, accent);
                
                // Showing the result also makes it the current image, so a second overlay is drawn
                // over this output rather than over the source picture.
                LoadPreviewImage(outPath);
                // The gallery is rebuilt so the new file can appear and take the highlight.
                RefreshLocalGallery();

                _lblImgMeter.Foreground = B(ColAccentHi);
                _lblImgMeter.Text = "Локальная обложка сохранена (0.00 тк списано) · " + Path.GetFileName(outPath);
            }
            catch (Exception ex)
            {
                // Any composer error is shown in red with its message instead of being rethrown.
                _lblImgMeter.Foreground = B("#F87171");
                _lblImgMeter.Text = "Ошибка редактора обложки: " + ex.Message;
            }
        }

        private void RefreshLocalGallery()
        {
            if (_galleryPanel == null) return;
            _galleryPanel.Children.Clear();

            // The store is asked for images, with 10 passed as the argument, only when _captureDir
            // is blank or whitespace. Otherwise the list is empty and the placeholder below is
            // shown.
            var images = string.IsNullOrWhiteSpace(_captureDir) ? LocalStudioStore.ListGalleryImages(10) : new List<string>();
            if (images.Count == 0)
            {
                _galleryPanel.Children.Add(new TextBlock
                {
                    Text = "Локальная галерея: сгенерированные PNG появляются здесь для быстрого наложения текста (0 тк).",
                    FontSize = 10.2,
                    Foreground = B(ColDim),
                    VerticalAlignment = VerticalAlignment.Center
                });
                return;
            }

            foreach (string filePath in images)
            {
                // A thumbnail that fails to load is skipped without stopping the rest.
                try
                {
                    var thumb = new BitmapImage();
                    thumb.BeginInit();
                    thumb.UriSource = new Uri(filePath);
                    // Decoding at 44 pixels high keeps thumbnail memory small, and OnLoad again
                    // releases the file after loading.
                    thumb.DecodePixelHeight = 44;
                    thumb.CacheOption = BitmapCacheOption.OnLoad;
                    thumb.EndInit();

                    var thumbBorder = new Border
                    {
                        CornerRadius = new CornerRadius(4),
                        ClipToBounds = true,
                        Width = 68, Height = 42,
                        Child = new Image { Source = thumb, Stretch = System.Windows.Media.Stretch.UniformToFill }
                    };

                    // The thumbnail of the current image gets the highlight border, with paths
                    // compared ignoring case.
                    var thumbBtn = new Button
                    {
                        Content = thumbBorder,
                        Height = 46, Width = 72,
                        Padding = new Thickness(2),
                        Margin = new Thickness(0, 0, 6, 0),
                        Background = B(ColInput),
                        BorderBrush = B(string.Equals(filePath, _lastSavedImagePath, StringComparison.OrdinalIgnoreCase) ? ColAccentHi : ColBorder),
                        BorderThickness = new Thickness(1),
                        ToolTip = Path.GetFileName(filePath),
                        Cursor = System.Windows.Input.Cursors.Hand
                    };
                    ApplyFlatBtnTemplate(thumbBtn, 6);

                    // The handler captures filePath from this iteration, so each button opens its
                    // own file.
                    thumbBtn.Click += (s, e) =>
                    {
                        LoadPreviewImage(filePath);
                        RefreshLocalGallery(); // refresh active borders
                        _lblImgMeter.Foreground = B(ColAccentHi);
                        _lblImgMeter.Text = "Открыто из галереи: " + Path.GetFileName(filePath) + " (можно наложить текст за 0 тк)";
                    };

                    _galleryPanel.Children.Add(thumbBtn);
                }
                catch { }
            }
        }

        // ==================== COMPUTE SCHEDULE & SAFETY LOGIC ====================
        private void ApplyScheduleSettings()
        {
            // The checkbox counts as on only when IsChecked is true, not when it is null.
            bool turbo = _chkNightTurbo != null && _chkNightTurbo.IsChecked == true;
            var itemStart = _cmbNightStart != null ? _cmbNightStart.SelectedItem as ComboBoxItem : null;
            var itemEnd = _cmbNightEnd != null ? _cmbNightEnd.SelectedItem as ComboBoxItem : null;
            var itemTemp = _cmbMaxTemp != null ? _cmbMaxTemp.SelectedItem as ComboBoxItem : null;

            _cfg.NightTurboEnabled = turbo;
            // Tags go through Convert.ToInt32, so they may be numbers or numeric strings. Missing
            // selections fall back to start hour 1, end hour 8 and temperature 0.
            _cfg.NightStartHour = itemStart != null && itemStart.Tag != null ? Convert.ToInt32(itemStart.Tag) : 1;
            _cfg.NightEndHour = itemEnd != null && itemEnd.Tag != null ? Convert.ToInt32(itemEnd.Tag) : 8;
            _cfg.MaxGpuTempC = itemTemp != null && itemTemp.Tag != null ? Convert.ToInt32(itemTemp.Tag) : 0;

            // The config is saved before the engine receives the same four values.
            _cfg.Save();
            _engine.SendSchedule(_cfg.NightTurboEnabled, _cfg.NightStartHour, _cfg.NightEndHour, _cfg.MaxGpuTempC);

            // A limit of 0 or less is shown as "Авто". Hours are zero-padded, so 1 and 8 read
            // 01:00–08:00.
            string tempLabel = _cfg.MaxGpuTempC > 0 ? _cfg.MaxGpuTempC + "°C" : "Авто";
            string scheduleLabel = _cfg.NightTurboEnabled ? string.Format("Ночной Турбо ×1.5 ({0:00}:00–{1:00}:00)", _cfg.NightStartHour, _cfg.NightEndHour) : "Ночной Турбо выкл.";
            _lblFooterMsg.Text = "Расписание применено: " + scheduleLabel + " · Лимит GPU: " + tempLabel;
            AppendEngineLogSafe("[SCHEDULE] " + scheduleLabel + " · Лимит температуры: " + tempLabel);
        }
    }
}
