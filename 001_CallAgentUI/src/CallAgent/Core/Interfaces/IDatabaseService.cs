using CallAgent.Core.Models;

namespace CallAgent.Core.Interfaces;

/// <summary>
/// Persistence for settings, logs and bulk campaigns. Campaign resume depends on recipient updates
/// being written before the next dial.
/// </summary>
public interface IDatabaseService
{
    Task InitializeAsync();
    Task SaveSettingAsync(string key, string value);
    Task<string?> GetSettingAsync(string key);
    Task<Dictionary<string, string>> GetAllSettingsAsync();
    Task AddContactAsync(Contact contact);
    Task<List<Contact>> GetContactsAsync();
    Task AddCallLogAsync(CallLog callLog);
    Task<List<CallLog>> GetCallLogsAsync();
    Task AddSmsLogAsync(SmsLog smsLog);
    Task<List<SmsLog>> GetSmsLogsAsync();
    Task AddBulkCallCampaignAsync(BulkCallCampaign campaign);
    Task UpdateBulkCallCampaignAsync(BulkCallCampaign campaign);
    /// <summary>
    /// Returns at most limit campaigns.
    /// </summary>
    Task<List<BulkCallCampaign>> GetBulkCallCampaignsAsync(int limit = 25);
    /// <summary>
    /// Resume, discard and startup recovery all act on the campaign this returns.
    /// </summary>
    Task<BulkCallCampaign?> GetLatestIncompleteBulkCallCampaignAsync();
    Task AddBulkCallRecipientsAsync(IEnumerable<BulkCallRecipient> recipients);
    Task UpdateBulkCallRecipientAsync(BulkCallRecipient recipient);
    Task<List<BulkCallRecipient>> GetBulkCallRecipientsAsync(string campaignId);
}
