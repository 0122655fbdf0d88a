/*
 * Two SQLite tables for one bulk SMS run: a campaign row with the template, pacing settings and
 * outcome counters, and one row per number that points back to it through CampaignId. Neither Id
 * generates itself and both start empty, so each row needs its own Id before insert, or rows clash
 * on the primary key.
 */
using CallAgent.Core.Enums;
using SQLite;

namespace CallAgent.Core.Models;

/// <summary>
/// Settings taken when a bulk SMS campaign starts, plus its result counters.
/// </summary>
public class BulkSmsCampaign
{
    [PrimaryKey]
    public string Id { get; set; } = string.Empty;
    public string MessageTemplate { get; set; } = string.Empty;
    public BulkSmsCampaignStatus Status { get; set; } = BulkSmsCampaignStatus.Draft;
    public int TotalCount { get; set; }
    public int DelaySeconds { get; set; }
    public int ConsecutiveFailureLimit { get; set; }
    public int SucceededCount { get; set; }
    public int FailedCount { get; set; }
    public int UnknownCount { get; set; }
    public int CancelledCount { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
}

/// <summary>
/// One number within a bulk SMS campaign, with the message made for it.
/// </summary>
public class BulkSmsRecipient
{
    [PrimaryKey]
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// Holds the owning campaign's Id, the value GetBulkSmsRecipientsAsync filters on to load a
    /// campaign's list.
    /// </summary>
    public string CampaignId { get; set; } = string.Empty;
    public int? ContactId { get; set; }
    public string? ContactName { get; set; }
    public string PhoneNumber { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public BulkSmsRecipientStatus Status { get; set; } = BulkSmsRecipientStatus.Pending;
    public int AttemptCount { get; set; }
    public string? LastError { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
}
