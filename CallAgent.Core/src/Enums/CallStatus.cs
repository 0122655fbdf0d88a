namespace CallAgent.Core.Enums;

/// <summary>Represents the current state of a telephony session.</summary>
public enum CallStatus
{
    /// <summary>
    /// Explicit values keep persisted numbers stable.
    /// </summary>
    Idle    = 0,
    Dialing = 1,
    Active  = 2,
    Ended   = 3,
    Missed  = 4,
}
