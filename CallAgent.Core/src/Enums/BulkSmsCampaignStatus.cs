/*
 * Lists the lifecycle states that a bulk SMS campaign can be in.
 */
namespace CallAgent.Core.Enums;

public enum BulkSmsCampaignStatus
{
    Draft,
    Running,
    Paused,
    Completed,
    CompletedWithErrors,
    Cancelled
}
