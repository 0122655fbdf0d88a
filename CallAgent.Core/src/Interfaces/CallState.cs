namespace CallAgent.Core.Interfaces;

/// <summary>
/// Represents the current state of an active call managed by the modem.
/// </summary>
public enum CallState
{
    /// <summary>
    /// Modem-level call state, separate from the CallStatus enum.
    /// </summary>
    Idle,
    Ringing,
    Dialing,
    Connected,
    Disconnected,
    Busy,
    NoAnswer,
}
