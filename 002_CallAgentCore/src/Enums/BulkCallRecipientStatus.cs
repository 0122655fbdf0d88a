namespace CallAgent.Core.Enums;

/// <summary>
/// Per-recipient outcome of a bulk call.
/// </summary>
public enum BulkCallRecipientStatus
{
    Pending,
    Running,
    Succeeded,
    Busy,
    NoAnswer,
    Failed,
    Unknown,
    Cancelled
}
