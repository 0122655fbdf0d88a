using System.Windows.Threading;
using CallAgent.Core;
using CallAgent.Core.Enums;
using CallAgent.Core.Interfaces;
using CallAgent.UI.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Application = System.Windows.Application;

namespace CallAgent.UI.ViewModels;

/// <summary>
/// The dialer and the current call: places manual calls, follows the call state and talk time,
/// routes call audio between the call input and output devices while a call is connected, sends
/// the after-call SMS, and answers incoming calls with the bulk call screen's voice when asked.
/// </summary>
public partial class CallViewModel : ObservableObject
{
    private readonly ISim800LService _simService;
    private readonly ICallLogService _callLogService;
    private readonly IAudioService _audioService;
    private readonly AudioDevicePreferenceService _devicePreferences;
    private readonly IDatabaseService _database;
    private readonly ISettingsService _settingsService;
    private readonly IOutboundSmsQueueService _outboundSmsQueue;
    private readonly NotificationService _notificationService;
    private readonly ILogger<CallViewModel> _logger;
    private readonly DispatcherTimer _talkTimer;
    private DateTime _connectedAt;

    /// <summary>The number of the call that connected; cleared when that call ends.</summary>
    private string? _connectedNumber;
    private CallType _connectedCallType;

    /// <summary>While set, the connected call plays a voice instead of routing the operator's audio.</summary>
    private volatile bool _isAutoAnswering;
    private TaskCompletionSource? _callEnded;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartManualCallCommand))]
    [NotifyCanExecuteChangedFor(nameof(BackspaceCommand))]
    private string _dialNumber = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartManualCallCommand))]
    private bool _isCallActive;

    [ObservableProperty] private bool _isCallConnected;
    [ObservableProperty] private string _callStatus = "آماده تماس";
    [ObservableProperty] private string _callDuration = "00:00";

    public CallViewModel(
        ISim800LService simService,
        ICallLogService callLogService,
        IAudioService audioService,
        AudioDevicePreferenceService devicePreferences,
        IDatabaseService database,
        ISettingsService settingsService,
        IOutboundSmsQueueService outboundSmsQueue,
        NotificationService notificationService,
        ILogger<CallViewModel> logger)
    {
        _simService = simService;
        _callLogService = callLogService;
        _audioService = audioService;
        _devicePreferences = devicePreferences;
        _database = database;
        _settingsService = settingsService;
        _outboundSmsQueue = outboundSmsQueue;
        _notificationService = notificationService;
        _logger = logger;

        // The timer ticks on the UI dispatcher, so CallDuration and the bound view change on the
        // UI thread. Application.Current must exist when this view model is built.
        _talkTimer = new DispatcherTimer(DispatcherPriority.Normal, Application.Current.Dispatcher) { Interval = TimeSpan.FromSeconds(1) };
        // Shows the time since the first Connected report, e.g. 75 seconds shows as 01:15.
        _talkTimer.Tick += (_, _) => CallDuration = FormatDuration(DateTime.Now - _connectedAt);
        // State changes may be raised off the UI thread; HandleCallStateChanged moves them onto
        // it.
        _simService.OnCallStateChanged += HandleCallStateChanged;
    }

    [RelayCommand]
    private void AppendNumber(string? digit)
    {
        if (!string.IsNullOrEmpty(digit)) DialNumber += digit;
    }

    private bool CanBackspace() => !string.IsNullOrEmpty(DialNumber);

    [RelayCommand(CanExecute = nameof(CanBackspace))]
    private void Backspace() => DialNumber = DialNumber[..^1];

    private bool CanStartManualCall() => !IsCallActive && !string.IsNullOrWhiteSpace(DialNumber);

    [RelayCommand(CanExecute = nameof(CanStartManualCall))]
    private async Task StartManualCall()
    {
        var number = DialNumber.Trim();
        if (!_simService.IsConnected)
        {
            _notificationService.AddNotification("دستگاه متصل نیست", "ابتدا SIM800L را متصل کنید.", NotificationType.Warning);
            return;
        }

        try
        {
            // The call log gets the number and type before dialing, because the Connected state
            // reads them back to choose the audio path and the after-call SMS.
            _callLogService.SetOutgoingNumber(number);
            _callLogService.SetCallType(CallType.Manual);
            // Set before the await so CanStartManualCall turns false and a second press cannot
            // dial again meanwhile.
            IsCallActive = true;
            CallStatus = "در حال شماره‌گیری...";
            await _simService.DialAsync(number);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Manual call to {PhoneNumber} failed", PhoneHelper.MaskForLog(number));
            IsCallActive = false;
            CallStatus = "آماده تماس";
            _notificationService.AddNotification("خطا", "برقراری تماس ناموفق بود.", NotificationType.Error);
        }
    }

    [RelayCommand]
    private async Task Hangup()
    {
        try
        {
            await _simService.HangupAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error hanging up call");
        }
    }

    private void HandleCallStateChanged(CallState state)
    {
        // Invoke blocks the raising thread until the UI has applied the state, so states are
        // applied one at a time in the order they were raised.
        Application.Current.Dispatcher.Invoke(() =>
        {
            switch (state)
            {
                case CallState.Dialing:
                    IsCallActive = true;
                    CallStatus = "در حال شماره‌گیری...";
                    break;
                case CallState.Ringing:
                    IsCallActive = true;
                    CallStatus = "در حال زنگ خوردن...";
                    break;
                case CallState.Connected:
                    IsCallActive = true;
                    CallStatus = "در حال مکالمه";
                    // Connected can be reported more than once for one call; only the first report
                    // starts the timer and records the number and type.
                    if (IsCallConnected) break;
                    IsCallConnected = true;
                    _connectedAt = DateTime.Now;
                    CallDuration = "00:00";
                    _talkTimer.Start();
                    _connectedNumber = _callLogService.GetCurrentPhoneNumber();
                    _connectedCallType = _callLogService.GetCurrentCallType();
                    // A bulk call plays its own voice and an auto-answered call plays the chosen
                    // one; only the other calls carry the operator's audio.
                    if (!_isAutoAnswering && _connectedCallType != CallType.Bulk)
                        _ = StartCallAudioAsync();
                    break;
                case CallState.Idle:
                case CallState.Disconnected:
                case CallState.Busy:
                case CallState.NoAnswer:
                    // Lets an auto-answer that is waiting on playback stop at once. TrySetResult
                    // tolerates repeated end states.
                    _callEnded?.TrySetResult();
                    // Read before the flags are cleared. Only a call that connected stops call
                    // audio and gets the after-call SMS, so busy and unanswered dials send none.
                    var wasConnected = IsCallConnected;
                    IsCallActive = false;
                    IsCallConnected = false;
                    CallStatus = "آماده تماس";
                    _talkTimer.Stop();
                    if (wasConnected)
                    {
                        if (_audioService.IsCallAudioActive) _audioService.StopCallAudio();
                        var number = _connectedNumber;
                        // Cleared here so a later call never sends its SMS to this number.
                        _connectedNumber = null;
                        // Not awaited; SendSmsAfterCallAsync logs and reports its own send
                        // failures.
                        if (_connectedCallType != CallType.Bulk) _ = SendSmsAfterCallAsync(number);
                    }
                    break;
            }
        });
    }

    private async Task StartCallAudioAsync()
    {
        try
        {
            var preferences = await _devicePreferences.GetAsync();
            // Without both devices no audio is routed. The call stays up and the operator is only
            // warned.
            if (string.IsNullOrWhiteSpace(preferences.CallInput) || string.IsNullOrWhiteSpace(preferences.CallOutput))
            {
                _notificationService.AddNotification("صدای تماس", "ورودی و خروجی صدای تماس در تنظیمات صدا انتخاب نشده است.", NotificationType.Warning);
                return;
            }
            var settings = AudioSettingsService.Load();
            // A missing or unparsable setting counts as false.
            var noiseReduction = bool.TryParse(await _database.GetSettingAsync("Audio_ApplyNoiseReduction"), out var nr) && nr;
            // Checked again after the awaits, since the call may have ended meanwhile.
            if (!IsCallConnected) return;
            // Muting passes an input volume of 0 rather than leaving the input device out.
            _audioService.StartCallAudio(preferences.CallInput, preferences.CallOutput,
                settings.IsMuted ? 0f : settings.InputVolume, settings.OutputVolume, noiseReduction);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not start call audio");
        }
    }

    private async Task SendSmsAfterCallAsync(string? phoneNumber)
    {
        var message = _settingsService.SmsAfterCallMessage;
        // No SMS is sent when the feature is off, the text is blank, or the number is null or not
        // dialable.
        if (!_settingsService.SendSmsAfterCall || string.IsNullOrWhiteSpace(message) ||
            !PhoneHelper.IsDialablePhoneNumber(phoneNumber))
            return;

        try
        {
            // Waits until the queue has sent the message; nothing cancels the wait.
            await _outboundSmsQueue.QueueAndWaitAsync(phoneNumber!, message, "after-call",
                OutboundSmsJobPriority.FollowUp, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "After-call SMS to {PhoneNumber} failed", PhoneHelper.MaskForLog(phoneNumber));
            _notificationService.AddNotification("پیامک پس از تماس", "ارسال پیامک پس از تماس ناموفق بود.", NotificationType.Warning);
        }
    }

    /// <summary>
    /// Answers an incoming call and plays the voice chosen on the bulk call screen: the module
    /// file for its stored playback time, or the local file on the call output device until it
    /// ends; then hangs up. Returns false, without answering, when no voice or output can be used.
    /// </summary>
    public async Task<bool> TryAutoAnswerIncomingAsync(string phoneNumber)
    {
        string? moduleFile = null;
        string? localFile = null;
        string? outputDevice = null;
        // Used when the stored seconds are missing or not a number. Stored values are clamped,
        // e.g. 0 becomes 1 and 900 becomes 600.
        int moduleSeconds = 15;
        try
        {
            var useInternal = bool.TryParse(await _database.GetSettingAsync("BulkCall2_UseInternalAudio"), out var ui) && ui;
            var model = _simService.ModelName ?? string.Empty;
            // The same rule as the bulk call screen: a SIM800L cannot play files itself.
            var canUseInternal = string.IsNullOrWhiteSpace(model) || !model.Contains("SIM800L", StringComparison.OrdinalIgnoreCase);
            // When internal audio is off or the model cannot use it, the local file is played
            // instead.
            if (useInternal && canUseInternal)
            {
                moduleFile = await _database.GetSettingAsync("BulkCall2_ModuleAudio");
                if (int.TryParse(await _database.GetSettingAsync("BulkCall2_InternalPlaybackSeconds"), out var s))
                    moduleSeconds = Math.Clamp(s, 1, 600);
                if (string.IsNullOrWhiteSpace(moduleFile)) return false;
            }
            else
            {
                localFile = await _database.GetSettingAsync("BulkCall2_LocalAudioPath");
                outputDevice = (await _devicePreferences.GetAsync()).CallOutput;
                // The chosen output must be a current playback device, matched by name; otherwise
                // nothing could be heard.
                if (string.IsNullOrWhiteSpace(localFile) || !File.Exists(localFile) ||
                    string.IsNullOrWhiteSpace(outputDevice) ||
                    !_audioService.GetAvailablePlaybackDevices().Contains(outputDevice))
                    return false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not read the auto-answer voice");
            return false;
        }

        // Continuations run asynchronously because the state handler completes this inside
        // Dispatcher.Invoke. The playback code must not resume inline within that state change.
        var callEnded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _callEnded = callEnded;
        // Both are set before answering, so the Connected report that follows sees them. No
        // operator audio is routed, and the end of the call completes callEnded.
        _isAutoAnswering = true;
        try
        {
            // Recorded before answering so the Connected state reads AutoAnswer. That type is not
            // Bulk, so the after-call SMS still goes out.
            _callLogService.SetCallType(CallType.AutoAnswer);
            await _simService.AnswerAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Auto-answer failed for {PhoneNumber}", PhoneHelper.MaskForLog(phoneNumber));
            // Set back so the type does not stay AutoAnswer for a call that was never answered.
            _callLogService.SetCallType(CallType.Manual);
            _isAutoAnswering = false;
            _callEnded = null;
            return false;
        }

        _logger.LogInformation("Auto-answered call from {PhoneNumber}", PhoneHelper.MaskForLog(phoneNumber));
        try
        {
            if (moduleFile != null)
            {
                if (await _simService.PlayInternalAmrAsync(moduleFile))
                {
                    // Plays for the stored time, e.g. 15 seconds, or for less if the caller hangs
                    // up first.
                    await Task.WhenAny(Task.Delay(TimeSpan.FromSeconds(moduleSeconds)), callEnded.Task);
                    // Stopped either way, even when the call has already ended.
                    await _simService.StopInternalAmrAsync();
                }
                else
                {
                    _logger.LogWarning("Module file {FileName} could not be played", moduleFile);
                }
            }
            else
            {
                var playbackEnded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                // Subscribed before PlayAsync so that a stop coming right after the start is not
                // missed.
                Action onStopped = () => playbackEnded.TrySetResult();
                _audioService.PlaybackStopped += onStopped;
                try
                {
                    // PlayAsync completes once playback has started; PlaybackStopped marks its end.
                    var playback = _audioService.PlayAsync(localFile!, outputDevice!, AudioSettingsService.Load().OutputVolume);
                    // If the call ends before playback starts, the end of playback is not awaited.
                    if (await Task.WhenAny(playback, callEnded.Task) == playback)
                    {
                        // Awaited again only to pass any playback error to the catch below.
                        await playback;
                        await Task.WhenAny(playbackEnded.Task, callEnded.Task);
                    }
                }
                finally
                {
                    _audioService.PlaybackStopped -= onStopped;
                    // Runs on every path, so the voice never outlives the wait.
                    _audioService.Stop();
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Auto-answer playback failed for {PhoneNumber}", PhoneHelper.MaskForLog(phoneNumber));
        }
        finally
        {
            // Cleared on every path so the next connected call routes the operator's audio again.
            _isAutoAnswering = false;
            _callEnded = null;
        }

        // The call was answered, so it is ours to end even when playback failed.
        if (!callEnded.Task.IsCompleted)
        {
            try
            {
                await _simService.HangupAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Could not hang up the auto-answered call");
            }
        }
        // Returns true once the call is answered, even when the voice failed to play.
        return true;
    }

    /// <summary>
    /// Hours appear only from one hour up: 75 seconds gives 01:15, and 3725 seconds gives 01:02:05.
    /// </summary>
    private static string FormatDuration(TimeSpan elapsed) =>
        elapsed.TotalHours >= 1 ? elapsed.ToString(@"hh\:mm\:ss") : elapsed.ToString(@"mm\:ss");
}
