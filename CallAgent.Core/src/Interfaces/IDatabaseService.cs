/*
 * Persistence contract for contacts, call logs, SMS messages, outbound SMS jobs, bulk SMS and bulk
 * call campaigns with their recipients, and string key/value settings. Every member is
 * asynchronous, and single-record lookups return nullable results, so callers must handle a
 * missing record.
 */
using CallAgent.Core.Models;
using System.Threading.Tasks;

namespace CallAgent.Core.Interfaces
{
    public interface IDatabaseService
    {
        Task<List<Contact>> GetContactsAsync();
        Task AddContactAsync(Contact contact);
        Task DeleteContactAsync(Contact contact);
        
        Task<List<CallLog>> GetCallLogsAsync();
        Task AddCallLogAsync(CallLog log);
        Task ClearCallLogsAsync();
        
        Task<List<SmsMessage>> GetSmsMessagesAsync();
        Task AddSmsMessageAsync(SmsMessage message);
        Task DeleteSmsMessageAsync(SmsMessage message);
        Task ClearSmsMessagesAsync();

        /// <summary>
        /// An outbound SMS job is stored once with Add and changed later through Update. It can be
        /// looked up by job id or by source string, or listed by campaign id.
        /// </summary>
        Task AddOutboundSmsJobAsync(OutboundSmsJob job);
        Task UpdateOutboundSmsJobAsync(OutboundSmsJob job);
        /// <summary>
        /// Recoverable and running jobs are two separately filtered lists, and the rules that pick
        /// each set belong to the implementation.
        /// </summary>
        Task<List<OutboundSmsJob>> GetRecoverableOutboundSmsJobsAsync();
        Task<List<OutboundSmsJob>> GetRunningOutboundSmsJobsAsync();
        Task<OutboundSmsJob?> GetOutboundSmsJobAsync(string jobId);
        Task<OutboundSmsJob?> GetOutboundSmsJobBySourceAsync(string source);
        Task<List<OutboundSmsJob>> GetOutboundSmsJobsForCampaignAsync(string campaignId);

        Task AddBulkSmsCampaignAsync(BulkSmsCampaign campaign);
        Task UpdateBulkSmsCampaignAsync(BulkSmsCampaign campaign);
        /// <summary>
        /// When the caller passes no value, limit defaults to 20, which caps how many campaigns
        /// come back.
        /// </summary>
        Task<List<BulkSmsCampaign>> GetBulkSmsCampaignsAsync(int limit = 20);
        Task<BulkSmsCampaign?> GetBulkSmsCampaignAsync(string campaignId);
        /// <summary>
        /// Recipients are inserted as a batch but updated one at a time, so progress on a single
        /// recipient is written without touching the rest.
        /// </summary>
        Task AddBulkSmsRecipientsAsync(IEnumerable<BulkSmsRecipient> recipients);
        Task UpdateBulkSmsRecipientAsync(BulkSmsRecipient recipient);
        Task<List<BulkSmsRecipient>> GetBulkSmsRecipientsAsync(string campaignId);
        /// <summary>
        /// Returns null when no campaign is incomplete.
        /// </summary>
        Task<BulkSmsCampaign?> GetLatestIncompleteBulkSmsCampaignAsync();

        Task AddBulkCallCampaignAsync(BulkCallCampaign campaign);
        Task UpdateBulkCallCampaignAsync(BulkCallCampaign campaign);
        Task<List<BulkCallCampaign>> GetBulkCallCampaignsAsync(int limit = 20);
        Task<BulkCallCampaign?> GetBulkCallCampaignAsync(string campaignId);
        Task AddBulkCallRecipientsAsync(IEnumerable<BulkCallRecipient> recipients);
        Task UpdateBulkCallRecipientAsync(BulkCallRecipient recipient);
        Task<List<BulkCallRecipient>> GetBulkCallRecipientsAsync(string campaignId);
        Task<BulkCallCampaign?> GetLatestIncompleteBulkCallCampaignAsync();

        /// <summary>
        /// Settings are stored as plain strings. The nullable result lets a caller tell an absent
        /// key apart from a stored value.
        /// </summary>
        Task<string?> GetSettingAsync(string key);
        Task SaveSettingAsync(string key, string value);
    }
}
