using System.Collections.Generic;

namespace AuraGraphiteStudio.Core
{
    /// <summary>Одна реплика диалога; хранится в chats_v2.json через JavaScriptSerializer.</summary>
    public sealed class ChatTurn
    {
        public string Role { get; set; }
        public string Content { get; set; }
    }

    public sealed class TextGenResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public string Text { get; set; }
        public string ModelId { get; set; }
        public int PromptTokens { get; set; }
        public int CompletionTokens { get; set; }
        public double ChargedTokens { get; set; }
        public double BalanceAfter { get; set; }
        public string LedgerHash { get; set; }
        public bool Aborted { get; set; }
    }

    public sealed class ImageGenResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public string LocalImagePath { get; set; }
        public string ImageUrl { get; set; }
        public string ImageModel { get; set; }
        public string Headline { get; set; }
        public string Subheadline { get; set; }
        public string Badge { get; set; }
        public double ChargedTokens { get; set; }
        public double BalanceAfter { get; set; }
        public string LedgerHash { get; set; }
    }

    public sealed class WalletSnapshot
    {
        public bool Online { get; set; }
        public string StatusNote { get; set; }
        public string DeviceId { get; set; }
        public double BalanceTokens { get; set; }
        public double TotalEarned { get; set; }
        public double TotalSpent { get; set; }
        public int TotalPromptTokens { get; set; }
        public int TotalCompletionTokens { get; set; }
        public int TotalImages { get; set; }
        public bool IsVm { get; set; }
        public string ReferralCode { get; set; }
        public bool ReferredByActive { get; set; }
        public int ReferralsCount { get; set; }
        public double ReferralEarnedTokens { get; set; }
        public int StreakDays { get; set; }
        public bool StreakBonusActive { get; set; }
        public string LinkedAccountId { get; set; }
        public List<LedgerEntryView> Ledger { get; private set; }

        public WalletSnapshot()
        {
            Ledger = new List<LedgerEntryView>();
        }
    }

    public sealed class LedgerEntryView
    {
        public string TimeStr { get; set; }
        public string Operation { get; set; }
        public string DeltaStr { get; set; }
        public string BalanceStr { get; set; }
        public string Details { get; set; }
        public string HashStr { get; set; }
        public bool IsEarn { get; set; }
    }

    public sealed class WorkTicket
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public string WorkToken { get; set; }
        public string WorkTier { get; set; }
        public int ExpectedUnits { get; set; }
        public string ChallengeSeed { get; set; }
    }

    public sealed class WorkClaimResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public double CreditedTokens { get; set; }
        public double BalanceAfter { get; set; }
        public int StreakDays { get; set; }
        public bool StreakBonusActive { get; set; }
        public string LedgerHash { get; set; }
    }

    public sealed class ApiActionResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public string Message { get; set; }
        public string Value { get; set; }
    }

    /// <summary>Ответ сервера о последней версии студии; кэшируется в update_cache.json до следующего запуска.</summary>
    public sealed class StudioUpdateInfo
    {
        public bool Available { get; set; }
        public string LatestVersion { get; set; }
        public string DownloadUrl { get; set; }
        public string Sha256 { get; set; }
        public string StatusMessage { get; set; }
    }
}
