/*
 * Turns the stream of call events into one saved call record per call. The two event handlers and
 * the public setters update a snapshot of the current call under a single lock. The first end
 * state turns that snapshot into a CallLog and marks it logged, so later end signals add nothing.
 * The contact-name lookup and the save then run asynchronously outside the lock, and the handler
 * does not await them.
 */
using CallAgent.Core.Enums;
using CallAgent.Core.Interfaces;
using CallAgent.Core.Models;
using Microsoft.Extensions.Logging;

namespace CallAgent.Core;

/// <summary>
/// سرویس جلوگیری از لاگ‌های تکراری تماس با استفاده از Debounce و یکپارچه‌سازی کامل.
/// این نسخه در مقابل Incoming/Dialing تکراری، Hangup ناقص و رخدادهای هم‌زمان
/// حفاظت نخ‌امن دارد و برای هر تماس دقیقاً یک لاگ ماندگار می‌سازد.
/// </summary>
public sealed class CallLogService : ICallLogService, IDisposable
{
    private readonly IDatabaseService _dbService;
    private readonly ICallService _callService;
    private readonly ILogger<CallLogService> _logger;

    /// <summary>
    /// Guards every call-state field below, because handlers and getters may run on different
    /// threads.
    /// </summary>
    private readonly object _stateSync = new();
    private string? _currentPhoneNumber;
    private DateTime? _startTime;
    private DateTime? _connectTime;
    private bool _isIncoming;
    private bool _isConnected;
    /// <summary>
    /// Set once a record has been built for the current call, so a second end state, such as Idle
    /// after Disconnected, cannot save a duplicate.
    /// </summary>
    private bool _isLogged;
    private CallType _currentCallType;
    private bool _disposed;

    public CallLogService(IDatabaseService dbService, ICallService callService, ILogger<CallLogService> logger)
    {
        _dbService = dbService;
        _callService = callService;
        _logger = logger;

        _callService.OnIncomingCall += HandleIncomingCall;
        _callService.OnCallStateChanged += HandleCallStateChanged;

        _logger.LogInformation("CallLogService initialized");
    }

    private void HandleIncomingCall(string phoneNumber)
    {
        var normalized = PhoneHelper.NormalizePhoneNumber(phoneNumber);
        lock (_stateSync)
        {
            // Debounce: یک INVITE/تکرار رویداد برای همان تماس جاری زمان/حالت تماس را reset نمی‌کند.
            if (_isIncoming && _currentPhoneNumber == normalized && _startTime.HasValue && !_isLogged)
            {
                return;
            }

            // A different number, or a call that is already logged, starts a fresh record here.
            // This replaces the fields of any earlier unlogged call and resets the type to Manual.
            _currentPhoneNumber = normalized;
            _isIncoming = true;
            _isConnected = false;
            _isLogged = false;
            _currentCallType = CallType.Manual;
            _startTime = DateTime.Now;
            _connectTime = null;
        }

        _logger.LogInformation("Incoming call from {PhoneNumber}", PhoneHelper.MaskForLog(phoneNumber));
    }

    private void HandleCallStateChanged(CallState state)
    {
        try
        {
            // The record is built under the lock but saved after the lock is released, so database
            // work never holds up other call events.
            CallLog? logToSave = null;
            lock (_stateSync)
            {
                var phoneNumber = _currentPhoneNumber;
                _logger.LogInformation(
                    "Call state changed to {State} for {PhoneNumber}",
                    state,
                    PhoneHelper.MaskForLog(phoneNumber));

                switch (state)
                {
                    case CallState.Dialing:
                        // اگر Dialing سیگنال‌ها به هم بریزند، تماس فعلی شروع‌شده را حفظ می‌کنیم.
                        _isIncoming = false;
                        _isConnected = false;
                        _isLogged = false;
                        // Keeps a start time already set by SetOutgoingNumber. Dialing starts the
                        // clock only when none exists, for example after a finished call has
                        // cleared it.
                        _startTime ??= DateTime.Now;
                        _connectTime = null;
                        break;

                    case CallState.Connected:
                        // Only the first Connected sets the connect time, so a repeated signal
                        // mid-call does not shorten the measured duration.
                        if (!_isConnected)
                        {
                            _isConnected = true;
                            _connectTime = DateTime.Now;
                        }
                        break;

                    case CallState.Idle:
                    case CallState.Disconnected:
                    case CallState.Busy:
                    case CallState.NoAnswer:
                        // All four states end the call, and whichever arrives first produces the
                        // record.
                        logToSave = TryFinalizeCurrentCallLocked(state);
                        break;
                }
            }

            if (logToSave != null)
            {
                _ = PersistCallLogAsync(logToSave, state);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to process call state {State}", state);
        }
    }

    private CallLog? TryFinalizeCurrentCallLocked(CallState finalState)
    {
        // Returns null when the call is already logged or no call was ever started. The number
        // stays set after a finalize, so the _isLogged flag is what blocks repeats.
        if (_isLogged || (_startTime == null && string.IsNullOrEmpty(_currentPhoneNumber)))
        {
            return null;
        }

        _isLogged = true;
        var connected = _isConnected;
        // Counts talk time from connect, not ring time. A call connected at 10:00:05 and ended at
        // 10:02:05 gives 2 minutes, and a call that never connected gives zero.
        var duration = connected && _connectTime.HasValue
            ? DateTime.Now - _connectTime.Value
            : TimeSpan.Zero;

        // IsMissed is true only for an incoming call that never connected. A negative duration,
        // possible if the local clock moves back, is clamped to zero.
        var log = new CallLog
        {
            PhoneNumber = _currentPhoneNumber ?? "ناشناس",
            Timestamp = _startTime ?? DateTime.Now,
            Duration = duration < TimeSpan.Zero ? TimeSpan.Zero : duration,
            IsIncoming = _isIncoming,
            IsMissed = !connected && _isIncoming,
            CallType = _currentCallType
        };

        _logger.LogInformation(
            "Finalizing call log for {PhoneNumber}; state={State}, connected={IsConnected}, duration={Duration}",
            PhoneHelper.MaskForLog(_currentPhoneNumber),
            finalState,
            connected,
            log.Duration);

        // Only the timing fields are cleared. The number, direction and type stay readable through
        // the getters until the next call replaces them.
        _startTime = null;
        _connectTime = null;
        _isConnected = false;

        return log;
    }

    private async Task PersistCallLogAsync(CallLog log, CallState finalState)
    {
        try
        {
            // The lookup is skipped for the placeholder number. If the lookup fails, only the
            // caller name is lost and the record is still saved.
            if (!string.IsNullOrWhiteSpace(log.PhoneNumber) && log.PhoneNumber != "ناشناس")
            {
                try
                {
                    var contacts = await _dbService.GetContactsAsync().ConfigureAwait(false);
                    var contact = contacts.FirstOrDefault(c => PhoneHelper.IsSamePhoneNumber(c.PhoneNumber, log.PhoneNumber));
                    log.CallerName = contact?.Name;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Contact lookup failed while finalizing a call log");
                }
            }

            await _dbService.AddCallLogAsync(log).ConfigureAwait(false);
            _logger.LogInformation("Call log saved successfully for final state {State}", finalState);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to persist call log for final state {State}", finalState);
        }
    }

    public string? GetCurrentPhoneNumber()
    {
        lock (_stateSync)
        {
            return _currentPhoneNumber;
        }
    }

    public CallType GetCurrentCallType()
    {
        lock (_stateSync)
        {
            return _currentCallType;
        }
    }

    /// <summary>
    /// Starts an outgoing record timed from now. The call type is left untouched, so SetCallType
    /// works independently of this call.
    /// </summary>
    public void SetOutgoingNumber(string phoneNumber)
    {
        var normalized = PhoneHelper.NormalizePhoneNumber(phoneNumber);
        lock (_stateSync)
        {
            _currentPhoneNumber = normalized;
            _isIncoming = false;
            _isConnected = false;
            _isLogged = false;
            _startTime = DateTime.Now;
            _connectTime = null;
        }

        _logger.LogInformation("Setting outgoing number {PhoneNumber}", PhoneHelper.MaskForLog(normalized));
    }

    public void SetCallType(CallType type)
    {
        lock (_stateSync)
        {
            _currentCallType = type;
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _callService.OnIncomingCall -= HandleIncomingCall;
        _callService.OnCallStateChanged -= HandleCallStateChanged;
        GC.SuppressFinalize(this);
    }
}
