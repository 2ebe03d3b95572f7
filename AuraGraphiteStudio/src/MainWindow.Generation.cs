/*
 * Runs the window's text and image generation and shows the device and wallet panels. A text click
 * either starts a streaming run or, if one is already running, cancels it. The field
 * _textStreamCts serves as both the cancellation source and the "busy" flag. The streaming runner
 * works on a thread-pool thread and pushes each partial transcript back to the UI through the
 * Dispatcher. After a successful text or image request, the wallet snapshot is fetched off the UI
 * thread and then applied to the controls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using AuraGraphiteStudio.Core;
using Brushes = System.Windows.Media.Brushes;
namespace AuraGraphiteStudio {
    public sealed partial class MainWindow
    {
        private async void OnGenTextClick(object sender, RoutedEventArgs e)
        {
            // A non-null source means a stream is still in progress, so a second click acts as
            // "stop" and returns at once. RunTextGenerationAsync's finally block restores the
            // button and clears the field.
            if (_textStreamCts != null)
            {
                // Cancel throws ObjectDisposedException if the source was already disposed, so any
                // such failure is swallowed here.
                try { _textStreamCts.Cancel(); } catch { }
                return;
            }
            await RunTextGenerationAsync();
        }
        private Core.TextGenResult GenerateTextStreamingRunner(
            string prompt, string modelId, string tone, bool strict,
            List<Core.ChatTurn> histSnapshot, string livePrefix, CancellationToken ct)
        {
            var buf = new System.Text.StringBuilder();
            // The delta callback runs on the streaming thread, so appends and reads of buf are
            // serialized through this lock.
            object bufLock = new object();
            return _api.GenerateTextStream(
                prompt, _selectedPlatform, modelId, tone, strict,
                histSnapshot,
                delegate(string delta)
                {
                    string snapText;
                    // The full text is copied inside the lock, so each queued UI update gets a
                    // fixed string. It replaces the whole box with prefix plus everything received
                    // so far, rather than appending one delta.
                    lock (bufLock) { buf.Append(delta); snapText = buf.ToString(); }
                    // BeginInvoke queues the update on the UI thread without blocking the stream
                    // while the UI redraws.
                    Dispatcher.BeginInvoke((Action)delegate
                    {
                        _txtTextOutput.Text = livePrefix + snapText;
                        _txtTextOutput.ScrollToEnd();
                    });
                }, ct);
        }

        private async System.Threading.Tasks.Task RunTextGenerationAsync()
        {
            string prompt = (_txtTextPrompt.Text ?? "").Trim();
            if (string.IsNullOrEmpty(prompt)) return;
            if (_api == null) return;

            var item = _cmbTextModel.SelectedItem as ComboBoxItem;
            string modelId = (item != null && item.Tag != null) ? item.Tag.ToString() : "aura-ru-pro";
            var toneItem = _cmbTextTone.SelectedItem as ComboBoxItem;
            string tone = (toneItem != null) ? Convert.ToString(toneItem.Content) : "Уверенный";
            bool strict = _chkStrictFacts.IsChecked.GetValueOrDefault();
            // Only the "free" platform works in chat mode. The history is copied so the background
            // request sees a list that later UI changes cannot alter.
            bool useChat = (_selectedPlatform == "free");
            var histSnapshot = useChat ? new List<Core.ChatTurn>(_chatHistory) : null;

            // The model choice is saved before the request, so it is kept even if generation
            // fails.
            _cfg.LastModelId = modelId;
            _cfg.Save();

            string livePrefix = "";
            if (useChat)
            {
                var prev = new System.Text.StringBuilder();
                // Builds the visible transcript. For one earlier exchange the result is: "ВЫ:",
                // the question, a separator, "AURA AI:", the answer, a separator, "ВЫ:", the new
                // prompt, a separator, and a final "AURA AI:" header that streamed text appends
                // to.
                for (int k = 0; k < _chatHistory.Count; k++)
                {
                    Core.ChatTurn t = _chatHistory[k];
                    // A separator goes only between turns. The one after the last history turn is
                    // added below, and only when history exists.
                    if (k > 0) prev.AppendLine().AppendLine("────────────────────────────────────────").AppendLine();
                    prev.AppendLine(t.Role == "user" ? "ВЫ:" : "AURA AI:");
                    prev.AppendLine(t.Content);
                }
                if (_chatHistory.Count > 0)
                    prev.AppendLine().AppendLine("────────────────────────────────────────").AppendLine();
                prev.AppendLine("ВЫ:");
                prev.AppendLine(prompt);
                prev.AppendLine().AppendLine("────────────────────────────────────────").AppendLine();
                prev.AppendLine("AURA AI:");
                livePrefix = prev.ToString();
                _txtTextOutput.Text = livePrefix;
                _txtTextOutput.ScrollToEnd();
            }
            else
            {
                _txtTextOutput.Text = "";
            }

            // The source is assigned before the await, so OnGenTextClick sees a busy state for the
            // whole run.
            _textStreamCts = new CancellationTokenSource();
            CancellationToken ct = _textStreamCts.Token;

            // While streaming, the button turns red and becomes a stop button.
            if (_lblBtnGenText != null) _lblBtnGenText.Text = "⏹ Остановить";
            _btnGenText.Background = MakeHorizGrad("#B91C1C", "#DC2626");
            _btnGenText.BorderBrush = B("#FCA5A5");
            _pbTextGen.Visibility = Visibility.Visible;
            _lblTextMeter.Foreground = B(ColAccentHi);
            _lblTextMeter.Text = "Потоковая генерация (" + modelId + ")…";

            TextGenResult result;
            try
            {
                // The runner blocks inside GenerateTextStream on a pool thread, and ct lets a stop
                // click end it early.
                result = await Task.Run(() =>
                    GenerateTextStreamingRunner(prompt, modelId, tone, strict, histSnapshot, livePrefix, ct));
            }
            finally
            {
                // The UI is restored whether the run succeeds or throws. If it throws, the
                // exception still leaves this method after cleanup, and result is never read.
                try { if (_textStreamCts != null) _textStreamCts.Dispose(); } catch { }
                _textStreamCts = null;
                _pbTextGen.Visibility = Visibility.Collapsed;
                if (_lblBtnGenText != null) _lblBtnGenText.Text = "Сгенерировать текст";
                _btnGenText.Background = MakeHorizGrad(ColAccent, "#9333EA");
                _btnGenText.BorderBrush = B("#C4B5FD");
            }

            // An aborted run still counts as Ok here, so the partial answer is stored in history
            // and the aborted message is shown.
            if (result.Ok)
            {
                if (useChat)
                {
                    _chatHistory.Add(new Core.ChatTurn { Role = "user", Content = prompt });
                    _chatHistory.Add(new Core.ChatTurn { Role = "assistant", Content = result.Text });
                    // History is capped at the newest 16 turns. For example, 18 entries drop the
                    // first 2, which removes the oldest exchange.
                    if (_chatHistory.Count > 16)
                        _chatHistory.RemoveRange(0, _chatHistory.Count - 16);
                    RenderChatTurns(_chatHistory);
                    _txtTextPrompt.Text = "";
                }
                else
                {
                    // The streamed text is replaced with the final text returned by the runner.
                    _txtTextOutput.Text = result.Text;
                }
                PersistChatSession(prompt, result.Text, _selectedPlatform, modelId, useChat);

                _lblTextMeter.Foreground = B(result.Aborted ? ColGold : ColAccentHi);
                // In the success text, {4} adds " · #hash" only when a ledger hash exists. For
                // example, 12 in, 340 out, 1.5 charged and 98.5 left gives "Готово · 12 вх + 340
                // вых · −1.50 тк · Остаток 98.50 тк".
                if (result.Aborted)
                    _lblTextMeter.Text = "Остановлено пользователем · Списано только за сгенерированные токены";
                else
                    _lblTextMeter.Text = string.Format(
                        "Готово · {0} вх + {1} вых · −{2:0.00} тк · Остаток {3:0.00} тк{4}",
                        result.PromptTokens, result.CompletionTokens, result.ChargedTokens, result.BalanceAfter,
                        string.IsNullOrEmpty(result.LedgerHash) ? "" : " · #" + result.LedgerHash);

                await RefreshWalletAsync();
            }
            else
            {
                // On failure, the history and prompt stay untouched, and only the meter shows the
                // error in red.
                _lblTextMeter.Foreground = B("#F87171");
                _lblTextMeter.Text = result.Error;
            }
        }

        private async void OnGenImageClick(object sender, RoutedEventArgs e)
        {
            await GenerateImageAsync();
        }

        private async void OnPromptKeyDown(object sender, KeyEventArgs e)
        {
            // The shortcut is Ctrl+Enter. Marking the event handled stops the key from also
            // reaching the text box.
            if (e.Key == Key.Return && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                e.Handled = true;
                // The button is disabled while RunImageGenerationAsync is running, so the shortcut
                // cannot start a second request.
                if (_btnGenImg.IsEnabled)
                    await GenerateImageAsync();
            }
        }

        private async System.Threading.Tasks.Task RunImageGenerationAsync()
        {
            string prompt = (_txtImgPrompt.Text ?? "").Trim();
            if (string.IsNullOrEmpty(prompt)) return;
            if (_api == null) return;

            // Disabling the button blocks overlapping image requests until the finally block
            // re-enables it.
            _btnGenImg.IsEnabled = false;
            _pbImgGen.Visibility = Visibility.Visible;
            _lblImgMeter.Text = "Нейросеть рендерит макет…";
            _imgPreview.Source = null;

            // The checkbox state is sent to the API as one of these two strings, not as a bool.
            string hl = (_chkImgHl.IsChecked == true) ? "да" : "нет";
            var imgItem = _cmbImgModel.SelectedItem as ComboBoxItem;
            string imgModel = (imgItem != null && imgItem.Tag != null) ? imgItem.Tag.ToString() : "aura-graft-flux";

            _cfg.LastImageModelId = imgModel;
            _cfg.Save();

            ImageGenResult result;
            try
            {
                result = await Task.Run(() => _api.GenerateImage(
                    prompt, _selectedStyle, _selectedAspect, hl, imgModel));
            }
            finally
            {
                _pbImgGen.Visibility = Visibility.Collapsed;
                _btnGenImg.IsEnabled = true;
            }

            if (result.Ok)
            {
                try
                {
                    // Only a data URL containing "base64," is decoded. Any other value leaves the
                    // preview empty without a message, and pos + 7 skips those seven characters.
                    int pos = result.ImageUrl.IndexOf("base64,", StringComparison.Ordinal);
                    if (pos >= 0)
                    {
                        byte[] data = Convert.FromBase64String(result.ImageUrl.Substring(pos + 7));
                        var bmp = new System.Windows.Media.Imaging.BitmapImage();
                        bmp.BeginInit();
                        // OnLoad reads the whole stream during EndInit, and Freeze makes the
                        // bitmap read-only and usable across threads.
                        bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        bmp.StreamSource = new System.IO.MemoryStream(data);
                        bmp.EndInit();
                        bmp.Freeze();
                        _imgPreview.Source = bmp;
                    }
                }
                catch (Exception ex) { MessageBox.Show("Не удалось показать изображение: " + ex.Message); }
                // The wallet is refreshed even if showing the image failed, because the request
                // itself succeeded.
                await RefreshWalletAsync();
            }
            else
            {
                MessageBox.Show(result.Error);
            }
        }

        private async void OnRefreshWalletClick(object sender, RoutedEventArgs e)
        {
            await RefreshWalletAsync();
        }

        private async void OnCheckUpdatesClick(object sender, RoutedEventArgs e)
        {
            await CheckForUpdatesAsync(false);
        }

        private async void OnInstallUpdateClick(object sender, RoutedEventArgs e)
        {
            await InstallPendingUpdateAsync();
        }

        private async System.Threading.Tasks.Task LoadDeviceIdentityAsync()
        {
            // CollectHardwareIdentity fills _hwId on a pool thread, and the labels below read it
            // only after it finishes.
            await Task.Run(CollectHardwareIdentity);

            _lblTopShield.Text = "Устройство " + _hwId.HwidShort + " · Защита активна";
            _lblPlaqueHwid.Text = "HWID: " + _hwId.HwidShort;
            _lblSecHwidFull.Text = _hwId.HwidHash;
            if (_lblSecAttest != null)
            {
                // The attestation line shows the valid factor count out of a fixed 7, in gold when
                // IsVm is set.
                _lblSecAttest.Text = _hwId.VmReason + " (" + _hwId.HwFactorsValid + "/7 аппаратных факторов)";
                _lblSecAttest.Foreground = B(_hwId.IsVm ? ColGold : ColAccentHi);
            }
            _lblSecKeyMode.Text = _hwId.KeyStorageMode;
            _lblSecThumb.Text = _hwId.KeyThumbprint;
            // A placeholder is shown until a device id has been stored in the config.
            _lblSecDeviceId.Text = string.IsNullOrEmpty(_cfg.DeviceId) ? "(ожидает регистрации на сервере)" : _cfg.DeviceId;
            _lblSecExeHash.Text = string.IsNullOrEmpty(_hwId.SelfExeSha256) ? "—" : _hwId.SelfExeSha256;

            // Restores the last text and image models saved by the generation methods.
            SelectComboByTag(_cmbTextModel, _cfg.LastModelId);
            SelectComboByTag(_cmbImgModel, _cfg.LastImageModelId);

            // The wallet is fetched here only when _captureDir is null, empty or whitespace.
            if (string.IsNullOrWhiteSpace(_captureDir))
                await RefreshWalletAsync();
        }

        private async System.Threading.Tasks.Task RefreshWalletAsync()
        {
            if (_api == null) return;
            // The fetch runs off the UI thread, and the await resumes on the dispatcher, so
            // ApplyWalletSnapshot can update the controls.
            WalletSnapshot snapshot = await Task.Run(FetchWalletSnapshot);
            ApplyWalletSnapshot(snapshot);
        }
    }
}
