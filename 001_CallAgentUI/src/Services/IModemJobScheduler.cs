namespace CallAgent.UI.Services;

/// <summary>Runs the modem's call and SMS jobs one at a time.</summary>
public interface IModemJobScheduler
{
    bool IsBusy { get; }
    int PendingCallCount { get; }
    int PendingSmsCount { get; }
}
