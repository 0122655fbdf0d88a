/*
 * Keeps the application's settings in memory as one settings object and persists them as indented
 * JSON in a roaming data file. The constructor builds the file path and calls Load at once, so
 * values from disk are ready before any property is read. Every property getter, setter, Save and
 * Load takes the same lock, so a reload or save never overlaps a property access. Setters change
 * only the in-memory object; nothing reaches disk until Save is called.
 */
using System;
using System.IO;
using System.Text.Json;
using CallAgent.Core.Interfaces;
using CallAgent.Core.Models;
using Microsoft.Extensions.Logging;

namespace CallAgent.Core;

/// <summary>
/// Service for managing application settings
/// </summary>
public class SettingsService : ISettingsService
{
    /// <summary>
    /// Fixed at construction to settings.json under the roaming data directory; Save also writes a
    /// sibling file with .tmp appended.
    /// </summary>
    private readonly string _filePath;

    /// <summary>
    /// Replaced as a whole by Load, so it is read and written only under _sync.
    /// </summary>
    private AppSettings _settings;

    private readonly ILogger<SettingsService> _logger;
    private readonly object _sync = new();

    public SettingsService(ILogger<SettingsService> logger)
    {
        _logger = logger;
        _filePath = Path.Combine(AppConstants.RoamingDataDirectory, "settings.json");
        _settings = new AppSettings();

        _logger.LogInformation("SettingsService initialized");
        Load();
    }

    public bool AutoConnect
    {
        get { lock (_sync) return _settings.AutoConnect; }
        set { lock (_sync) _settings.AutoConnect = value; }
    }

    public bool EnableNotifications
    {
        get { lock (_sync) return _settings.EnableNotifications; }
        set { lock (_sync) _settings.EnableNotifications = value; }
    }

    public Enums.IncomingCallMode IncomingCallMode
    {
        get { lock (_sync) return _settings.IncomingCallMode; }
        set { lock (_sync) _settings.IncomingCallMode = value; }
    }

    public bool RunInBackground
    {
        get { lock (_sync) return _settings.RunInBackground; }
        set { lock (_sync) _settings.RunInBackground = value; }
    }

    public string LastPort
    {
        get { lock (_sync) return _settings.LastPort; }
        set { lock (_sync) _settings.LastPort = value; }
    }

    public int LastBaudRate
    {
        get { lock (_sync) return _settings.LastBaudRate; }
        set { lock (_sync) _settings.LastBaudRate = value; }
    }

    public bool SendSmsAfterCall
    {
        get { lock (_sync) return _settings.SendSmsAfterCall; }
        set { lock (_sync) _settings.SendSmsAfterCall = value; }
    }

    public string SmsAfterCallMessage
    {
        get { lock (_sync) return _settings.SmsAfterCallMessage; }
        // A null assigned here is stored as an empty string, so readers of this property never get
        // null back from a setter call.
        set { lock (_sync) _settings.SmsAfterCallMessage = value ?? string.Empty; }
    }

    public void Save()
    {
        lock (_sync)
        {
            try
            {
                // Serialization and both file steps sit inside the lock, so a setter cannot change
                // the object halfway through a save.
                string json = JsonSerializer.Serialize(_settings, new JsonSerializerOptions { WriteIndented = true });

                // Atomic save pattern (write to temp first)
                string tempPath = _filePath + ".tmp";
                File.WriteAllText(tempPath, json);
                // Passing true overwrites an existing settings file; if writing the temporary file
                // fails, the previous file is left untouched.
                File.Move(tempPath, _filePath, true);
                _logger.LogDebug("Settings saved successfully");
            }
            catch (Exception ex)
            {
                // Failures are only logged, so callers cannot tell whether the save succeeded and
                // the in-memory values stay as they were.
                _logger.LogError(ex, "Failed to save settings");
            }
        }
    }

    public void Load()
    {
        lock (_sync)
        {
            try
            {
                // A missing file is the normal first-run case and yields defaults without logging
                // an error.
                if (!File.Exists(_filePath))
                {
                    _settings = new AppSettings();
                    return;
                }

                string json = File.ReadAllText(_filePath);
                // A file holding the JSON literal null deserializes to null, which also falls back
                // to defaults.
                _settings = JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();

                // Migration applies only when the legacy flag is true and the new mode still has
                // the enum's default value, so a mode the user already set is never overwritten.
                if (_settings.AutoRejectCalls == true
                    && _settings.IncomingCallMode == default)
                {
                    _settings.IncomingCallMode = Enums.IncomingCallMode.AutoReject;
                    _logger.LogInformation("Migrated legacy AutoRejectCalls setting to IncomingCallMode.AutoReject");
                }

                _settings.AutoRejectCalls = null; // permanently erase legacy flag if old file

                _logger.LogDebug("Settings loaded successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load settings. Using defaults.");
                // Unreadable or malformed JSON gives defaults; the bad file stays on disk until
                // the next Save replaces it.
                _settings = new AppSettings(); // Fallback
            }
        }
    }
}
