/*
 * Loads and saves the user's audio settings as an indented JSON file in the roaming data
 * directory. One shared lock keeps reads and writes from interleaving. Load returns fresh defaults
 * when the file is missing or unreadable. Both loading and saving pass values through Sanitize,
 * which turns null strings into empty ones and clamps the volumes. Save logs failures instead of
 * throwing them.
 */
using System.IO;
using System.Text.Json;
using CallAgent.Core;
using Serilog;

namespace CallAgent.UI.Services;

/// <summary>
/// Default audio settings persisted as JSON.
/// Device identifiers are user-selected; no synthetic default value is applied here.
/// </summary>
public class AudioSettings
{
    public string SelectedRingtoneDevice { get; set; } = string.Empty;
    public string SelectedAppSoundDevice { get; set; } = string.Empty;
    public string SelectedCallOutputDevice { get; set; } = string.Empty;
    public string SelectedCallInputDevice { get; set; } = string.Empty;
    public bool IsMuted { get; set; } = false;
    public float InputVolume { get; set; } = 0.8f;
    public float OutputVolume { get; set; } = 0.8f;

    // Internal module audio (module-provided TTS/recording)
    public string InternalModuleAudioName { get; set; } = string.Empty;
}

public static class AudioSettingsService
{
    private static readonly object Sync = new();
    private static readonly string SettingsPath = Path.Combine(AppConstants.RoamingDataDirectory, "audio_settings.json");

    public static AudioSettings Load()
    {
        lock (Sync)
        {
            try
            {
                if (!File.Exists(SettingsPath))
                {
                    return new AudioSettings();
                }

                var json = File.ReadAllText(SettingsPath);
                var settings = JsonSerializer.Deserialize<AudioSettings>(json);
                // Deserialize yields null when the file holds the JSON literal null, so defaults
                // are used. Properties set to explicit JSON nulls are filled with empty strings by
                // Sanitize.
                return Sanitize(settings ?? new AudioSettings());
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not load audio settings; defaults will be used");
                return new AudioSettings();
            }
        }
    }

    public static void Save(AudioSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        lock (Sync)
        {
            try
            {
                // Sanitize changes the caller's object in place, so the caller also sees the
                // clamped values; for example, an OutputVolume of 1.4 becomes 1.0.
                var normalized = Sanitize(settings);
                var json = JsonSerializer.Serialize(normalized, new JsonSerializerOptions { WriteIndented = true });
                var tempPath = $"{SettingsPath}.tmp";
                // The JSON is written to a .tmp file and then moved over the real path. If the
                // write fails, the previous settings file stays as it was.
                File.WriteAllText(tempPath, json);
                File.Move(tempPath, SettingsPath, overwrite: true);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not persist audio settings; in-memory values will continue to be used");
            }
        }
    }

    public static string GetRecordingsDirectory()
    {
        return AppConstants.RecordingsDirectory;
    }

    private static AudioSettings Sanitize(AudioSettings settings)
    {
        settings.SelectedRingtoneDevice ??= string.Empty;
        settings.SelectedAppSoundDevice ??= string.Empty;
        settings.SelectedCallOutputDevice ??= string.Empty;
        settings.SelectedCallInputDevice ??= string.Empty;
        settings.InternalModuleAudioName ??= string.Empty;
        // Input volume may go up to 5 while output stops at 1; for example, an input of 7.2
        // becomes 5 and -0.3 becomes 0.
        settings.InputVolume = Math.Clamp(settings.InputVolume, 0f, 5f);
        settings.OutputVolume = Math.Clamp(settings.OutputVolume, 0f, 1f);
        return settings;
    }
}
