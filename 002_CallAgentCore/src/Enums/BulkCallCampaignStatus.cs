namespace CallAgent.Core.Enums;

/// <summary>
/// Campaign states.
/// </summary>
public enum BulkCallCampaignStatus
{
    Draft,
    Running,
    Paused,
    Completed,
    CompletedWithErrors,
    Cancelled
}
