/*
 * Keeps four audio device choices (ringtone, app sound, call output, call input) in a cached
 * record that is loaded lazily on the first GetAsync or SaveAsync call. One semaphore serializes
 * initialization, reads and saves, and initialization is double-checked so only the first caller
 * loads. On that first load, a stored policy marker that differs from the current one blanks all
 * four choices in both stores before they are read. Each save writes the database first, then
 * replaces the cached record, then rewrites the legacy file.
 */
using Microsoft.Extensions.Logging;

namespace CallAgent.UI.Services;

/// <summary>
/// Stores audio device choices in the settings database.
/// The legacy audio settings file is kept in sync, but the
/// database remains the authoritative configuration snapshot.
/// </summary>
public sealed class AudioDevicePreferenceService
{
    /// <summary>
    /// The stored marker is compared against PolicyVersion. Any other value, including none,
    /// triggers the one-time clearing during initialization.
    /// </summary>
    private const string PolicyVersionKey = "Audio_DeviceSelectionPolicyVersion";
    private const string PolicyVersion = "2";
    private const string RingtoneKey = "Audio_RingtoneDevice";
    private const string AppSoundKey = "Audio_AppSoundDevice";
    private const string CallOutputKey = "Audio_CallOutputDevice";
    private const string CallInputKey = "Audio_CallInputDevice";

    private readonly CallAgent.Core.Interfaces.IDatabaseService _dbService;
    private readonly ILogger<AudioDevicePreferenceService> _logger;
    /// <summary>
    /// With a count of 1 this works as an async mutex. It is not reentrant, so the public methods
    /// call EnsureInitializedAsync before taking the gate, not while holding it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// This empty placeholder is replaced by initialization. Saves assign a new record through
    /// with, so an instance already returned by GetAsync keeps its values.
    /// </summary>
    private AudioDevicePreferences _preferences = new(string.Empty, string.Empty, string.Empty, string.Empty);
    /// <summary>
    /// It is set only after loading and mirroring finish, so a failure leaves it false and the next
    /// call retries.
    /// </summary>
    private bool _initialized;

    public AudioDevicePreferenceService(
        CallAgent.Core.Interfaces.IDatabaseService dbService,
        ILogger<AudioDevicePreferenceService> logger)
    {
        _dbService = dbService;
        _logger = logger;
    }

    public async Task<AudioDevicePreferences> GetAsync()
    {
        await EnsureInitializedAsync().ConfigureAwait(false);
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            return _preferences;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAsync(AudioDevicePreferenceKind kind, string deviceName)
    {
        // A null name becomes empty, and padding is removed, so " Speakers " is stored as
        // "Speakers".
        var safeValue = deviceName?.Trim() ?? string.Empty;

        await EnsureInitializedAsync().ConfigureAwait(false);
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // An unrecognized kind throws here, before anything is written.
            var key = GetKey(kind);
            // The database is written first, so if this throws, the cache and legacy file stay
            // unchanged.
            await _dbService.SaveSettingAsync(key, safeValue).ConfigureAwait(false);

            _preferences = kind switch
            {
                AudioDevicePreferenceKind.Ringtone => _preferences with { Ringtone = safeValue },
                AudioDevicePreferenceKind.AppSound => _preferences with { AppSound = safeValue },
                AudioDevicePreferenceKind.CallOutput => _preferences with { CallOutput = safeValue },
                AudioDevicePreferenceKind.CallInput => _preferences with { CallInput = safeValue },
                _ => _preferences
            };

            // This runs after the cache update, so if it throws, the database and cache already
            // hold the new value.
            MirrorToLegacyFile(kind, safeValue);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task EnsureInitializedAsync()
    {
        // This is an unlocked fast path. The check repeats under the gate because two callers may
        // both see false here.
        if (_initialized)
            return;

        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_initialized)
                return;

            var policyVersion = await _dbService.GetSettingAsync(PolicyVersionKey).ConfigureAwait(false);
            // The comparison is ordinal. A missing marker (null) is also unequal, so a fresh
            // database goes through the clearing too.
            if (!string.Equals(policyVersion, PolicyVersion, StringComparison.Ordinal))
            {
                await _dbService.SaveSettingAsync(RingtoneKey, string.Empty).ConfigureAwait(false);
                await _dbService.SaveSettingAsync(AppSoundKey, string.Empty).ConfigureAwait(false);
                await _dbService.SaveSettingAsync(CallOutputKey, string.Empty).ConfigureAwait(false);
                await _dbService.SaveSettingAsync(CallInputKey, string.Empty).ConfigureAwait(false);
                // The marker is written after the four blanks, so an interruption before this line
                // repeats the clearing next time.
                await _dbService.SaveSettingAsync(PolicyVersionKey, PolicyVersion).ConfigureAwait(false);

                // The whole legacy settings object is loaded and only the device fields are
                // blanked, so its other values are saved back as loaded.
                var cleared = AudioSettingsService.Load();
                cleared.SelectedRingtoneDevice = string.Empty;
                cleared.SelectedAppSoundDevice = string.Empty;
                cleared.SelectedCallOutputDevice = string.Empty;
                cleared.SelectedCallInputDevice = string.Empty;
                AudioSettingsService.Save(cleared);
                _logger.LogInformation("Audio device selection policy migrated to explicit user selection; legacy auto-selected devices were cleared");
            }

            // Missing keys become empty strings, so the cached record holds no nulls from here on.
            var ringtone = await _dbService.GetSettingAsync(RingtoneKey).ConfigureAwait(false) ?? string.Empty;
            var appSound = await _dbService.GetSettingAsync(AppSoundKey).ConfigureAwait(false) ?? string.Empty;
            var callOutput = await _dbService.GetSettingAsync(CallOutputKey).ConfigureAwait(false) ?? string.Empty;
            var callInput = await _dbService.GetSettingAsync(CallInputKey).ConfigureAwait(false) ?? string.Empty;
            _preferences = new AudioDevicePreferences(ringtone, appSound, callOutput, callInput);

            // On every first load the legacy file is rewritten from the database values, which
            // overwrites any differing device fields there.
            MirrorAllToLegacyFile(_preferences);
            _initialized = true;
        }
        finally
        {
            _gate.Release();
        }
    }

    private static string GetKey(AudioDevicePreferenceKind kind) => kind switch
    {
        AudioDevicePreferenceKind.Ringtone => RingtoneKey,
        AudioDevicePreferenceKind.AppSound => AppSoundKey,
        AudioDevicePreferenceKind.CallOutput => CallOutputKey,
        AudioDevicePreferenceKind.CallInput => CallInputKey,
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };

    /// <summary>
    /// This does a load, modify and save of the whole legacy object. A kind matching no case is
    /// saved back unchanged.
    /// </summary>
    private static void MirrorToLegacyFile(AudioDevicePreferenceKind kind, string value)
    {
        var settings = AudioSettingsService.Load();
        switch (kind)
        {
            case AudioDevicePreferenceKind.Ringtone:
                settings.SelectedRingtoneDevice = value;
                break;
            case AudioDevicePreferenceKind.AppSound:
                settings.SelectedAppSoundDevice = value;
                break;
            case AudioDevicePreferenceKind.CallOutput:
                settings.SelectedCallOutputDevice = value;
                break;
            case AudioDevicePreferenceKind.CallInput:
                settings.SelectedCallInputDevice = value;
                break;
        }
        AudioSettingsService.Save(settings);
    }

    private static void MirrorAllToLegacyFile(AudioDevicePreferences preferences)
    {
        var settings = AudioSettingsService.Load();
        settings.SelectedRingtoneDevice = preferences.Ringtone;
        settings.SelectedAppSoundDevice = preferences.AppSound;
        settings.SelectedCallOutputDevice = preferences.CallOutput;
        settings.SelectedCallInputDevice = preferences.CallInput;
        AudioSettingsService.Save(settings);
    }
}
