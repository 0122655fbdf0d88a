using CallAgent.Core.Enums;
using Microsoft.Extensions.Logging;

namespace CallAgent.UI.Services;

/// <summary>
/// Runs call and SMS jobs on the modem one at a time. Follow-up SMS run before every other
/// waiting job; the rest run in the order they were queued.
/// </summary>
public sealed class ModemJobScheduler : IModemJobScheduler
{
    private readonly ILogger<ModemJobScheduler> _logger;
    private readonly object _sync = new();
    private readonly List<Entry> _pending = new();
    private bool _running;

    public ModemJobScheduler(ILogger<ModemJobScheduler> logger)
    {
        _logger = logger;
    }

    public bool IsBusy { get { lock (_sync) return _running; } }
    public int PendingCallCount { get { lock (_sync) return _pending.Count(e => e.IsCall); } }
    public int PendingSmsCount { get { lock (_sync) return _pending.Count(e => !e.IsCall); } }

    public Task<T> RunCallAsync<T>(Func<Task<T>> job, CancellationToken cancellationToken = default) =>
        Enqueue(job, isCall: true, followUp: false, cancellationToken);

    public Task RunSmsAsync(Func<Task> job, OutboundSmsJobPriority priority, CancellationToken cancellationToken = default) =>
        Enqueue(async () => { await job().ConfigureAwait(false); return true; },
            isCall: false, followUp: priority == OutboundSmsJobPriority.FollowUp, cancellationToken);

    private Task<T> Enqueue<T>(Func<Task<T>> job, bool isCall, bool followUp, CancellationToken cancellationToken)
    {
        // An already cancelled token throws instead of queueing.
        cancellationToken.ThrowIfCancellationRequested();
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var entry = new Entry(isCall, followUp, async () =>
        {
            // Job failures go to the caller's task, so the runner's own catch only sees failures
            // outside the job.
            try { completion.TrySetResult(await job().ConfigureAwait(false)); }
            catch (Exception ex) { completion.TrySetException(ex); }
        });
        lock (_sync) _pending.Add(entry);

        // A job cancelled while it waits leaves the queue; one already running finishes.
        var registration = cancellationToken.Register(() =>
        {
            bool removed;
            lock (_sync) removed = _pending.Remove(entry);
            // Only a job still waiting is cancelled; once taken, its result comes from the job
            // itself.
            if (removed) completion.TrySetCanceled(cancellationToken);
        });
        // The registration is released whatever the outcome.
        completion.Task.ContinueWith(_ => registration.Dispose(), TaskScheduler.Default);

        StartNext();
        return completion.Task;
    }

    private void StartNext()
    {
        Entry next;
        lock (_sync)
        {
            if (_running || _pending.Count == 0) return;
            // The first follow-up in queue order, otherwise the oldest job.
            next = _pending.FirstOrDefault(e => e.FollowUp) ?? _pending[0];
            _pending.Remove(next);
            _running = true;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await next.Run().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Modem job failed outside its own handler");
            }
            finally
            {
                // Cleared before StartNext, which otherwise returns at once and the queue would
                // stall.
                lock (_sync) _running = false;
                StartNext();
            }
        });
    }

    private sealed class Entry(bool isCall, bool followUp, Func<Task> run)
    {
        public bool IsCall => isCall;
        public bool FollowUp => followUp;
        public Func<Task> Run => run;
    }
}
