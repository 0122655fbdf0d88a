/*
 * Plays audio files on a named output device, records a named input device to a WAV file, routes
 * live call audio from an input device to an output device with gain and an optional noise gate,
 * and uses a bundled FFmpeg to read durations and convert files. Playback start runs in two
 * stages: the file and device are opened off the calling thread, then the result is published
 * under _playbackSync only if no newer PlayAsync or Stop has moved _playbackGeneration on.
 * Recording and call audio each keep their own device objects, which their stop methods detach and
 * release. Dispose stops all three pipelines.
 */
using CallAgent.Core.Interfaces;
using NAudio.Wave;
using NAudio.Vorbis;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace CallAgent.UI.Services
{
    /// <summary>
    /// Playback fields are only swapped while holding _playbackSync; the recording and call-audio
    /// fields are read and cleared directly by their start and stop methods and device callbacks.
    /// </summary>
    public class AudioService : IAudioService, IDisposable
    {
        private readonly ILogger<AudioService> _logger;
        /// <summary>
        /// Output device of the current playback, always set and cleared together with
        /// _audioReader; null when nothing is playing.
        /// </summary>
        private WaveOutEvent? _waveOut;
        /// <summary>
        /// Reader feeding _waveOut; CurrentPosition and TotalTime fall back to zero while it is
        /// null.
        /// </summary>
        private WaveStream? _audioReader;
        /// <summary>
        /// Input device of the current recording; it stays set after StopRecording until that
        /// input's RecordingStopped handler clears it.
        /// </summary>
        private WaveInEvent? _waveIn;
        private WaveFileWriter? _waveWriter;

        /// <summary>
        /// Live call routing pair; IsCallAudioActive is true while either one is set.
        /// </summary>
        private WaveInEvent? _callInputWaveIn;
        private WaveOutEvent? _callOutputWaveOut;
        private readonly object _playbackSync = new();
        /// <summary>
        /// Raised by every PlayAsync and every public Stop, so a pending start or a stop event that
        /// carries an older value knows it has been superseded. Example: PlayAsync A takes 1,
        /// PlayAsync B takes 2 while A is still loading; A then sees 1 != 2 and discards its reader
        /// and output.
        /// </summary>
        private int _playbackGeneration;

        public AudioService(ILogger<AudioService> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Set true only after Play succeeds under the lock; cleared by Stop, by the stop event of
        /// the current playback, or by a failed start that is still the latest.
        /// </summary>
        public bool IsPlaying { get; private set; }
        public bool IsCallAudioActive => _callInputWaveIn != null || _callOutputWaveOut != null;
        public bool IsRecording { get; private set; }
        public TimeSpan CurrentPosition => _audioReader?.CurrentTime ?? TimeSpan.Zero;
        public TimeSpan TotalTime => _audioReader?.TotalTime ?? TimeSpan.Zero;
        /// <summary>
        /// Raised only when the current playback ends by itself or with a device error, not after
        /// Stop or after a newer PlayAsync replaced it.
        /// </summary>
        public event Action? PlaybackStopped;

        /// <summary>
        /// Names come in device-index order, the same order GetDeviceIndex searches, so any name
        /// returned here can be passed to PlayAsync or StartCallAudio; if two devices share a name,
        /// the lower index is used.
        /// </summary>
        public List<string> GetAvailablePlaybackDevices()
        {
            var devices = new List<string>();
            for (int i = 0; i < WaveOut.DeviceCount; i++)
            {
                var caps = WaveOut.GetCapabilities(i);
                devices.Add(caps.ProductName);
            }
            return devices;
        }

        /// <summary>
        /// Recording-side counterpart of GetAvailablePlaybackDevices, matched by
        /// GetRecordingDeviceIndex.
        /// </summary>
        public List<string> GetAvailableRecordingDevices()
        {
            var devices = new List<string>();
            for (int i = 0; i < WaveIn.DeviceCount; i++)
            {
                var caps = WaveIn.GetCapabilities(i);
                devices.Add(caps.ProductName);
            }
            return devices;
        }

        /// <summary>
        /// Throws for blank arguments, a missing file, or a load or device failure; returns
        /// normally without playing if a newer PlayAsync or Stop ran while the file was loading.
        /// </summary>
        public async Task PlayAsync(string filePath, string deviceName, float volume)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
            ArgumentException.ThrowIfNullOrWhiteSpace(deviceName);

            if (!File.Exists(filePath))
                throw new FileNotFoundException("Audio file was not found.", filePath);

            // The generation is taken before the old playback is stopped, and the stop is told not
            // to raise it again; raising it twice would make this call's own value stale and it
            // would discard its own playback.
            int generation = Interlocked.Increment(ref _playbackGeneration);
            StopPlaybackResources(invalidatePendingStart: false);

            _logger.LogInformation(
                "Playing audio file {FileName} on device {DeviceName}",
                Path.GetFileName(filePath),
                deviceName);

            WaveStream? reader = null;
            WaveOutEvent? waveOut = null;

            // CreatePlayback opens the file and device on the thread pool; the continuation is not
            // tied to the caller's context.
            try
            {
                (reader, waveOut) = await Task.Run(() => CreatePlayback(filePath, deviceName, volume))
                    .ConfigureAwait(false);

                // The lock makes the generation check and the field assignment one step relative
                // to StopPlaybackResources and HandlePlaybackStopped.
                lock (_playbackSync)
                {
                    // Superseded while loading: the new objects are released and the shared fields
                    // are left to whoever now owns them.
                    if (generation != Volatile.Read(ref _playbackGeneration))
                    {
                        waveOut.Dispose();
                        reader.Dispose();
                        return;
                    }

                    // The handler is given this exact output object so HandlePlaybackStopped can
                    // tell whether the event comes from the playback currently held in _waveOut.
                    var capturedWaveOut = waveOut;
                    waveOut.PlaybackStopped += (_, args) =>
                        HandlePlaybackStopped(capturedWaveOut, generation, filePath, args.Exception);

                    _audioReader = reader;
                    _waveOut = waveOut;
                    waveOut.Play();
                    IsPlaying = true;
                    // Ownership has moved to the fields; clearing the locals keeps the catch block
                    // from disposing objects that are now in use.
                    reader = null;
                    waveOut = null;
                }
            }
            catch (Exception ex)
            {
                // Only objects this call still owns are disposed here.
                waveOut?.Dispose();
                reader?.Dispose();
                _logger.LogError(ex, "AudioService PlayAsync error for {FileName}", Path.GetFileName(filePath));
                // A failed attempt that is no longer the latest leaves IsPlaying alone, so it
                // cannot clear the flag of a newer playback.
                if (generation == Volatile.Read(ref _playbackGeneration))
                    IsPlaying = false;
                throw;
            }
        }

        /// <summary>
        /// Chooses a reader by extension: .ogg and .oga try the Vorbis reader and then Media
        /// Foundation; other files use AudioFileReader. Any failure in that block falls through to
        /// the outer Media Foundation fallback, so for Ogg files Media Foundation may be tried
        /// twice. The caller owns both returned objects.
        /// </summary>
        private (WaveStream Reader, WaveOutEvent WaveOut) CreatePlayback(
            string filePath,
            string deviceName,
            float volume)
        {
            WaveStream reader;
            try
            {
                if (filePath.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase) ||
                    filePath.EndsWith(".oga", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        reader = new VorbisWaveReader(filePath);
                    }
                    catch (Exception vorbisEx)
                    {
                        _logger.LogDebug(vorbisEx,
                            "VorbisWaveReader failed for {FileName}, trying MediaFoundationReader",
                            Path.GetFileName(filePath));
                        // WaveChannel32 gives the Media Foundation stream a 32-bit float output
                        // and a WaveStream type that fits the shared reader field; without padding
                        // it ends with the file, so playback stops.
                        reader = new WaveChannel32(new MediaFoundationReader(filePath)) { PadWithZeroes = false };
                    }
                }
                else
                {
                    reader = new AudioFileReader(filePath);
                }
            }
            catch (Exception loadEx)
            {
                _logger.LogDebug(loadEx,
                    "Failed to load audio with primary reader, trying MediaFoundationReader fallback for {FileName}",
                    Path.GetFileName(filePath));
                // If this fallback also throws, the exception reaches PlayAsync, which logs it and
                // rethrows.
                reader = new WaveChannel32(new MediaFoundationReader(filePath)) { PadWithZeroes = false };
            }

            try
            {
                // The device is matched by exact product name; -1 means no match.
                int deviceNumber = GetDeviceIndex(deviceName);
                if (deviceNumber < 0)
                    throw new InvalidOperationException($"The selected playback device is not available: {deviceName}");

                // Volume is clamped to 0..1, so 1.4 becomes 1.0 and -0.2 becomes 0.
                var waveOut = new WaveOutEvent
                {
                    DeviceNumber = deviceNumber,
                    Volume = Math.Clamp(volume, 0f, 1f)
                };
                waveOut.Init(reader);
                return (reader, waveOut);
            }
            catch
            {
                // The caller only receives the reader on success, so it is released here before
                // the exception propagates.
                reader.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Both checks must pass under the lock. Example: playback started with generation 3; Stop
        /// raises it to 4 and clears _waveOut, so the stop event that follows carries 3, is
        /// ignored, and subscribers are not told.
        /// </summary>
        private void HandlePlaybackStopped(
            WaveOutEvent source,
            int generation,
            string filePath,
            Exception? playbackException)
        {
            bool belongsToCurrentPlayback = false;
            lock (_playbackSync)
            {
                if (generation == Volatile.Read(ref _playbackGeneration) && ReferenceEquals(_waveOut, source))
                {
                    IsPlaying = false;
                    belongsToCurrentPlayback = true;
                }
            }

            // Logging and notification happen after the lock is released, so subscribers run
            // without _playbackSync held.
            if (!belongsToCurrentPlayback)
                return;

            if (playbackException is not null)
            {
                _logger.LogWarning(
                    playbackException,
                    "Playback stopped with an error for {FileName}",
                    Path.GetFileName(filePath));
            }
            else
            {
                _logger.LogInformation("Playback stopped for {FileName}", Path.GetFileName(filePath));
            }

            PublishPlaybackStopped();
        }

        /// <summary>
        /// The delegate is copied to a local before use; each subscriber is called on its own, and
        /// one that throws is logged without keeping the rest from running.
        /// </summary>
        private void PublishPlaybackStopped()
        {
            var subscribers = PlaybackStopped;
            if (subscribers is null)
                return;

            foreach (Action subscriber in subscribers.GetInvocationList())
            {
                try
                {
                    subscriber();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "PlaybackStopped subscriber failed");
                }
            }
        }

        /// <summary>
        /// The public stop raises the generation, so a PlayAsync that is still loading discards its
        /// result instead of starting.
        /// </summary>
        public void Stop()
        {
            StopPlaybackResources(invalidatePendingStart: true);
        }

        /// <summary>
        /// The fields are detached under the lock and the devices are stopped and released after
        /// it; because the fields are already null, a stop event raised by this output fails the
        /// reference check in HandlePlaybackStopped.
        /// </summary>
        private void StopPlaybackResources(bool invalidatePendingStart)
        {
            if (invalidatePendingStart)
                Interlocked.Increment(ref _playbackGeneration);

            WaveOutEvent? waveOut;
            WaveStream? reader;
            lock (_playbackSync)
            {
                if (IsPlaying)
                    _logger.LogInformation("Stopping audio playback");

                IsPlaying = false;
                waveOut = _waveOut;
                reader = _audioReader;
                _waveOut = null;
                _audioReader = null;
            }

            if (waveOut is not null)
            {
                // A failed Stop is only logged, and Dispose still runs.
                try { waveOut.Stop(); }
                catch (Exception ex) { _logger.LogDebug(ex, "Could not stop audio output cleanly"); }
                waveOut.Dispose();
            }

            // The reader is released after the output that reads from it.
            reader?.Dispose();
        }

        /// <summary>
        /// Stops any earlier recording, then captures 44.1 kHz mono 16-bit PCM from the named
        /// device into a WAV file at filePath. On failure, partly built objects are released, the
        /// fields are cleared, and the exception is rethrown.
        /// </summary>
        public void StartRecording(string filePath, string deviceName)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
            ArgumentException.ThrowIfNullOrWhiteSpace(deviceName);

            // Stop any existing recording first.
            StopRecording();

            _logger.LogInformation(
                "Starting audio recording to {FileName} using device {DeviceName}",
                Path.GetFileName(filePath),
                deviceName);

            WaveInEvent? newWaveIn = null;
            WaveFileWriter? newWriter = null;
            try
            {
                int deviceNumber = GetRecordingDeviceIndex(deviceName);

                if (deviceNumber < 0)
                    throw new InvalidOperationException($"The selected recording device is not available: {deviceName}");

                newWaveIn = new WaveInEvent
                {
                    DeviceNumber = deviceNumber,
                    WaveFormat = new WaveFormat(44100, 1)
                };

                // The writer uses the input's format, so the WAV header matches the bytes written
                // by DataAvailable.
                newWriter = new WaveFileWriter(filePath, newWaveIn.WaveFormat);

                var capturedWaveIn = newWaveIn;
                var capturedWriter = newWriter;
                // Each callback writes only BytesRecorded bytes; a failed write is logged and
                // capture continues.
                newWaveIn.DataAvailable += (_, args) =>
                {
                    try { capturedWriter.Write(args.Buffer, 0, args.BytesRecorded); }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Could not write an audio recording buffer");
                    }
                };
                newWaveIn.RecordingStopped += (_, args) =>
                {
                    if (args.Exception is not null)
                    {
                        _logger.LogWarning(
                            args.Exception,
                            "Audio recording stopped with an error for {FileName}",
                            Path.GetFileName(filePath));
                    }
                    else
                    {
                        _logger.LogInformation(
                            "Recording stopped for {FileName}",
                            Path.GetFileName(filePath));
                    }

                    // Dispose this recording's writer and input regardless of whether this event belongs to the latest recording; only clear shared state if it still owns it.
                    capturedWriter.Dispose();
                    capturedWaveIn.Dispose();
                    // Example: StartRecording B calls StopRecording on recording A, then installs
                    // its own input; when A's stop event arrives later, _waveIn holds B's input,
                    // so B's fields and IsRecording stay as they are.
                    if (ReferenceEquals(_waveIn, capturedWaveIn))
                    {
                        _waveIn = null;
                        _waveWriter = null;
                        IsRecording = false;
                    }
                };

                // The fields are set before capture starts, so a RecordingStopped raised by this
                // input matches _waveIn and clears them.
                _waveIn = newWaveIn;
                _waveWriter = newWriter;
                newWaveIn.StartRecording();
                IsRecording = true;
                // The fields now own these objects, so the catch block must not release them.
                newWaveIn = null;
                newWriter = null;
            }
            catch (Exception ex)
            {
                // Also covers StartRecording failing after the fields were set, so no half-started
                // recording stays referenced.
                newWriter?.Dispose();
                newWaveIn?.Dispose();
                _waveIn = null;
                _waveWriter = null;
                _logger.LogError(ex, "AudioService StartRecording error for {FileName}", Path.GetFileName(filePath));
                IsRecording = false;
                throw;
            }
        }

        /// <summary>
        /// Only asks the input to stop and clears IsRecording at once; the writer and input are
        /// released later by that input's RecordingStopped handler. With no recording active, it
        /// just clears the flag.
        /// </summary>
        public void StopRecording()
        {
            var capturedWaveIn = _waveIn;
            if (capturedWaveIn is null)
            {
                IsRecording = false;
                return;
            }

            if (IsRecording)
                _logger.LogInformation("Stopping audio recording");

            IsRecording = false;
            try
            {
                // If stopping throws, the stop event may never arrive, so the catch releases the
                // writer and input itself.
                capturedWaveIn.StopRecording();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not stop audio recording cleanly");
                if (ReferenceEquals(_waveIn, capturedWaveIn))
                {
                    _waveIn = null;
                    _waveWriter?.Dispose();
                    _waveWriter = null;
                }
                capturedWaveIn.Dispose();
            }
        }

        /// <summary>
        /// If either device name is not found, it logs a warning and returns without throwing,
        /// leaving IsCallAudioActive false. Otherwise input buffers get gain and an optional
        /// dead-zone gate applied in place, then go into a buffered provider that the output device
        /// plays. Any other failure tears the routing down and rethrows.
        /// </summary>
        public void StartCallAudio(string inputDevice, string outputDevice, float inputVolume, float outputVolume, bool applyNoiseReduction)
        {
            // Ensure no existing call audio is active
            StopCallAudio();

            _logger.LogInformation("Starting call audio routing. Input: {InputDevice}, Output: {OutputDevice}", inputDevice, outputDevice);

            try
            {
                int inputIdx = GetRecordingDeviceIndex(inputDevice);
                int outputIdx = GetDeviceIndex(outputDevice);

                if (inputIdx == -1 || outputIdx == -1)
                {
                    _logger.LogWarning("Failed to start call audio: input or output device was not found");
                    return;
                }

                var waveFormat = new WaveFormat(8000, 16, 1); // 8kHz, 16-bit, Mono (Standard for telephony)

                // Input gain may amplify up to 5x, so 7 becomes 5; output volume stays within
                // WaveOutEvent's 0..1 range.
                var safeInputVolume = Math.Clamp(inputVolume, 0f, 5f);
                var safeOutputVolume = Math.Clamp(outputVolume, 0f, 1f);

                // 20 ms at 8000 Hz, 16-bit mono is 160 samples, or 320 bytes per callback.
                var newWaveIn = new WaveInEvent
                {
                    DeviceNumber = inputIdx,
                    WaveFormat = waveFormat,
                    BufferMilliseconds = 20
                };

                // The provider holds 500 ms, or 8000 bytes, of audio; when it is full, new samples
                // are dropped instead of raising an error, so the delay cannot grow past that.
                var buffer = new BufferedWaveProvider(newWaveIn.WaveFormat, TimeSpan.FromMilliseconds(500))
                {
                    DiscardOnBufferOverflow = true
                };

                newWaveIn.DataAvailable += (s, e) =>
                {
                    try
                    {
                        // The length is rounded down to whole 16-bit samples, so 321 recorded
                        // bytes are processed as 320.
                        int bytesToProcess = e.BytesRecorded - (e.BytesRecorded % 2);
                        for (int i = 0; i < bytesToProcess; i += 2)
                        {
                            short sample = BitConverter.ToInt16(e.Buffer, i);
                            // Gain is applied, truncated to an int, then clamped to the 16-bit
                            // range: 10000 × 5 = 50000, which becomes 32767. When the gate is on,
                            // a result whose magnitude is below 450 becomes silence.
                            int processedSample = (int)(sample * safeInputVolume);
                            processedSample = Math.Clamp(processedSample, short.MinValue, short.MaxValue);

                            // Simple Dead-zone Noise Reduction
                            if (applyNoiseReduction && Math.Abs(processedSample) < 450)
                            {
                                processedSample = 0;
                            }

                            // Written back low byte first, the layout BitConverter.ToInt16 read on
                            // a little-endian machine; -2 becomes 0xFE then 0xFF.
                            e.Buffer[i] = (byte)(processedSample & 0xFF);
                            e.Buffer[i + 1] = (byte)((processedSample >> 8) & 0xFF);
                        }
                        // Only the even-length processed part is queued for output.
                        buffer.AddSamples(e.Buffer, 0, bytesToProcess);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Call-audio input callback failed");
                    }
                };

                var newWaveOut = new WaveOutEvent
                {
                    DeviceNumber = outputIdx,
                    BufferMilliseconds = 50, // two buffers: 100 ms latency
                    Volume = safeOutputVolume
                };
                newWaveOut.Init(buffer);

                // The fields are set before starting, so if StartRecording or Play throws,
                // StopCallAudio in the catch finds both objects and releases them.
                _callInputWaveIn = newWaveIn;
                _callOutputWaveOut = newWaveOut;

                _callInputWaveIn.StartRecording();
                _callOutputWaveOut.Play();

                _logger.LogInformation("Call audio routing started successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "AudioService StartCallAudio error");
                StopCallAudio();
                throw;
            }
        }

        /// <summary>
        /// The fields are cleared first, so IsCallAudioActive turns false at once and a repeated
        /// call finds nothing. Each stop and dispose has its own try, so one failing step does not
        /// skip the rest.
        /// </summary>
        public void StopCallAudio()
        {
            WaveInEvent? capturedInput = _callInputWaveIn;
            WaveOutEvent? capturedOutput = _callOutputWaveOut;
            _callInputWaveIn = null;
            _callOutputWaveOut = null;

            if (capturedInput is not null || capturedOutput is not null)
                _logger.LogInformation("Stopping call audio routing");

            if (capturedInput is not null)
            {
                try { capturedInput.StopRecording(); }
                catch (Exception ex) { _logger.LogDebug(ex, "Could not stop call-audio input cleanly"); }
                try { capturedInput.Dispose(); }
                catch (Exception ex) { _logger.LogDebug(ex, "Could not dispose call-audio input cleanly"); }
            }

            if (capturedOutput is not null)
            {
                try { capturedOutput.Stop(); }
                catch (Exception ex) { _logger.LogDebug(ex, "Could not stop call-audio output cleanly"); }
                try { capturedOutput.Dispose(); }
                catch (Exception ex) { _logger.LogDebug(ex, "Could not dispose call-audio output cleanly"); }
            }
        }

        /// <summary>
        /// Returns "mm:ss". It tries a reader chosen by extension, then Media Foundation if the
        /// duration is still zero, then FFmpeg. Any exception that escapes this chain leads to one
        /// more FFmpeg attempt, then "00:00".
        /// </summary>
        public string GetDuration(string filePath)
        {
            try
            {
                if (filePath.EndsWith(".amr", StringComparison.OrdinalIgnoreCase))
                {
                    // AMR durations are not read; return a placeholder.
                    return "--:--";
                }

                // Zero means "not found yet" and triggers the fallbacks below.
                TimeSpan duration = TimeSpan.Zero;

                if (filePath.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase) ||
                    filePath.EndsWith(".oga", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        using var reader = new VorbisWaveReader(filePath);
                        duration = reader.TotalTime;
                        _logger.LogDebug("VorbisWaveReader got duration {Duration} for {FileName}", duration, Path.GetFileName(filePath));
                    }
                    catch (Exception ex) { _logger.LogDebug("VorbisWaveReader failed for {FileName}: {Message}. Trying fallbacks.", Path.GetFileName(filePath), ex.Message); }
                }
                else if (filePath.EndsWith(".m4a", StringComparison.OrdinalIgnoreCase) ||
                         filePath.EndsWith(".aac", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        using var reader = new MediaFoundationReader(filePath);
                        duration = reader.TotalTime;
                    }
                    catch (Exception ex) { _logger.LogDebug("MediaFoundationReader failed for {FileName}: {Message}", Path.GetFileName(filePath), ex.Message); }
                }
                else
                {
                    // Standard WAV / MP3 / others via AudioFileReader
                    try
                    {
                        using var reader = new AudioFileReader(filePath);
                        duration = reader.TotalTime;
                    }
                    catch (Exception ex) { _logger.LogDebug("AudioFileReader failed for {FileName}: {Message}", Path.GetFileName(filePath), ex.Message); }
                }

                // Try MediaFoundation as a generic fallback if the duration is still zero
                if (duration.TotalSeconds <= 0)
                {
                    try
                    {
                        using var reader = new MediaFoundationReader(filePath);
                        duration = reader.TotalTime;
                        _logger.LogDebug("MediaFoundationReader fallback got duration {Duration} for {FileName}", duration, Path.GetFileName(filePath));
                    }
                    catch (Exception mfEx)
                    {
                        _logger.LogDebug(mfEx, "MediaFoundation duration fallback failed for {FileName}", Path.GetFileName(filePath));
                    }
                }

                // Final fallback: Use FFmpeg to probe duration
                if (duration.TotalSeconds <= 0)
                {
                    // FFmpeg's result is already formatted and is returned as is.
                    var ffmpegDuration = GetDurationWithFFmpeg(filePath);
                    if (ffmpegDuration != null)
                    {
                        _logger.LogDebug("FFmpeg fallback got duration {Duration} for {FileName}", ffmpegDuration, Path.GetFileName(filePath));
                        return ffmpegDuration;
                    }
                }

                // Only the minutes component is shown, so a file of 1:05:30 is reported as
                // "05:30".
                return duration.ToString(@"mm\:ss");
            }
            catch (Exception ex)
            {
                _logger.LogDebug("Failed to get duration for {FileName} using primary method: {Message}. trying final FFmpeg fallback", Path.GetFileName(filePath), ex.Message);

                // Final fallback: Use FFmpeg to probe duration
                var ffmpegDuration = GetDurationWithFFmpeg(filePath);
                if (ffmpegDuration != null)
                    return ffmpegDuration;

                return "00:00";
            }
        }

        /// <summary>
        /// Runs the bundled ffmpeg with an input and no output, so it prints the input's details to
        /// stderr and exits; the exit code is ignored and only the Duration line is parsed. Returns
        /// null if the executable is missing, on timeout, on no match, on a parse failure, or on
        /// any exception.
        /// </summary>
        private string? GetDurationWithFFmpeg(string filePath)
        {
            try
            {
                var path = FfmpegLocator.TryGetBundledPath();
                if (path is null)
                {
                    _logger.LogDebug("Bundled FFmpeg is not available; skipping duration fallback");
                    return null;
                }
                _logger.LogDebug("Attempting FFmpeg duration extraction using bundled executable");

                var startInfo = new ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true
                };
                startInfo.ArgumentList.Add("-i");
                startInfo.ArgumentList.Add(filePath);
                startInfo.ArgumentList.Add("-hide_banner");

                using (var process = Process.Start(startInfo))
                {
                    if (process != null)
                    {
                        // Read stderr asynchronously to avoid deadlocks with WaitForExit
                        var errorReadTask = process.StandardError.ReadToEndAsync();

                        // After 10 seconds the process tree is killed and no duration is returned.
                        if (!process.WaitForExit(10000)) // 10s timeout
                        {
                            TryKillProcess(process);
                            _logger.LogWarning("FFmpeg duration probe timed out for {FileName}", Path.GetFileName(filePath));
                            return null;
                        }

                        // The process has exited, so this blocking wait only collects the rest of
                        // stderr.
                        var output = errorReadTask.GetAwaiter().GetResult();
                        _logger.LogTrace("FFmpeg output for {FileName}: {Output}", Path.GetFileName(filePath), TruncateProcessOutput(output));

                        // Look for "Duration: 00:00:00.00" in the output
                        var match = System.Text.RegularExpressions.Regex.Match(output, @"Duration: (\d{2}:\d{2}:\d{2}\.\d{2})");
                        // The pattern needs two-digit hours, minutes, seconds and hundredths:
                        // "Duration: 00:03:07.52" parses as 3 min 7.52 s and is returned as
                        // "03:07"; a "Duration: N/A" line does not match.
                        if (match.Success)
                        {
                            if (TimeSpan.TryParse(match.Groups[1].Value, out var duration))
                            {
                                _logger.LogDebug("FFmpeg got duration {Duration} for {FileName}", duration, Path.GetFileName(filePath));
                                return duration.ToString(@"mm\:ss");
                            }
                        }
                        else
                        {
                            _logger.LogDebug("FFmpeg could not find duration in output for {FileName}", Path.GetFileName(filePath));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "FFmpeg duration fallback failed for {FileName}", Path.GetFileName(filePath));
            }

            return null;
        }

        /// <summary>
        /// Converts to 8 kHz mono AMR at 12.2k with a speech-band filter and loudness
        /// normalisation, and returns the new path or null. Every failure, including a missing
        /// ffmpeg or a timeout, is logged and returns null instead of throwing.
        /// </summary>
        public async Task<string?> ConvertToAmrAsync(string inputPath)
        {
            try
            {
                var path = FfmpegLocator.TryGetBundledPath();
                if (path is null)
                {
                    _logger.LogWarning("AMR conversion requested but bundled ffmpeg.exe is missing");
                    return null;
                }

                // "call.wav" becomes "call.amr", or "call (1).amr" if that name is taken.
                var targetPath = GetUniqueOutputPath(Path.ChangeExtension(inputPath, ".amr"));

                var startInfo = new ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true // Capture error for logging if needed
                };
                // Combine highpass and lowpass into one filter chain for better standard 8kHz AMR-NB speech clarity
                startInfo.ArgumentList.Add("-i");
                startInfo.ArgumentList.Add(inputPath);
                startInfo.ArgumentList.Add("-ar");
                startInfo.ArgumentList.Add("8000");
                startInfo.ArgumentList.Add("-ac");
                startInfo.ArgumentList.Add("1");
                startInfo.ArgumentList.Add("-ab");
                startInfo.ArgumentList.Add("12.2k");
                startInfo.ArgumentList.Add("-af");
                startInfo.ArgumentList.Add("highpass=f=300,lowpass=f=3400,loudnorm=I=-16:TP=-1.5:LRA=11");
                // -n makes ffmpeg fail rather than overwrite if a file appears at the target after
                // the name was chosen.
                startInfo.ArgumentList.Add("-n");
                startInfo.ArgumentList.Add(targetPath);

                using var process = Process.Start(startInfo);
                if (process == null) return null;

                // Stderr reading starts before the wait, so ffmpeg cannot stall on a full pipe
                // while the method waits for it to exit.
                var errorTask = process.StandardError.ReadToEndAsync();
                // The wait is limited to two minutes.
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromMinutes(2));

                try
                {
                    await process.WaitForExitAsync(timeoutCts.Token);
                }
                catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
                {
                    // On timeout the process tree is killed and any partial output is deleted.
                    TryKillProcess(process);
                    TryDeleteFile(targetPath);
                    _logger.LogWarning("FFmpeg operation timed out for {FileName}", Path.GetFileName(inputPath));
                    return null;
                }

                var error = await errorTask;

                if (process.ExitCode != 0)
                {
                    _logger.LogWarning("FFmpeg AMR conversion failed with exit code {ExitCode}: {Error}", process.ExitCode, TruncateProcessOutput(error));
                    return null;
                }

                // An exit code of 0 with no output file still returns null.
                return File.Exists(targetPath) ? targetPath : null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "AMR conversion failed for {FileName}", Path.GetFileName(inputPath));
                return null;
            }
        }

        /// <summary>
        /// Same pipeline as ConvertToAmrAsync but writes 8 kHz mono WAV with no bitrate option;
        /// returns the new path, or null on any failure.
        /// </summary>
        public async Task<string?> OptimizeForPlaybackAsync(string inputPath)
        {
            try
            {
                var path = FfmpegLocator.TryGetBundledPath();
                if (path is null)
                {
                    _logger.LogWarning("Audio optimization requested but bundled ffmpeg.exe is missing");
                    return null;
                }

                // "C:\rec\a.mp3" gives "C:\rec\a_optimized.wav"; a path with no directory part
                // yields a target relative to the current directory.
                var directory = Path.GetDirectoryName(inputPath) ?? string.Empty;
                var nameWithoutExt = Path.GetFileNameWithoutExtension(inputPath);
                var targetPath = GetUniqueOutputPath(Path.Combine(directory, nameWithoutExt + "_optimized.wav"));

                var argsList = new List<string>
                {
                    "-i",
                    inputPath,
                    "-ar", "8000",
                    "-ac", "1",
                    "-af", "highpass=f=300,lowpass=f=3400,loudnorm=I=-16:TP=-1.5:LRA=11",
                    "-n",
                    targetPath
                };

                var startInfo = new ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true
                };
                foreach (var arg in argsList)
                {
                    startInfo.ArgumentList.Add(arg);
                }

                using var process = Process.Start(startInfo);
                if (process == null) return null;

                var errorTask = process.StandardError.ReadToEndAsync();
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromMinutes(2));

                try
                {
                    await process.WaitForExitAsync(timeoutCts.Token);
                }
                catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
                {
                    TryKillProcess(process);
                    TryDeleteFile(targetPath);
                    _logger.LogWarning("FFmpeg operation timed out for {FileName}", Path.GetFileName(inputPath));
                    return null;
                }

                var error = await errorTask;

                if (process.ExitCode != 0)
                {
                    _logger.LogWarning("FFmpeg optimization failed with exit code {ExitCode}: {Error}", process.ExitCode, TruncateProcessOutput(error));
                    return null;
                }

                return File.Exists(targetPath) ? targetPath : null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Audio optimization failed for {FileName}", Path.GetFileName(inputPath));
                return null;
            }
        }

        /// <summary>
        /// Returns the desired path if it is free, otherwise the first free name from " (1)" to "
        /// (9999)". It throws IOException when all are taken, or InvalidOperationException for a
        /// root path; the conversion methods turn both into null.
        /// </summary>
        private static string GetUniqueOutputPath(string desiredPath)
        {
            if (!File.Exists(desiredPath))
                return desiredPath;

            string directory = Path.GetDirectoryName(desiredPath) ?? throw new InvalidOperationException("Output directory is unavailable.");
            string baseName = Path.GetFileNameWithoutExtension(desiredPath);
            string extension = Path.GetExtension(desiredPath);
            for (int index = 1; index <= 9999; index++)
            {
                string candidate = Path.Combine(directory, $"{baseName} ({index}){extension}");
                if (!File.Exists(candidate))
                    return candidate;
            }
            throw new IOException("Could not allocate a unique output filename.");
        }

        /// <summary>
        /// The whole process tree is killed, so any child processes are ended too.
        /// </summary>
        private static void TryKillProcess(Process process)
        {
            try
            {
                if (!process.HasExited)
                    process.Kill(entireProcessTree: true);
            }
            catch (Exception)
            {
                // The process may have exited between the HasExited check and Kill().
            }
        }

        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception)
            {
                // Cleanup must not hide the original timeout/conversion failure.
            }
        }

        /// <summary>
        /// Newlines become spaces so the log entry stays on one line; null or blank input gives an
        /// empty string, and 1500 characters are cut to the first 1000 plus "...".
        /// </summary>
        private static string TruncateProcessOutput(string? value, int maxLength = 1000)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            var normalized = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
            return normalized.Length <= maxLength
                ? normalized
                : normalized[..maxLength] + "...";
        }

        /// <summary>
        /// Exact, case-sensitive match on product name; the first matching index wins, and -1 means
        /// none.
        /// </summary>
        private int GetDeviceIndex(string deviceName)
        {
            for (int i = 0; i < WaveOut.DeviceCount; i++)
                if (WaveOut.GetCapabilities(i).ProductName == deviceName)
                    return i;
            return -1;
        }

        private int GetRecordingDeviceIndex(string deviceName)
        {
            for (int i = 0; i < WaveIn.DeviceCount; i++)
                if (WaveIn.GetCapabilities(i).ProductName == deviceName)
                    return i;
            return -1;
        }

        /// <summary>
        /// Stop raises the generation, so a PlayAsync still loading at this point discards its
        /// result; the recording is only asked to stop, and its writer is released by the stop
        /// event.
        /// </summary>
        public void Dispose()
        {
            Stop();
            StopRecording();
            StopCallAudio();
        }
    }
}
