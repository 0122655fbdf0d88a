/*
 * Backs a WPF settings screen. General call and notification options are copied into
 * ISettingsService and saved on every change. Audio device choices, module gain and noise
 * reduction are stored through the preference service and the database, then announced with
 * AudioSettingsChangedMessage. The device lists come from NAudio's WaveOut and WaveIn product
 * names, and four preferred-device strings are kept apart from the four bound selections, so a
 * preference survives while its device is unplugged. ReconcileDeviceSelections maps preferences
 * onto selections whenever lists or stored preferences load, and Dispose detaches the connection
 * and device-change handlers.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CallAgent.Core.Enums;
using CallAgent.Core.Interfaces;
using CallAgent.UI.Messages;
using CallAgent.UI.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using NAudio.Wave;

namespace CallAgent.UI.ViewModels;

public partial class SettingsViewModel : ObservableObject, IDisposable
{
    private readonly ISim800LService _simService;
    private readonly ISettingsService _settingsService;
    private readonly IDatabaseService _dbService;
    private readonly AudioDeviceMonitor _audioDeviceMonitor;
    private readonly AudioDevicePreferenceService _audioDevicePreferenceService;
    private readonly ILogger<SettingsViewModel> _logger;
    /// <summary>
    /// Set while the code itself rewrites device lists or selections, so HandleUserDeviceSelection
    /// ignores those changes instead of saving them as user choices.
    /// </summary>
    private bool _applyingDeviceSelections;

    #region Properties

    /// <summary>
    /// Starts as placeholder text and is replaced by UpdateConnectionInfo in the constructor and on
    /// every connection change.
    /// </summary>
    [ObservableProperty]
    private string _comPort = "در حال شناسایی...";

    [ObservableProperty]
    private int _baudRate;

    [ObservableProperty]
    private bool _autoConnect;

    [ObservableProperty]
    private bool _enableNotifications;

    /// <summary>
    /// انتخاب رفتار تماس: دستی، خودکار رد، یا پاسخ خودکار با پیام صوتی.
    /// </summary>
    [ObservableProperty]
    private IncomingCallModeOption _selectedIncomingCallMode;

    /// <summary>
    /// The constructor selects the entry whose Value matches the stored mode, or the first entry
    /// (manual) when none matches.
    /// </summary>
    public ObservableCollection<IncomingCallModeOption> IncomingCallModes { get; } = new()
    {
        new IncomingCallModeOption(
            IncomingCallMode.Manual,
            "پاسخ دستی",
            "تماس ورودی زنگ می‌خورد و اپراتور پاسخ یا رد می‌کند."),
        new IncomingCallModeOption(
            IncomingCallMode.AutoReject,
            "رد خودکار",
            "تمام تماس‌های ورودی بدون نمایش پنجره تماس رد می‌شوند."),
        new IncomingCallModeOption(
            IncomingCallMode.AutoAnswerWithBulkAudio,
            "پاسخ خودکار و پخش پیام صوتی",
            "همان Voice انتخاب‌شده در تماس انبوه پخش می‌شود و پس از پایان پیام تماس قطع می‌شود.")
    };

    [ObservableProperty]
    private bool _runInBackground;

    [ObservableProperty]
    private bool _sendSmsAfterCall;

    [ObservableProperty]
    private string _smsAfterCallMessage = string.Empty;

    /// <summary>
    /// Defaults to 100, so a stored gain of "100" causes no change notification, while "80" raises
    /// OnModuleGainChanged when it is loaded.
    /// </summary>
    [ObservableProperty]
    private int _moduleGain = 100;

    [ObservableProperty]
    private string? _selectedRingtoneDevice;

    [ObservableProperty]
    private string? _selectedAppSoundDevice;

    [ObservableProperty]
    private string? _selectedCallOutputDevice;

    [ObservableProperty]
    private string? _selectedCallInputDevice;

    /// <summary>
    /// The remembered choices, one per role, with an empty string meaning no preference; unlike the
    /// Selected properties, they are not nulled when a device disappears.
    /// </summary>
    private string _preferredRingtoneDevice = string.Empty;
    private string _preferredAppSoundDevice = string.Empty;
    private string _preferredCallOutputDevice = string.Empty;
    private string _preferredCallInputDevice = string.Empty;

    [ObservableProperty]
    private bool _applyNoiseReduction;

    /// <summary>
    /// Bound collections that are cleared and refilled in place by LoadAvailableDevices, so they
    /// always hold unique product names.
    /// </summary>
    public ObservableCollection<string> AvailablePlaybackDevices { get; } = new();
    public ObservableCollection<string> AvailableRecordingDevices { get; } = new();

    #endregion

    public SettingsViewModel(
        ISim800LService simService,
        ISettingsService settingsService,
        IDatabaseService dbService,
        AudioDeviceMonitor audioDeviceMonitor,
        AudioDevicePreferenceService audioDevicePreferenceService,
        ILogger<SettingsViewModel> logger)
    {
        _simService = simService;
        _settingsService = settingsService;
        _dbService = dbService;
        _audioDeviceMonitor = audioDeviceMonitor;
        _audioDevicePreferenceService = audioDevicePreferenceService;
        _logger = logger;

        // بارگذاری تنظیمات
        AutoConnect = _settingsService.AutoConnect;
        EnableNotifications = _settingsService.EnableNotifications;
        // An unknown or out-of-range stored mode falls back to the first option instead of leaving
        // the selection null.
        SelectedIncomingCallMode = IncomingCallModes.FirstOrDefault(x => x.Value == _settingsService.IncomingCallMode)
            ?? IncomingCallModes[0];
        RunInBackground = _settingsService.RunInBackground;
        SendSmsAfterCall = _settingsService.SendSmsAfterCall;
        SmsAfterCallMessage = _settingsService.SmsAfterCallMessage ?? string.Empty;
        // Load device lists before persisted selections are copied into the UI.
        LoadAvailableDevices();

        // Load from DB
        _ = LoadAudioSettingsAsync();

        // Dispatcher.Invoke runs synchronously, so ComPort and BaudRate are filled before the
        // handlers below are attached.
        UpdateConnectionInfo();
        _simService.OnConnectionStatusChanged += HandleConnectionStatusChanged;
        _audioDeviceMonitor.DevicesChanged += HandleAudioDevicesChanged;
    }

    private void HandleConnectionStatusChanged(bool isConnected)
    {
        UpdateConnectionInfo();
        // After a connect or disconnect, the monitor is asked to re-check devices, so the lists
        // can follow endpoints that come and go with the module.
        _audioDeviceMonitor.RefreshNow();
    }

    private void HandleAudioDevicesChanged()
    {
        // When no WPF application is running, there is no UI thread to update, so the event is
        // ignored.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            return;
        }

        // The bound collections and selections must be changed on the UI thread; the device list
        // is rebuilt first so reconciliation checks against the new names.
        _ = dispatcher.InvokeAsync(() =>
        {
            LoadAvailableDevices();
            ReconcileDeviceSelections();
        });
    }

    private void LoadAvailableDevices()
    {
        // Clearing or refilling the lists can null the bound selections; the flag keeps those
        // changes from being saved as empty preferences.
        _applyingDeviceSelections = true;
        AvailablePlaybackDevices.Clear();
        AvailableRecordingDevices.Clear();

        try
        {
            _logger.LogInformation("Loading available audio devices...");

            // MMDevice APIs can expose several endpoints with the same product
            // name. Keep the visible names unique; the service still saves exact
            // NAudio device numbers underneath.
            foreach (var device in Enumerable.Range(0, WaveOut.DeviceCount)
                .Select(i => WaveOut.GetCapabilities(i).ProductName)
                .Distinct(StringComparer.Ordinal))
                AvailablePlaybackDevices.Add(device);

            // Recording devices are listed the same way; two endpoints with the same product name
            // appear once, so the lists and selections work by name only.
            foreach (var device in Enumerable.Range(0, WaveIn.DeviceCount)
                .Select(i => WaveIn.GetCapabilities(i).ProductName)
                .Distinct(StringComparer.Ordinal))
                AvailableRecordingDevices.Add(device);

            _logger.LogDebug(
                "Loaded {PlaybackCount} playback and {RecordingCount} recording devices",
                AvailablePlaybackDevices.Count,
                AvailableRecordingDevices.Count);
        }
        catch (Exception ex)
        {
            // On failure, the lists stay empty or partly filled, and reconciliation then resolves
            // every preference that is not listed to null.
            _logger.LogError(ex, "Failed to load audio devices");
        }
        finally
        {
            // Reset in finally, so a failed enumeration does not leave user selections permanently
            // ignored.
            _applyingDeviceSelections = false;
        }
    }

    private async Task LoadAudioSettingsAsync()
    {
        try
        {
            // Every awaited read finishes before any field or property changes, so a failure in
            // any read leaves all earlier state untouched and is only logged.
            var preferences = await _audioDevicePreferenceService.GetAsync();
            string dbNoiseRed = await _dbService.GetSettingAsync("Audio_ApplyNoiseReduction");
            string dbModuleGain = await _dbService.GetSettingAsync("Audio_ModuleGain");

            // Keep all four independent preferences as Dispatcher-owned strings.
            // Never promote a preference to another field once its endpoint disappears.
            _preferredRingtoneDevice = preferences.Ringtone;
            _preferredAppSoundDevice = preferences.AppSound;
            _preferredCallOutputDevice = preferences.CallOutput;
            _preferredCallInputDevice = preferences.CallInput;

            // Reconcile runs here rather than in the constructor, because the preferences are only
            // known after the awaits above.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                ReconcileDeviceSelections();
                // Values that do not parse are skipped and the defaults stay. Assigning a parsed
                // value that differs from the current one runs its change handler, which writes
                // the value back, and for the gain also sends it to the module when connected.
                if (int.TryParse(dbModuleGain, out int gain)) ModuleGain = gain;
                if (bool.TryParse(dbNoiseRed, out bool nr)) ApplyNoiseReduction = nr;
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load persisted audio settings");
        }
    }
    /// <summary>
    /// Copies each preference into its selection only if that name is currently listed. For
    /// example, a call-output preference for an unplugged headset gives a null selection but keeps
    /// the preference, so the headset is selected again when a later device change lists it.
    /// </summary>
    private void ReconcileDeviceSelections()
    {
        _applyingDeviceSelections = true;
        try
        {
            SelectedRingtoneDevice = ResolveAvailablePreference(_preferredRingtoneDevice, AvailablePlaybackDevices);
            SelectedAppSoundDevice = ResolveAvailablePreference(_preferredAppSoundDevice, AvailablePlaybackDevices);
            SelectedCallOutputDevice = ResolveAvailablePreference(_preferredCallOutputDevice, AvailablePlaybackDevices);
            SelectedCallInputDevice = ResolveAvailablePreference(_preferredCallInputDevice, AvailableRecordingDevices);
        }
        finally
        {
            _applyingDeviceSelections = false;
        }
    }

    private static string? ResolveAvailablePreference(
        string? preferred,
        ObservableCollection<string> available)
    {
        // Needs an exact, case-sensitive match. A preference of "USB Audio" with the list
        // ["Speakers", "USB Audio"] returns "USB Audio"; "usb audio", blank text or null returns
        // null.
        return string.IsNullOrWhiteSpace(preferred) || !available.Contains(preferred)
            ? null
            : preferred;
    }

    private void HandleUserDeviceSelection(
        AudioDevicePreferenceKind kind,
        string? value)
    {
        // Programmatic changes made during list loading or reconciliation stop here, so neither
        // the preference nor the stored value changes.
        if (_applyingDeviceSelections)
        {
            return;
        }

        // Null, which comes from the clear commands or a missing selection, becomes an empty
        // string and is saved as "no preference" for that role.
        string displayName = value?.Trim() ?? string.Empty;
        switch (kind)
        {
            case AudioDevicePreferenceKind.Ringtone:
                _preferredRingtoneDevice = displayName;
                break;
            case AudioDevicePreferenceKind.AppSound:
                _preferredAppSoundDevice = displayName;
                break;
            case AudioDevicePreferenceKind.CallOutput:
                _preferredCallOutputDevice = displayName;
                break;
            case AudioDevicePreferenceKind.CallInput:
                _preferredCallInputDevice = displayName;
                break;
        }

        // The in-memory preference is updated at once, while saving continues in the background
        // without blocking the property setter.
        _ = SaveDevicePreferenceAsync(kind, displayName);
    }

    private async Task SaveDevicePreferenceAsync(
        AudioDevicePreferenceKind kind,
        string displayName)
    {
        try
        {
            // The change message is sent only after the save completes, so listeners reading the
            // stored preference see the new value. On failure, nothing is sent and the in-memory
            // preference keeps the new value.
            await _audioDevicePreferenceService.SaveAsync(kind, displayName);

            // Notify independent services after this specific preference reaches SQLite.
            WeakReferenceMessenger.Default.Send(new AudioSettingsChangedMessage());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to save explicit audio device preference {PreferenceKind}",
                kind);
        }
    }

    /// <summary>
    /// Each clear command sets a selection to null, which flows through its change handler and
    /// saves an empty preference for that role. If the selection is already null, nothing is saved.
    /// </summary>
    [RelayCommand]
    private void ClearRingtoneDevice() => SelectedRingtoneDevice = null;

    [RelayCommand]
    private void ClearAppSoundDevice() => SelectedAppSoundDevice = null;

    [RelayCommand]
    private void ClearCallOutputDevice() => SelectedCallOutputDevice = null;

    [RelayCommand]
    private void ClearCallInputDevice() => SelectedCallInputDevice = null;

    /// <summary>
    /// Clears the four roles one after another, so up to four separate saves and four change
    /// messages follow.
    /// </summary>
    [RelayCommand]
    private void ClearAllAudioDevices()
    {
        SelectedRingtoneDevice = null;
        SelectedAppSoundDevice = null;
        SelectedCallOutputDevice = null;
        SelectedCallInputDevice = null;
    }

    private void SaveAudioSetting(string key, string value)
    {
        // Null values are dropped without saving or sending a message.
        if (value == null) return;
        _ = SaveAudioSettingAsync(key, value);
    }

    private async Task SaveAudioSettingAsync(string key, string value)
    {
        try
        {
            // The message is sent only after the database write succeeds, so a failed save is
            // logged and no listener is notified.
            await _dbService.SaveSettingAsync(key, value);

            // Other audio services own their own selected/effective device state.
            WeakReferenceMessenger.Default.Send(new AudioSettingsChangedMessage());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save audio setting {SettingKey}", key);
        }
    }
    #region Public Methods

    public void UpdateConnectionInfo()
    {
        // Invoke blocks a caller on another thread until the UI thread has updated both
        // properties.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            if (_simService.IsConnected)
            {
                // A connected module with no reported port still shows a fallback text rather than
                // null.
                ComPort = _simService.ConnectedPort ?? "نامشخص";
                BaudRate = _simService.ConnectedBaudRate;
            }
            else
            {
                ComPort = "متصل نیست";
                BaudRate = 0;
            }
        });
    }

    #endregion

    #region Event Handlers

    /// <summary>
    /// Each general option is written to the settings service and saved at once, on every change to
    /// the property.
    /// </summary>
    partial void OnAutoConnectChanged(bool value)
    {
        _settingsService.AutoConnect = value;
        SaveSettings();
    }

    partial void OnEnableNotificationsChanged(bool value)
    {
        _settingsService.EnableNotifications = value;
        SaveSettings();
    }

    partial void OnSelectedIncomingCallModeChanged(IncomingCallModeOption value)
    {
        // A null selection, such as when the bound list briefly loses its item, is ignored so the
        // stored mode is kept.
        if (value == null)
            return;

        _settingsService.IncomingCallMode = value.Value;
        SaveSettings();
    }

    partial void OnRunInBackgroundChanged(bool value)
    {
        _settingsService.RunInBackground = value;
        SaveSettings();
    }

    partial void OnSendSmsAfterCallChanged(bool value)
    {
        _settingsService.SendSmsAfterCall = value;
        SaveSettings();
    }

    partial void OnSmsAfterCallMessageChanged(string value)
    {
        _settingsService.SmsAfterCallMessage = value;
        SaveSettings();
    }

    /// <summary>
    /// The four device handlers share one path that records the preference for their role and saves
    /// it unless the change came from the code itself.
    /// </summary>
    partial void OnSelectedRingtoneDeviceChanged(string? value) =>
        HandleUserDeviceSelection(AudioDevicePreferenceKind.Ringtone, value);

    partial void OnSelectedAppSoundDeviceChanged(string? value) =>
        HandleUserDeviceSelection(AudioDevicePreferenceKind.AppSound, value);

    partial void OnSelectedCallOutputDeviceChanged(string? value) =>
        HandleUserDeviceSelection(AudioDevicePreferenceKind.CallOutput, value);

    partial void OnSelectedCallInputDeviceChanged(string? value) =>
        HandleUserDeviceSelection(AudioDevicePreferenceKind.CallInput, value);

    partial void OnApplyNoiseReductionChanged(bool value)
    {
        SaveAudioSetting("Audio_ApplyNoiseReduction", value.ToString());
    }

    partial void OnModuleGainChanged(int value)
    {
        // The unclamped value is saved with invariant culture, so a gain of 150 is stored as "150"
        // even though the module receives 100.
        SaveAudioSetting("Audio_ModuleGain", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        
        // Immediately apply to module if connected
        if (_simService.IsConnected)
        {
            _ = ApplyModuleGainAsync(value);
        }
    }

    private async Task ApplyModuleGainAsync(int value)
    {
        try
        {
            // The value is clamped to 0–100 before it reaches the module: 150 becomes 100 and -5
            // becomes 0. A failure is only logged.
            await _simService.SetMicGainAsync(Math.Clamp(value, 0, 100));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not apply module microphone gain");
        }
    }

    #endregion

    #region Private Methods

    private void SaveSettings()
    {
        _settingsService.Save();
    }

    #endregion

    /// <summary>
    /// Unsubscribing keeps the long-lived services from calling this view model after it is
    /// disposed.
    /// </summary>
    public void Dispose()
    {
        _simService.OnConnectionStatusChanged -= HandleConnectionStatusChanged;
        _audioDeviceMonitor.DevicesChanged -= HandleAudioDevicesChanged;
    }
}
