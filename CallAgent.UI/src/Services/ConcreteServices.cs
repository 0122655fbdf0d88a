/*
 * Defines an in-app notification record, a set of named audio-device choices, and a monitor that
 * polls the WaveOut and WaveIn device lists every two seconds. The monitor keeps a text snapshot
 * of both lists. It compares each fresh snapshot with the last one under a lock, and raises
 * DevicesChanged when they differ or when RefreshNow forces it. Subscribers run on the thread that
 * did the check, which for timer ticks is a thread-pool thread.
 */
using System;
using System.Linq;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Windows.Threading;
using NAudio.Wave;
using System.Threading;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using CallAgent.Core.Interfaces;
using CallAgent.Core.Models;
using CallAgent.Core.Updates;
using CallAgent.UI.ViewModels;
using System.Windows;
using System.Runtime.CompilerServices;

namespace CallAgent.UI.Services;

public class AppNotification
{
    public NotificationType Type { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public bool IsRead { get; set; }
}

public sealed record AudioDevicePreferences(
    string Ringtone,
    string AppSound,
    string CallOutput,
    string CallInput);

public sealed class AudioDeviceMonitor : IDisposable
{
    private readonly ILogger<AudioDeviceMonitor> _logger;
    private readonly System.Threading.Timer _timer;
    private readonly object _sync = new();
    private string _lastSnapshot;
    private int _isChecking;
    private bool _disposed;

    public event Action DevicesChanged;

    public AudioDeviceMonitor(ILogger<AudioDeviceMonitor> logger)
    {
        _logger = logger;
        // Taking the first snapshot here means a tick only notifies if the devices really change
        // after construction.
        _lastSnapshot = BuildSnapshot();
        _timer = new System.Threading.Timer(
            _ => CheckForChanges(),
            null,
            TimeSpan.FromSeconds(2),
            TimeSpan.FromSeconds(2));
    }

    public void RefreshNow()
    {
        CheckForChanges(forceNotification: true);
    }

    private void CheckForChanges(bool forceNotification = false)
    {
        // The exchange lets only one check run at a time. An overlapping timer tick, or a
        // RefreshNow call that arrives mid-check, returns at once without notifying.
        if (_disposed || Interlocked.Exchange(ref _isChecking, 1) != 0)
            return;

        try
        {
            var snapshot = BuildSnapshot();
            var changed = false;
            lock (_sync)
            {
                changed = !string.Equals(snapshot, _lastSnapshot, StringComparison.Ordinal);
                if (changed)
                    _lastSnapshot = snapshot;
            }

            if (changed || forceNotification)
            {
                _logger.LogDebug("Audio device topology changed; refreshing explicit device selections");
                PublishDevicesChanged();
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not poll audio device topology");
        }
        finally
        {
            Volatile.Write(ref _isChecking, 0);
        }
    }

    private static string BuildSnapshot()
    {
        // Each entry carries kind, index and product name, for example "O:0:Speakers|I:0:Mic", so
        // a device that moves to another index or is renamed also counts as a change.
        var output = Enumerable.Range(0, WaveOut.DeviceCount)
            .Select(i => $"O:{i}:{WaveOut.GetCapabilities(i).ProductName}");
        var input = Enumerable.Range(0, WaveIn.DeviceCount)
            .Select(i => $"I:{i}:{WaveIn.GetCapabilities(i).ProductName}");
        return string.Join("|", output.Concat(input));
    }

    private void PublishDevicesChanged()
    {
        var handlers = DevicesChanged;
        if (handlers == null)
            return;

        // Each subscriber is called on its own, so one that throws is logged and the rest still
        // run.
        foreach (Action subscriber in handlers.GetInvocationList())
        {
            try
            {
                subscriber();
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Audio device change subscriber failed");
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _timer.Dispose();
    }
}
