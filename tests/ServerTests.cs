/*
 * Drives StudioApiClient and the updater against a local stub server and asserts the amounts,
 * ledger rows and error texts that come back. The constructor starts the server and points
 * AURA_STUDIO_SERVER at it before building the identity and the client. Dispose stops the server
 * and clears the variable. Config and identity files live under the shared StudioMeta.DataRoot,
 * while each server is new per test. Wallet figures below start from the 10-token welcome bonus,
 * and the ledger is read newest first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using AuraGraphiteStudio;
using AuraGraphiteStudio.Core;
using StudioServerStub;
using Xunit;

// The studio's server-backed jobs, joined as Program's --self-test-crypto joins them: the device
// identity, a StudioApiClient on the server named by AURA_STUDIO_SERVER, and each call in turn.
// Every test gets a fresh server, so each starts from a new wallet with the welcome bonus.
public sealed class ServerTests : IDisposable
{
    private readonly StudioServer _srv;
    private readonly HardwareIdentity _id;
    private readonly StudioApiClient _api;

    public ServerTests()
    {
        _srv = new StudioServer();
        _srv.Start();
        // Every later client and updater call in the test reaches this stub through the variable;
        // the update test swaps it to reach a second server.
        Environment.SetEnvironmentVariable("AURA_STUDIO_SERVER", _srv.BaseUrl);
        _id = HardwareSecurity.GetIdentity(StudioMeta.DataRoot, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ai_core", "graphite_worker.py"));
        _api = new StudioApiClient(StudioConfig.Load(), _id);
    }

    public void Dispose()
    {
        _srv.Stop();
        Environment.SetEnvironmentVariable("AURA_STUDIO_SERVER", null);
    }

    private WalletSnapshot Register()
    {
        // Passing StatusNote as the assertion message shows the server's reason when registration
        // fails.
        WalletSnapshot w = _api.RegisterAndSyncWallet("Test RTX GPU", 8.0);
        Assert.True(w.Online, w.StatusNote);
        return w;
    }

    [Fact]
    public void RegisterAndWalletSync()
    {
        WalletSnapshot w = Register();
        Assert.Equal("Windows CNG (Non-Exportable ECDSA P-256)", _id.KeyStorageMode);
        Assert.StartsWith("dev_", w.DeviceId);
        // Registration also writes the new device id into the saved config.
        Assert.Equal(w.DeviceId, StudioConfig.Load().DeviceId);
        Assert.Equal(10.0, w.BalanceTokens);
        LedgerEntryView row = Assert.Single(w.Ledger);
        Assert.Equal("Стартовый бонус", row.Operation);
        Assert.Equal(64, row.HashStr.Length);

        // Same HWID, same device: no second bonus.
        WalletSnapshot again = _api.RegisterAndSyncWallet("Test RTX GPU", 8.0);
        Assert.Equal(w.DeviceId, again.DeviceId);
        Assert.Single(again.Ledger);
    }

    [Fact]
    public void TextGenerationChargesTheWallet()
    {
        Register();
        TextGenResult r = _api.GenerateText("Тестовый пост для ВК", "vk", "aura-ru-pro", "Уверенный", true, null);
        Assert.True(r.Ok, r.Error);
        Assert.Contains("Тестовый пост для ВК", r.Text);
        Assert.True(r.PromptTokens > 0 && r.CompletionTokens > 0 && r.ChargedTokens >= 3.0);
        // The balance after is 10 minus the charge, rounded to two places; a charge of 3.456 would
        // leave 6.54.
        Assert.Equal(Math.Round(10.0 - r.ChargedTokens, 2), r.BalanceAfter);

        WalletSnapshot w = _api.FetchWallet();
        Assert.Equal(r.BalanceAfter, w.BalanceTokens);
        // The text row for model aura-ru-pro is labelled 'Текст (4B Pro)', and its hash must
        // differ from the bonus row below it.
        Assert.Equal("Текст (4B Pro)", w.Ledger[0].Operation);
        Assert.Equal(r.LedgerHash, w.Ledger[0].HashStr);
        Assert.NotEqual(w.Ledger[0].HashStr, w.Ledger[1].HashStr);
    }

    [Fact]
    public void SseStreamDeliversDeltasAndStopAborts()
    {
        Register();
        var history = new List<ChatTurn>
        {
            new ChatTurn { Role = "user", Content = "Привет" },
            new ChatTurn { Role = "assistant", Content = "Привет! Чем помочь?" }
        };
        var deltas = new List<string>();
        TextGenResult r = _api.GenerateTextStream("Продолжи диалог в потоке", "free", "aura-ru-fast", "Дружелюбный", false, history, deltas.Add, CancellationToken.None);
        Assert.True(r.Ok, r.Error);
        Assert.False(r.Aborted);
        Assert.True(deltas.Count > 3);
        // Concatenating the deltas must rebuild the final text exactly. The balance returned with
        // the stream must also match a fresh wallet fetch.
        Assert.Equal(string.Concat(deltas), r.Text);
        Assert.Contains("Чем помочь?", r.Text);
        Assert.True(r.ChargedTokens > 0);
        Assert.Equal(_api.FetchWallet().BalanceTokens, r.BalanceAfter);

        // Stop: the token fires after the first delta; the text so far comes back as aborted.
        var cts = new CancellationTokenSource();
        var got = new List<string>();
        // The callback cancels on the first delta, so the aborted result carries exactly that one
        // delta as its text.
        TextGenResult stopped = _api.GenerateTextStream("Длинный ответ", "vk", "aura-ru-fast", "Уверенный", false, null, d => { got.Add(d); cts.Cancel(); }, cts.Token);
        Assert.True(stopped.Aborted);
        Assert.Equal(got[0], stopped.Text);
    }

    [Fact]
    public void ImageGenerationSavesPng()
    {
        Register();
        ImageGenResult r = _api.GenerateImage("Кофе раф на тёмном мраморе", "фотореализм", "16:9", "СЕЗОННЫЙ РАФ", "flux-schnell");
        Assert.True(r.Ok, r.Error);
        try
        {
            // The image file is saved into OutputImagesDir, and the 16:9 request yields 640 by
            // 360. The finally block deletes it even when an assertion fails.
            Assert.Equal(StudioMeta.OutputImagesDir, Path.GetDirectoryName(r.LocalImagePath));
            using (var bmp = new Bitmap(r.LocalImagePath)) Assert.Equal(new Size(640, 360), bmp.Size);
            Assert.Equal("СЕЗОННЫЙ РАФ", r.Headline);
            Assert.Equal("flux-schnell", r.ImageModel);
            WalletSnapshot w = _api.FetchWallet();
            Assert.Equal(1, w.TotalImages);
            // This compares exactly against 10 minus the charge, without the rounding used in the
            // text test.
            Assert.Equal(10.0 - r.ChargedTokens, w.BalanceTokens);
            Assert.Equal("Изображение HD (16:9)", w.Ledger[0].Operation);
        }
        finally { File.Delete(r.LocalImagePath); }
    }

    [Fact]
    public void PouwTicketIssueAndClaimCredits()
    {
        Register();
        WorkTicket t = _api.IssueWorkTicket("datanode_dpo_pair", 30);
        Assert.True(t.Ok, t.Error);
        Assert.Equal(30, t.ExpectedUnits);
        // The ticket echoes the 30 requested units and carries a 32-character challenge seed.
        Assert.Equal(32, t.ChallengeSeed.Length);
        WorkClaimResult c = _api.ClaimWorkTicket(t, 30, HardwareSecurity.Sha256Hex(new byte[] { 1, 2, 3 }), false);
        Assert.True(c.Ok, c.Error);
        // Claiming all 30 units credits 12 tokens, which takes the 10-token start to 22 and opens
        // a one-day streak. The new ledger row carries the claim's hash.
        Assert.Equal(12.0, c.CreditedTokens);
        Assert.Equal(22.0, c.BalanceAfter);
        Assert.Equal(1, c.StreakDays);
        WalletSnapshot w = _api.FetchWallet();
        Assert.Equal("Вклад ПК (DataNode)", w.Ledger[0].Operation);
        Assert.Equal(c.LedgerHash, w.Ledger[0].HashStr);
        Assert.Equal(1, w.StreakDays);
    }

    [Fact]
    public void ReferralOfAnotherDeviceSharesItsPouw()
    {
        WalletSnapshot mine = Register();
        var other = new RawStudioDevice(_srv.BaseUrl);
        // The second device's own referral code, read from its wallet over signed raw HTTP.
        string otherCode = Convert.ToString(other.Send("GET", "/studio/v1/wallet", null)["referral_code"]);

        // Applying one's own code is refused, the other device's code is accepted once, and a
        // repeat is refused.
        Assert.False(_api.ApplyReferralCode(mine.ReferralCode).Ok);
        ApiActionResult ok = _api.ApplyReferralCode(otherCode);
        Assert.True(ok.Ok, ok.Error);
        Assert.False(_api.ApplyReferralCode(otherCode).Ok);
        Assert.True(_api.FetchWallet().ReferredByActive);

        WorkTicket t = _api.IssueWorkTicket("datanode_dpo_pair", 10);
        Assert.True(_api.ClaimWorkTicket(t, 10, HardwareSecurity.Sha256Hex(new byte[] { 9 }), true).Ok);
        Dictionary<string, object> ow = other.Send("GET", "/studio/v1/wallet", null);
        Assert.Equal(1, Convert.ToInt32(ow["referrals_count"]));
        // After this device's 10-unit claim, the other device shows one referral and 0.4 tokens
        // earned. That sits on top of its own 10-token bonus, giving 10.4.
        Assert.Equal(0.4m, Convert.ToDecimal(ow["referral_earned_tokens"]));
        Assert.Equal(10.4m, Convert.ToDecimal(ow["balance_tokens"]));
    }

    [Fact]
    public void LinkCodeAndCheckoutLeaveBalance()
    {
        Register();
        ApiActionResult link = _api.CreateAccountLinkCode();
        Assert.True(link.Ok, link.Error);
        // The account link code is 6 characters long.
        Assert.Equal(6, link.Value.Length);

        ApiActionResult pay = _api.CreateTopupCheckout("pack_100");
        Assert.True(pay.Ok, pay.Error);
        Assert.StartsWith(_srv.BaseUrl + "/pay/ord_", pay.Value);
        Assert.Contains("ord_", pay.Message);
        // The checkout URL serves a page that calls the order unpaid. Creating it moves no tokens,
        // so the balance stays 10 with only the bonus row, and the pack_free id is refused.
        Assert.Contains("неоплаченным", new System.Net.WebClient { Encoding = System.Text.Encoding.UTF8 }.DownloadString(pay.Value));
        WalletSnapshot w = _api.FetchWallet();
        Assert.Equal(10.0, w.BalanceTokens);
        Assert.Single(w.Ledger);
        Assert.False(_api.CreateTopupCheckout("pack_free").Ok);
    }

    [Fact]
    public void UpdateCheckCachesAndDownloadVerifies()
    {
        StudioUpdateInfo info = SilentStudioUpdater.Check();
        Assert.True(info.Available, info.StatusMessage);
        // The default stub offers 2.1.0 with a known SHA-256, and Check caches that offer in the
        // config for the next start.
        Assert.Equal("2.1.0", info.LatestVersion);
        Assert.Equal(_srv.UpdateSha256, info.Sha256);
        Assert.Equal("2.1.0", UpdaterService.LoadCachedUpdate(StudioConfig.Load()).LatestVersion);

        string path = SilentStudioUpdater.DownloadAndVerify(info);
        Assert.Equal(Path.Combine(StudioMeta.DataRoot, "updates"), Path.GetDirectoryName(path));
        Assert.Equal(_srv.UpdateSha256, HardwareSecurity.ComputeFileSha256Safe(path));
        File.Delete(path);

        // Once the server's version is the running one, nothing is offered, now or at the next start.
        var same = new StudioServer(0, new byte[] { 1 }, StudioMeta.Version);
        same.Start();
        try
        {
            Environment.SetEnvironmentVariable("AURA_STUDIO_SERVER", same.BaseUrl);
            Assert.False(SilentStudioUpdater.Check().Available);
            Assert.Null(UpdaterService.LoadCachedUpdate(StudioConfig.Load()));
        }
        finally { same.Stop(); }
    }

    // ---- the error paths the jobs rest on ----

    [Fact]
    public void InsufficientTokensRefusedWith402()
    {
        Register();
        // aura-graft-flux costs more than the 10-token start, so it is refused and writes no
        // ledger row. The aura-ru-14b text then succeeds, and the aura-think stream is refused
        // from what remains. That leaves the bonus plus one text row.
        ImageGenResult img = _api.GenerateImage("Кофе", "фотореализм", "1:1", "", "aura-graft-flux");
        Assert.False(img.Ok);
        Assert.StartsWith("Недостаточно токенов", img.Error);
        Assert.True(_api.GenerateText("Пост", "vk", "aura-ru-14b", "Уверенный", false).Ok);
        TextGenResult s = _api.GenerateTextStream("Ещё пост", "vk", "aura-think", "Уверенный", false, null, d => { }, CancellationToken.None);
        Assert.False(s.Ok);
        Assert.StartsWith("Недостаточно токенов", s.Error);
        Assert.Equal(2, _api.FetchWallet().Ledger.Count);
    }

    [Fact]
    public void ClaimWithWrongProofOrReusedTicketRefused()
    {
        Register();
        string art = HardwareSecurity.Sha256Hex(new byte[] { 7 });
        WorkTicket t = _api.IssueWorkTicket("datanode_dpo_pair", 5);
        // The forged ticket keeps the real work token but flips the seed's first character between
        // '0' and '1', so the server's proof check reports a mismatch.
        WorkTicket forged = new WorkTicket { Ok = true, WorkToken = t.WorkToken, ExpectedUnits = 5, ChallengeSeed = (t.ChallengeSeed[0] == '0' ? "1" : "0") + t.ChallengeSeed.Substring(1) };
        WorkClaimResult wrong = _api.ClaimWorkTicket(forged, 5, art, false);
        Assert.False(wrong.Ok);
        Assert.Contains("не сходится", wrong.Error);

        Assert.True(_api.ClaimWorkTicket(t, 5, art, false).Ok);
        WorkClaimResult reused = _api.ClaimWorkTicket(t, 5, art, false);
        Assert.False(reused.Ok);
        Assert.Contains("уже зачтён", reused.Error);
        // A balance of 12 shows that only the single accepted claim credited tokens, 2 on top of
        // the 10-token start.
        Assert.Equal(12.0, _api.FetchWallet().BalanceTokens);
    }

    [Fact]
    public void UpdateWithWrongSha256LeavesNoFile()
    {
        StudioUpdateInfo info = SilentStudioUpdater.Check();
        // Replacing the expected hash with 64 'a's makes DownloadAndVerify return null and leave
        // no file in the updates folder.
        info.Sha256 = new string('a', 64);
        Assert.Null(SilentStudioUpdater.DownloadAndVerify(info));
        Assert.Empty(Directory.GetFiles(Path.Combine(StudioMeta.DataRoot, "updates")));
    }

    [Fact]
    public void ServerUnreachableGivesOfflineWallet()
    {
        Register();
        // With the server stopped, registration, wallet fetch and update check each return an
        // offline result with a status text instead of throwing.
        _srv.Stop();
        WalletSnapshot w = _api.RegisterAndSyncWallet("Test RTX GPU", 8.0);
        Assert.False(w.Online);
        Assert.StartsWith("Нет связи с сервером", w.StatusNote);
        Assert.False(_api.FetchWallet().Online);
        StudioUpdateInfo upd = SilentStudioUpdater.Check();
        Assert.False(upd.Available);
        Assert.StartsWith("Сервер обновлений недоступен", upd.StatusMessage);
    }
}
