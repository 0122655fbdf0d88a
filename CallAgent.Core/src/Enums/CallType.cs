namespace CallAgent.Core.Enums;

/// <summary>Identifies how a telephony event was initiated.</summary>
public enum CallType
{
    /// <summary>
    /// Explicit values keep persisted numbers stable.
    /// </summary>
    Manual     = 0,
    Bulk       = 1,
    AutoAnswer = 2,
}
