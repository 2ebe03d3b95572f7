/*
 * Server-facing actions of the main window: image generation, checking for and installing studio
 * updates, crediting finished work to the server, wiring the account dialog, and capturing per-tab
 * screenshots. Each blocking API or updater call runs through Task.Run, and the await resumes on
 * the UI thread, where labels and buttons are updated. A successful spend or credit is followed by
 * a wallet refresh. CheckForUpdatesAsync stores its result in _pendingUpdate, which
 * InstallPendingUpdateAsync then consumes. Queued work tickets live in _activeWorkTickets, guarded
 * by _workTicketLock.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Web.Script.Serialization;
using System.Threading.Tasks;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using AuraGraphiteStudio.Core;

namespace AuraGraphiteStudio
{
    public sealed partial class MainWindow : Window
    {
        private async Task GenerateImageAsync()
        {
            string prompt = (_txtImgPrompt.Text ?? "").Trim();
            // A null box counts as empty text. A whitespace-only prompt or a missing API client
            // returns before any UI state changes.
            if (string.IsNullOrEmpty(prompt) || _api == null)
                return;

            string hl = (_txtImgHeadline.Text ?? "").Trim();
            ComboBoxItem selected = _cmbImgModel != null ? _cmbImgModel.SelectedItem as ComboBoxItem : null;
            // The selected item's Tag holds the model id. It falls back to "z-image-turbo" when
            // there is no combo, no selection or no tag. The choice is saved before the request,
            // so it persists even if generation fails.
            string imgModel = selected != null && selected.Tag != null ? selected.Tag.ToString() : "z-image-turbo";
            _cfg.LastImageModelId = imgModel;
            _cfg.Save();

            // Disabling the button prevents a second generation from starting while this one is in
            // flight.
            _btnGenImg.IsEnabled = false;
            _pbImgGen.Visibility = Visibility.Visible;
            _lblImgMeter.Foreground = B(ColAccentHi);
            _lblImgMeter.Text = "Создаю изображение (" + imgModel + ")…";

            ImageGenResult result;
            try
            {
                // The await resumes on the UI thread, so the labels below can be written directly.
                result = await Task.Run(() => _api.GenerateImage(prompt, _selectedStyle, _selectedAspect, hl, imgModel));
            }
            finally
            {
                // This finally restores the button and hides the bar even if GenerateImage throws.
                // The exception still propagates, and the meter keeps its in-progress text.
                _pbImgGen.Visibility = Visibility.Collapsed;
                _btnGenImg.IsEnabled = true;
            }

            if (result.Ok)
            {
                _lblImgMeter.Foreground = B(ColAccentHi);
                // Prefers the model the server reports over the requested one, and adds the ledger
                // hash only when it is non-empty. For example, a charge of 1.5 and a balance of
                // 8.25 render as "−1.50 тк · Остаток 8.25 тк".
                _lblImgMeter.Text = string.Format("Готово ({0}) · −{1:0.00} тк · Остаток {2:0.00} тк{3}",
                    string.IsNullOrEmpty(result.ImageModel) ? imgModel : result.ImageModel,
                    result.ChargedTokens,
                    result.BalanceAfter,
                    string.IsNullOrEmpty(result.LedgerHash) ? "" : " · #" + result.LedgerHash);
                // The preview and gallery change only if the returned file actually exists. The
                // wallet is refreshed either way.
                if (!string.IsNullOrEmpty(result.LocalImagePath) && File.Exists(result.LocalImagePath))
                {
                    LoadPreviewImage(result.LocalImagePath);
                    RefreshLocalGallery();
                }
                await RefreshWalletAsync();
            }
            else
            {
                _lblImgMeter.Foreground = B("#F87171");
                _lblImgMeter.Text = result.Error;
            }
        }

        private async Task CheckForUpdatesAsync(bool silent)
        {
            // The check runs off the UI thread. Its result is kept so a later install can use it.
            StudioUpdateInfo info = await Task.Run(() => SilentStudioUpdater.Check());
            _pendingUpdate = info;
            _lblUpdStatus.Text = info.StatusMessage;
            _btnUpdInstall.IsEnabled = info.Available;
            _btnUpdInstall.Opacity = info.Available ? 1d : 0.45;
            // Installs automatically only for a silent check with an update available and
            // SilentAutoUpdate enabled in config.
            if (silent && info.Available && _cfg.SilentAutoUpdate)
                await InstallPendingUpdateAsync();
        }

        private async Task InstallPendingUpdateAsync()
        {
            // Returns unless an earlier check found an available update.
            if (_pendingUpdate == null || !_pendingUpdate.Available)
                return;

            try
            {
                _lblUpdStatus.Text = "Загрузка и проверка SHA-256 обновления v" + _pendingUpdate.LatestVersion + "…";
                string installerPath = await Task.Run(() => SilentStudioUpdater.DownloadAndVerify(_pendingUpdate));
                // An empty path leaves the window open, with the download status still shown.
                if (!string.IsNullOrEmpty(installerPath))
                {
                    // The flag is raised before Close, the same order used at the end of the
                    // screenshot capture. The installer is launched with /S before the window
                    // closes.
                    _forceExit = true;
                    Process.Start(new ProcessStartInfo { FileName = installerPath, Arguments = "/S", UseShellExecute = true });
                    Close();
                }
            }
            catch (Exception ex)
            {
                // Download or launch failures end up as status text and are not rethrown.
                _lblUpdStatus.Text = ex.Message;
            }
        }

        private void ClaimWorkInBackground(string workTier, int units, string artifactSha, bool isIdleTurbo, string trainerReceipt)
        {
            // Fire-and-forget: the whole body runs on the thread pool, so UI changes go through
            // AppendEngineLogSafe and the Dispatcher.
            Task.Run(() =>
            {
                if (_api == null)
                    return;

                WorkTicket ticket = null;
                // Take-and-remove under the lock means each queued ticket is claimed at most once,
                // even when two claims for the same tier race.
                lock (_workTicketLock)
                {
                    if (_activeWorkTickets.ContainsKey(workTier))
                    {
                        ticket = _activeWorkTickets[workTier];
                        _activeWorkTickets.Remove(workTier);
                    }
                }

                // Without a usable queued ticket, only this tier requests one on the spot,
                // clamping units to at least 1 (0 becomes 1). Every other tier gives up silently.
                if (ticket == null || !ticket.Ok)
                {
                    if (workTier == "datanode_dpo_pair")
                        ticket = _api.IssueWorkTicket(workTier, Math.Max(1, units));
                }
                if (ticket == null || !ticket.Ok)
                    return;

                // The claim passes the original units, not the clamped value.
                WorkClaimResult claim = _api.ClaimWorkTicket(ticket, units, artifactSha, isIdleTurbo, trainerReceipt);
                if (claim != null && claim.Ok)
                {
                    AppendEngineLogSafe(string.Format("[POUW] Зачтено сервером: +{0:0.00} тк · Серия {1} дн. · Баланс: {2:0.00} тк · #{3}",
                        claim.CreditedTokens, claim.StreakDays, claim.BalanceAfter, claim.LedgerHash));
                    // The wallet refresh touches UI, so it is marshalled with BeginInvoke, which
                    // does not block this worker.
                    Dispatcher.BeginInvoke(new Action(async () => await RefreshWalletAsync()));
                    return;
                }
                // A null claim, or a failure with no error text, logs nothing.
                if (claim != null && !string.IsNullOrEmpty(claim.Error))
                    AppendEngineLogSafe("[POUW] Отклонено сервером: " + claim.Error);
            });
        }

        /// <summary>
        /// This only attaches handlers, so it must be called once per dialog instance; a second
        /// call would make every click fire twice.
        /// </summary>
        private void WireAccountDialog(Window dlg, UIElement dragArea, Button btnClose, TextBlock lblStatus,
            TextBox txtRef, Button btnRef, TextBlock lblCode, Button btnCode, IEnumerable<KeyValuePair<string, Button>> topupButtons)
        {
            dragArea.MouseLeftButtonDown += (s, e) =>
            {
                // DragMove throws when the left button is not actually pressed, and that exception
                // is swallowed.
                try { dlg.DragMove(); } catch { }
            };

            btnClose.Click += (s, e) => dlg.Close();

            btnRef.Click += async (s, e) =>
            {
                if (_api == null)
                    return;
                string code = (txtRef.Text ?? "").Trim();
                if (string.IsNullOrEmpty(code))
                    return;

                // Disabling the button for the duration of the request blocks double submission.
                btnRef.IsEnabled = false;
                ApiActionResult res = await Task.Run(() => _api.ApplyReferralCode(code));
                btnRef.IsEnabled = true;
                lblStatus.Foreground = B(res.Ok ? ColAccentHi : "#F87171");
                lblStatus.Text = res.Ok ? res.Message : res.Error;
                if (res.Ok)
                    await RefreshWalletAsync();
            };

            btnCode.Click += async (s, e) =>
            {
                if (_api == null)
                    return;

                btnCode.IsEnabled = false;
                ApiActionResult res = await Task.Run(() => _api.CreateAccountLinkCode());
                btnCode.IsEnabled = true;
                if (res.Ok)
                {
                    lblCode.Text = "Код: " + res.Value;
                    // A clipboard failure is ignored; the code is still shown in the label and the
                    // status.
                    try { Clipboard.SetText(res.Value); } catch { }
                    lblStatus.Foreground = B(ColAccentHi);
                    lblStatus.Text = "Одноразовый код " + res.Value + " скопирован (действует 10 минут). Введите его в AURA Contenta.";
                }
                else
                {
                    lblStatus.Foreground = B("#F87171");
                    lblStatus.Text = res.Error;
                }
            };

            foreach (KeyValuePair<string, Button> entry in topupButtons)
            {
                // Copying into per-iteration locals gives each handler its own product id and
                // button.
                string pid = entry.Key;
                Button pb = entry.Value;
                pb.Click += async (s, e) =>
                {
                    if (_api == null)
                        return;

                    pb.IsEnabled = false;
                    ApiActionResult res = await Task.Run(() => _api.CreateTopupCheckout(pid));
                    pb.IsEnabled = true;
                    if (res.Ok)
                    {
                        lblStatus.Foreground = B(ColAccentHi);
                        lblStatus.Text = res.Message + " Ссылка оплаты открыта в браузере.";
                        try
                        {
                            // The checkout URL in res.Value opens through the shell, and launch
                            // errors are swallowed.
                            Process.Start(new ProcessStartInfo { FileName = res.Value, UseShellExecute = true });
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        lblStatus.Foreground = B("#F87171");
                        lblStatus.Text = res.Error;
                    }
                };
            }
        }

        private async Task CaptureTabScreenshotsAsync(string dir)
        {
            Directory.CreateDirectory(dir);
            // The array index matches the tab index passed to SwitchTab, 0 through 3.
            string[] files = new string[]
            {
                "studio_tab0_text.png",
                "studio_tab1_image.png",
                "studio_tab2_compute.png",
                "studio_tab3_security.png"
            };

            for (int i = 0; i < files.Length; i++)
            {
                SwitchTab(i);
                UpdateLayout();
                // The delay lets the newly selected tab render before it is captured.
                await Task.Delay(250);
                // A fixed progress value keeps the screenshots consistent.
                UpdateGoalProgressBar(47.5);
                if (i == 2)
                {
                    // On tab 2, the fill is forced to 70% of the track's inner width. For example,
                    // an ActualWidth of 302 gives 300, then 210. Max keeps the width non-negative
                    // when the track is not yet laid out.
                    double trackWidth = Math.Max(0d, _progressTrack.ActualWidth - 2d);
                    _progressFill.Width = trackWidth * 0.7;
                    UpdateLayout();
                }
                SaveWindowPng(System.IO.Path.Combine(dir, files[i]));
            }

            // The window closes once all four images are saved.
            _forceExit = true;
            Close();
        }
    }
}
