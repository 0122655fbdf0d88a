/*
 * Plays a looping ringtone from a fixed file in the application's Resources folder on the output
 * device named in the saved audio settings. PlayRingtone first tears down any current playback,
 * then resolves the saved device name to a WaveOut index, opens the file and starts a WaveOutEvent
 * whose PlaybackStopped handler rewinds and replays while _shouldLoop is set. StopRingtone clears
 * that flag before stopping, then disposes the player and reader; Dispose does the same. Errors in
 * both paths are logged rather than thrown to the caller.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;
using NAudio.Wave;

namespace CallAgent.UI.Services;

/// <summary>
/// سرویس پخش زنگ تماس با قابلیت انتخاب کارت صدا
/// </summary>
public class RingtoneService : IRingtoneService, IDisposable
{
    private WaveOutEvent? _waveOut;
    private AudioFileReader? _audioReader;
    private bool _shouldLoop = false;
    private readonly string _ringtoneFilePath;
    private readonly ILogger<RingtoneService> _logger;

    public RingtoneService(ILogger<RingtoneService> logger)
    {
        _logger = logger;
        _ringtoneFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "Zang Aayfon - 3 - 128.mp3");
        _logger.LogInformation("RingtoneService initialized");
    }

    public void PlayRingtone()
    {
        try
        {
            // Releasing the previous player and reader first keeps repeated calls from running two
            // players at once or holding the earlier file open.
            StopRingtone();

            _logger.LogInformation("Playing ringtone...");

            if (!File.Exists(_ringtoneFilePath))
            {
                _logger.LogWarning("Ringtone resource file was not found");
                return;
            }

            // Load saved audio settings to find the target device index
            var audioSettings = AudioSettingsService.Load();
            int deviceIndex = GetDeviceIndex(audioSettings.SelectedRingtoneDevice);

            _logger.LogDebug(
                "Selected ringtone device: {DeviceName}, Index: {Index}",
                audioSettings.SelectedRingtoneDevice,
                deviceIndex);

            // A -1 comes from an empty saved name or a name no current device matches; playback is
            // skipped rather than falling back to another device.
            if (deviceIndex < 0)
            {
                _logger.LogInformation("Ringtone playback skipped because no selected ringtone device is currently available");
                return;
            }

            _audioReader = new AudioFileReader(_ringtoneFilePath);
            
            _waveOut = new WaveOutEvent();
            // The flag is set before Play so that the first time the file ends, the handler below
            // loops it.
            _shouldLoop = true;
            _waveOut.DeviceNumber = deviceIndex;
            
            _waveOut.Init(_audioReader); 
            
            // Looping works by rewinding the reader to position 0 and calling Play again once the
            // player reports Stopped; the _shouldLoop check is what lets StopRingtone end the
            // cycle.
            _waveOut.PlaybackStopped += (s, e) => {
                if (_shouldLoop && _audioReader != null && _waveOut != null && _waveOut.PlaybackState == PlaybackState.Stopped)
                {
                    try
                    {
                        _logger.LogTrace("Looping ringtone");
                        _audioReader.Position = 0;
                        _waveOut.Play();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Error looping ringtone");
                    }
                }
            };
            _waveOut.Play();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error playing ringtone");
        }
    }

    public void StopRingtone()
    {
        // Cleared before Stop so that the PlaybackStopped event raised by stopping does not
        // restart playback.
        _shouldLoop = false;

        try
        {
            if (_waveOut is not null || _audioReader is not null)
            {
                _logger.LogInformation("Stopping ringtone");
            }

            if (_waveOut is not null)
            {
                _waveOut.Stop();
                _waveOut.Dispose();
                _waveOut = null;
            }
            if (_audioReader is not null)
            {
                _audioReader.Dispose();
                _audioReader = null;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error stopping ringtone");
        }
    }

    /// <summary>
    /// Devices are scanned in index order and the first exact ProductName match wins; for example,
    /// a name equal to device 2's name returns 2.
    /// </summary>
    private int GetDeviceIndex(string? deviceName)
    {
        if (string.IsNullOrEmpty(deviceName)) return -1;

        // Search output devices to find the index matching the given name
        for (int i = 0; i < WaveOut.DeviceCount; i++)
        {
            var capabilities = WaveOut.GetCapabilities(i);
            if (capabilities.ProductName == deviceName)
            {
                return i;
            }
        }

        return -1; 
    }

    public void Dispose()
    {
        StopRingtone();
    }
}
