using CallAgent.Core.Enums;

namespace CallAgent.UI.Services;

/// <summary>Runs the modem's call and SMS jobs one at a time.</summary>
public interface IModemJobScheduler
{
    bool IsBusy { get; }
    int PendingCallCount { get; }
    int PendingSmsCount { get; }

    /// <summary>Queues a call job and completes with its result once it has run.</summary>
    Task<T> RunCallAsync<T>(Func<Task<T>> job, CancellationToken cancellationToken = default);

    /// <summary>Queues an SMS job; follow-up SMS run before every other waiting job.</summary>
    Task RunSmsAsync(Func<Task> job, OutboundSmsJobPriority priority, CancellationToken cancellationToken = default);
}
