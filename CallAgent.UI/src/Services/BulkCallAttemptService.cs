using CallAgent.Core;
using CallAgent.Core.Enums;
using CallAgent.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace CallAgent.UI.Services;

/// <summary>
/// Places one bulk call through the modem job scheduler: dials with the ring timeout, plays the
/// campaign audio once the call connects, hangs up, and queues the follow-up SMS when the talk
/// time reaches the campaign's minimum.
/// </summary>
public sealed class BulkCallAttemptService : IBulkCallAttemptService
{
    private readonly ISim800LService _modem;
    private readonly IAudioService _audio;
    private readonly ICallLogService _callLog;
    private readonly IModemJobScheduler _scheduler;
    private readonly IOutboundSmsQueueService _smsQueue;
    private readonly ILogger<BulkCallAttemptService> _logger;

    public BulkCallAttemptService(
        ISim800LService modem,
        IAudioService audio,
        ICallLogService callLog,
        IModemJobScheduler scheduler,
        IOutboundSmsQueueService smsQueue,
        ILogger<BulkCallAttemptService> logger)
    {
        _modem = modem;
        _audio = audio;
        _callLog = callLog;
        _scheduler = scheduler;
        _smsQueue = smsQueue;
        _logger = logger;
    }

    public async Task<BulkCallAttemptResult> ExecuteAsync(string phoneNumber, string? contactName,
        BulkCallAttemptOptions options, CancellationToken cancellationToken)
    {
        // The call holds the scheduler by itself; the SMS below is queued afterwards as a separate
        // job, and its FollowUp priority puts it ahead of waiting calls.
        var result = await _scheduler.RunCallAsync(() => CallAsync(phoneNumber, options), cancellationToken).ConfigureAwait(false);

        if (result.WasConnected && options.SendFollowUpSms && !string.IsNullOrWhiteSpace(options.FollowUpSmsMessage)
            && result.DurationSeconds >= options.MinimumDurationForSms)
        {
            try
            {
                await _smsQueue.QueueAndWaitAsync(phoneNumber, options.FollowUpSmsMessage, "bulk-call",
                    OutboundSmsJobPriority.FollowUp, cancellationToken, options.CampaignId, options.RecipientId).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The call itself connected; a failed follow-up is recorded on its own SMS job.
                _logger.LogWarning(ex, "Follow-up SMS to {PhoneNumber} ({Contact}) was not sent",
                    PhoneHelper.MaskForLog(phoneNumber), contactName);
            }
        }
        return result;
    }

    private async Task<BulkCallAttemptResult> CallAsync(string phoneNumber, BulkCallAttemptOptions options)
    {
        // Continuations run asynchronously so the rest of CallAsync does not run inside the
        // driver's OnCallStateChanged invocation.
        var connected = new TaskCompletionSource<DateTime>(TaskCreationOptions.RunContinuationsAsynchronously);
        var ended = new TaskCompletionSource<(CallState State, DateTime At)>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnState(CallState state)
        {
            // TrySetResult keeps only the first connect and the first end; repeats are ignored.
            if (state == CallState.Connected) connected.TrySetResult(DateTime.UtcNow);
            else if (state is CallState.Busy or CallState.NoAnswer or CallState.Disconnected or CallState.Idle)
                ended.TrySetResult((state, DateTime.UtcNow));
        }

        // At least 1 s, since 0 would turn off the driver's ring timeout.
        var ringTimeout = TimeSpan.FromSeconds(Math.Max(1, options.RingTimeoutSeconds));
        var dialStarted = DateTime.UtcNow;
        // Subscribed before dialling so a fast Connected or Busy is not missed.
        _modem.OnCallStateChanged += OnState;
        try
        {
            _callLog.SetOutgoingNumber(phoneNumber);
            _callLog.SetCallType(CallType.Bulk);
            try
            {
                await _modem.DialAsync(phoneNumber, (int)ringTimeout.TotalMilliseconds).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Bulk call to {PhoneNumber} could not be dialled", PhoneHelper.MaskForLog(phoneNumber));
                return new BulkCallAttemptResult(BulkCallRecipientStatus.Failed, false, 0, null, ex.Message);
            }

            // The driver ends an unanswered dial after the ring timeout (NoAnswer); this wait, a
            // little longer, only stops the attempt if that end never arrives.
            var remaining = ringTimeout + TimeSpan.FromSeconds(5) - (DateTime.UtcNow - dialStarted);
            // With a 30 s ring timeout and 2 s already spent dialling, this waits 33 s.
            var timeout = Task.Delay(remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero);
            await Task.WhenAny(connected.Task, ended.Task, timeout).ConfigureAwait(false);

            // If both completed, the connect wins and the call counts as connected.
            if (!connected.Task.IsCompleted)
            {
                if (ended.Task.IsCompleted)
                {
                    return ended.Task.Result.State switch
                    {
                        CallState.Busy => new BulkCallAttemptResult(BulkCallRecipientStatus.Busy, false, 0, null, null),
                        CallState.NoAnswer => new BulkCallAttemptResult(BulkCallRecipientStatus.NoAnswer, false, 0, null, null),
                        _ => new BulkCallAttemptResult(BulkCallRecipientStatus.Failed, false, 0, null, "Call ended before it was answered.")
                    };
                }
                // Neither a connect nor an end arrived, so the call is hung up here.
                await HangupAsync().ConfigureAwait(false);
                return new BulkCallAttemptResult(BulkCallRecipientStatus.NoAnswer, false, 0, null, null);
            }

            var connectedAt = connected.Task.Result;
            var error = await PlayAsync(options, ended.Task).ConfigureAwait(false);
            // Talk time ends at the remote hang-up if one came, otherwise now, before the local
            // hang-up.
            var endedAt = ended.Task.IsCompleted ? ended.Task.Result.At : DateTime.UtcNow;
            if (!ended.Task.IsCompleted)
                await HangupAsync().ConfigureAwait(false);

            // Truncated and never negative, e.g. 12.9 s gives 12.
            var talkSeconds = (int)Math.Max(0, (endedAt - connectedAt).TotalSeconds);
            return new BulkCallAttemptResult(BulkCallRecipientStatus.Connected, true, talkSeconds, connectedAt, error);
        }
        finally
        {
            _modem.OnCallStateChanged -= OnState;
        }
    }

    /// <summary>
    /// Plays the campaign audio until it ends, the playback time is up or the other side hangs up.
    /// Returns an error text when the audio could not be played.
    /// </summary>
    private async Task<string?> PlayAsync(BulkCallAttemptOptions options, Task hungUp)
    {
        try
        {
            if (options.UseInternalModuleAudio)
            {
                if (string.IsNullOrWhiteSpace(options.ModuleAudioName)
                    || !await _modem.PlayInternalAmrAsync(options.ModuleAudioName).ConfigureAwait(false))
                    return "Module audio could not be played.";
                // Module audio reports no end, so it plays for a fixed time.
                await Task.WhenAny(Task.Delay(TimeSpan.FromSeconds(Math.Max(1, options.InternalPlaybackSeconds))), hungUp).ConfigureAwait(false);
                if (!hungUp.IsCompleted)
                    await _modem.StopInternalAmrAsync().ConfigureAwait(false);
                return null;
            }

            if (string.IsNullOrWhiteSpace(options.LocalAudioFilePath))
                return "No audio file was chosen.";
            var stopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            Action onStopped = () => stopped.TrySetResult();
            // Subscribed before PlayAsync so a file that stops at once is still seen.
            _audio.PlaybackStopped += onStopped;
            try
            {
                // PlayAsync completes once playback has started; PlaybackStopped marks its end.
                await _audio.PlayAsync(options.LocalAudioFilePath, options.OutputDevice, options.OutputVolume).ConfigureAwait(false);
                if (await Task.WhenAny(stopped.Task, hungUp).ConfigureAwait(false) == hungUp)
                    _audio.Stop();
            }
            finally
            {
                _audio.PlaybackStopped -= onStopped;
            }
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Bulk call audio failed");
            return ex.Message;
        }
    }

    private async Task HangupAsync()
    {
        try
        {
            await _modem.HangupAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Hang-up after a bulk call failed");
        }
    }
}
