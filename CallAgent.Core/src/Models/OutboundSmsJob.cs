using CallAgent.Core.Enums;
using SQLite;

namespace CallAgent.Core.Models;

/// <summary>
/// One SMS waiting for, or sent through, the modem. CampaignId is null for jobs outside a bulk
/// campaign.
/// </summary>
public class OutboundSmsJob
{
    [PrimaryKey]
    public string Id { get; set; } = string.Empty;
    public string PhoneNumber { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public OutboundSmsJobPriority Priority { get; set; }
    public OutboundSmsJobStatus Status { get; set; } = OutboundSmsJobStatus.Pending;
    public string? CampaignId { get; set; }
    public string? CampaignRecipientId { get; set; }
    public int AttemptCount { get; set; }
    public string? LastError { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
}
