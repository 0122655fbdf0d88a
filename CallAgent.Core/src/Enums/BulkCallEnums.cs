/*
 * Lists the states a bulk-call campaign moves through and the outcome recorded for each dialed
 * recipient.
 */
namespace CallAgent.Core.Enums;

public enum BulkCallCampaignStatus
{
    Draft = 0,
    Running = 1,
    Paused = 2,
    Completed = 3,
    CompletedWithErrors = 4,
    Cancelled = 5
}

public enum BulkCallRecipientStatus
{
    Pending = 0,
    Dialing = 1,
    Connected = 2,
    Busy = 3,
    NoAnswer = 4,
    Failed = 5,
    Unknown = 6,
    Cancelled = 7
}
