/*
 * Captures 16 kHz, 16-bit mono audio from a named input device into a series of WAV files,
 * applying a noise gate and gain to each buffer before it is written. A timer only raises a flag
 * every five seconds; the next DataAvailable callback closes the current writer, opens a new
 * uniquely named file and then publishes the closed file's path through OnChunkReady. Start and
 * stop share one lock and the _isStarting, _isStopping and _stopRequestedDuringStart flags, so a
 * stop that arrives mid-start is deferred until the device is running. Teardown goes through
 * CompleteStop, usually from the recorder's RecordingStopped event, which disposes the writer and
 * recorder and publishes the final chunk.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using CallAgent.Core.Interfaces;
using Microsoft.Extensions.Logging;
using NAudio.Wave;
using Timer = System.Timers.Timer;

namespace CallAgent.UI.Services;

/// <summary>
/// Records 16 kHz mono PCM voice and periodically finalizes complete WAV files.
/// This service only owns capture and chunk I/O.
/// </summary>
public sealed class VoiceCaptureService : IVoiceCaptureService, IDisposable
{
    /// <summary>
    /// Samples whose absolute value is below this are zeroed; for example 800 and -999 become 0,
    /// while 1000 passes through.
    /// </summary>
    private const short NoiseGateThreshold = 1000;

    private readonly ILogger<VoiceCaptureService> _logger;
    private readonly object _sync = new();
    private readonly Timer _chunkTimer;

    private WaveInEvent? _waveIn;
    private WaveFileWriter? _waveWriter;
    private string? _currentFilePath;
    private string? _outputDirectory;
    /// <summary>
    /// Written by the timer thread without taking _sync and read inside the lock in
    /// OnDataAvailable.
    /// </summary>
    private volatile bool _shouldSwitchFile;
    private bool _isStopping;
    private bool _isStarting;
    /// <summary>
    /// Set by StopRecording while a start is in progress; the start sequence reads it once the
    /// device is running and stops instead of marking recording active.
    /// </summary>
    private bool _stopRequestedDuringStart;
    private bool _disposed;
    private float _gain = 1.0f;

    public bool IsRecording { get; private set; }

    public event Action<string>? OnChunkReady;

    public VoiceCaptureService(ILogger<VoiceCaptureService> logger)
    {
        _logger = logger;

        // Chunks are roughly five seconds long, since the switch waits for the next captured
        // buffer after the timer fires.
        _chunkTimer = new Timer(5000) { AutoReset = true };
        _chunkTimer.Elapsed += OnChunkTimerElapsed;
    }

    public void StartChunkedRecording(string deviceName, string outputDirectory, float gain = 1.0f)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceName);

        lock (_sync)
        {
            // A new start is refused until the previous stop has finished in CompleteStop, because
            // both runs would share the same writer and recorder fields.
            if (IsRecording || _isStopping || _isStarting)
            {
                throw new InvalidOperationException("Voice capture is already active, starting, or is still stopping.");
            }

            _isStarting = true;
            _stopRequestedDuringStart = false;
        }

        WaveInEvent? createdWaveIn = null;

        try
        {
            // Gain is clamped to 0.1 to 5.0; for example 10 becomes 5.0 and 0 becomes 0.1.
            float normalizedGain = Math.Clamp(gain, 0.1f, 5.0f);
            string fullOutputDirectory = Path.GetFullPath(outputDirectory);
            Directory.CreateDirectory(fullOutputDirectory);

            int deviceIndex = GetRecordingDeviceIndex(deviceName);
            if (deviceIndex < 0)
            {
                throw new InvalidOperationException(
                    "The selected recording device is not available: " + deviceName);
            }

            createdWaveIn = new WaveInEvent
            {
                DeviceNumber = deviceIndex,
                WaveFormat = new WaveFormat(16_000, 16, 1)
            };
            createdWaveIn.DataAvailable += OnDataAvailable;
            createdWaveIn.RecordingStopped += OnRecordingStopped;

            lock (_sync)
            {
                _outputDirectory = fullOutputDirectory;
                _gain = normalizedGain;
                _waveIn = createdWaveIn;
                // The first chunk file is opened before StartRecording so the very first buffer
                // already has a writer.
                StartNewChunkLocked();
                _shouldSwitchFile = false;
            }

            createdWaveIn.StartRecording();

            bool stopRequestedDuringStart;
            lock (_sync)
            {
                _isStarting = false;
                stopRequestedDuringStart = _stopRequestedDuringStart;
                _stopRequestedDuringStart = false;

                // When a stop was requested during startup, IsRecording is never set; the device
                // is stopped and its RecordingStopped event runs CompleteStop.
                if (stopRequestedDuringStart)
                {
                    _isStopping = true;
                }
                else
                {
                    IsRecording = true;
                    _chunkTimer.Start();
                }
            }

            if (stopRequestedDuringStart)
            {
                createdWaveIn.StopRecording();
            }
            else
            {
                _logger.LogInformation(
                    "Started chunked recording on device {DeviceName} with gain {Gain}",
                    deviceName,
                    normalizedGain);
            }

            // From here the recorder is owned by _waveIn and released by CompleteStop.
            createdWaveIn = null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start chunked recording");
            // Cleanup resets every flag so a later start is accepted, then the original exception
            // is rethrown.
            CleanupFailedStart(createdWaveIn);
            throw;
        }
    }

    private void OnChunkTimerElapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        _shouldSwitchFile = true;
    }

    private void StartNewChunkLocked()
    {
        if (_waveIn is null || string.IsNullOrWhiteSpace(_outputDirectory))
        {
            throw new InvalidOperationException("Voice capture is not initialized.");
        }

        string timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff");
        _currentFilePath = GetUniqueChunkPath(_outputDirectory, timestamp);
        _waveWriter = new WaveFileWriter(_currentFilePath, _waveIn.WaveFormat);
        _shouldSwitchFile = false;
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        string? completedChunkPath = null;

        try
        {
            lock (_sync)
            {
                if (!IsRecording || _waveWriter is null)
                {
                    return;
                }

                // The switch happens here, between buffers, so closing and opening writers stays
                // under the lock; the closed path is published only after the lock is released.
                if (_shouldSwitchFile)
                {
                    _waveWriter.Dispose();
                    _waveWriter = null;
                    completedChunkPath = _currentFilePath;
                    StartNewChunkLocked();
                }

                var writer = _waveWriter;
                if (writer is null)
                {
                    return;
                }

                ApplyGainAndNoiseGate(e.Buffer, e.BytesRecorded, _gain);
                writer.Write(e.Buffer, 0, e.BytesRecorded);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed while writing a voice-capture chunk");
            // A failed switch leaves no writer, so the recording is stopped rather than dropping
            // every later buffer while IsRecording still reports capture.
            if (_waveWriter is null)
            {
                StopRecording();
            }
        }

        if (!string.IsNullOrWhiteSpace(completedChunkPath))
        {
            PublishChunkReady(completedChunkPath);
        }
    }

    private static void ApplyGainAndNoiseGate(byte[] buffer, int bytesRecorded, float gain)
    {
        // A trailing odd byte is ignored; for example 7 recorded bytes give 6 processed bytes,
        // three samples.
        int pairedBytes = bytesRecorded - bytesRecorded % 2;
        for (int index = 0; index < pairedBytes; index += 2)
        {
            short sample = BitConverter.ToInt16(buffer, index);
            if (Math.Abs((int)sample) < NoiseGateThreshold)
            {
                sample = 0;
            }
            else if (Math.Abs(gain - 1.0f) > 0.01f)
            {
                // Gain is skipped when within 0.01 of 1; otherwise the product is clamped, so
                // 20000 with gain 2.0 gives 40000, stored as 32767.
                sample = (short)Math.Clamp((int)(sample * gain), short.MinValue, short.MaxValue);
            }

            // Written back in place, low byte first.
            buffer[index] = (byte)(sample & 0xff);
            buffer[index + 1] = (byte)((sample >> 8) & 0xff);
        }
    }

    public void StopRecording()
    {
        WaveInEvent? waveInToStop;
        lock (_sync)
        {
            // During a start only the request is recorded; the start sequence finishes the stop.
            if (_isStarting)
            {
                _stopRequestedDuringStart = true;
                return;
            }

            if (!IsRecording || _isStopping)
            {
                return;
            }

            _chunkTimer.Stop();
            IsRecording = false;
            _isStopping = true;
            waveInToStop = _waveIn;
        }

        // With no recorder no RecordingStopped event will arrive, so teardown is completed
        // directly.
        if (waveInToStop is null)
        {
            CompleteStop(null, null);
            return;
        }

        try
        {
            waveInToStop.StopRecording();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not stop chunked recording cleanly");
            // If stopping throws, the stopped event may not fire, so teardown is finished here
            // with the exception logged.
            CompleteStop(waveInToStop, ex);
        }
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        CompleteStop(sender as WaveInEvent, e.Exception);
    }

    private void CompleteStop(WaveInEvent? source, Exception? stopException)
    {
        WaveFileWriter? writerToDispose;
        string? lastChunkPath;
        WaveInEvent? recorderToDispose;

        lock (_sync)
        {
            recorderToDispose = _waveIn;
            // An event from a recorder that is no longer current is only disposed, leaving the
            // active session untouched.
            if (source is not null && recorderToDispose is not null && source != recorderToDispose)
            {
                source.Dispose();
                return;
            }

            writerToDispose = _waveWriter;
            lastChunkPath = _currentFilePath;
            _waveWriter = null;
            _currentFilePath = null;
            _waveIn = null;
            _shouldSwitchFile = false;
            IsRecording = false;
            _isStopping = false;
            _isStarting = false;
            _stopRequestedDuringStart = false;
        }

        // Disposal happens outside the lock; disposing the writer completes the WAV file before
        // its path is published.
        writerToDispose?.Dispose();
        recorderToDispose?.Dispose();

        if (stopException is not null)
        {
            _logger.LogWarning(stopException, "Chunked recording stopped with an audio error");
        }
        else
        {
            _logger.LogInformation("Stopped chunked recording");
        }

        // The last partial chunk is published only if its file exists.
        if (!string.IsNullOrWhiteSpace(lastChunkPath) && File.Exists(lastChunkPath))
        {
            PublishChunkReady(lastChunkPath);
        }
    }

    private void CleanupFailedStart(WaveInEvent? createdWaveIn)
    {
        WaveFileWriter? writerToDispose;

        lock (_sync)
        {
            _chunkTimer.Stop();
            writerToDispose = _waveWriter;
            _waveWriter = null;
            _currentFilePath = null;
            _waveIn = null;
            _shouldSwitchFile = false;
            _isStopping = false;
            _isStarting = false;
            _stopRequestedDuringStart = false;
            IsRecording = false;
        }

        writerToDispose?.Dispose();
        createdWaveIn?.Dispose();
    }

    private void PublishChunkReady(string filePath)
    {
        var handler = OnChunkReady;
        if (handler is null)
        {
            return;
        }

        // Each subscriber is called separately so one that throws is logged and the rest still
        // receive the path.
        foreach (Action<string> subscriber in handler.GetInvocationList())
        {
            try
            {
                subscriber(filePath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Voice chunk subscriber failed");
            }
        }
    }

    private static string GetUniqueChunkPath(string directory, string timestamp)
    {
        string primary = Path.Combine(directory, "chunk_" + timestamp + ".wav");
        if (!File.Exists(primary))
        {
            return primary;
        }

        // If chunk_<timestamp>.wav exists, suffixes _1 through _9999 are tried in order before
        // giving up with an IOException.
        for (int suffix = 1; suffix <= 9999; suffix++)
        {
            string candidate = Path.Combine(directory, $"chunk_{timestamp}_{suffix}.wav");
            if (!File.Exists(candidate))
            {
                return candidate;
            }
        }

        throw new IOException("Could not allocate a unique voice chunk filename.");
    }

    private static int GetRecordingDeviceIndex(string deviceName)
    {
        // The first input device whose ProductName matches exactly is chosen; no match returns -1.
        for (int index = 0; index < WaveIn.DeviceCount; index++)
        {
            var capabilities = WaveIn.GetCapabilities(index);
            if (capabilities.ProductName == deviceName)
            {
                return index;
            }
        }

        return -1;
    }

    public void Dispose()
    {
        // Repeat calls do nothing; the first call stops recording before unhooking and disposing
        // the timer.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        StopRecording();
        _chunkTimer.Elapsed -= OnChunkTimerElapsed;
        _chunkTimer.Dispose();
    }
}
