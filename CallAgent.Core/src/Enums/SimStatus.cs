namespace CallAgent.Core.Enums;

/// <summary>Represents the SIM slot readiness state.</summary>
public enum SimStatus
{
    /// <summary>
    /// Explicit values keep persisted numbers stable.
    /// </summary>
    Unknown          = 0,
    Ready            = 1,
    NotInserted      = 2,
    Searching        = 3,
    Error            = 4,
}
