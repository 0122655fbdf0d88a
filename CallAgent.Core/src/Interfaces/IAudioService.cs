namespace CallAgent.Core.Interfaces;

/// <summary>
/// Plays audio files through a specific output device.
/// </summary>
public interface IAudioService : IDisposable
{
    /// <summary>
    /// Returns the list of available audio output devices on the system.
    /// </summary>
    List<string> GetAvailablePlaybackDevices();
    /// <summary>
    /// Returns the names of the input devices available for recording and call audio.
    /// </summary>
    List<string> GetAvailableRecordingDevices();

    /// <summary>
    /// Plays the audio file at <paramref name="filePath"/> through the device
    /// identified by <paramref name="deviceName"/> at the given volume.
    /// Returns a task that completes when playback finishes or is cancelled.
    /// </summary>
    Task PlayAsync(string filePath, string deviceName, float volume);

    /// <summary>Immediately stops any playback in progress.</summary>
    void Stop();

    /// <summary>Returns <c>true</c> while audio is actively playing.</summary>
    bool IsPlaying { get; }
    /// <summary>
    /// True while the full-duplex audio started by StartCallAudio is running.
    /// </summary>
    bool IsCallAudioActive { get; }
    TimeSpan CurrentPosition { get; }
    TimeSpan TotalTime { get; }

    /// <summary>Raised when playback completes or is stopped externally.</summary>
    event Action? PlaybackStopped;

    /// <summary>Starts recording from the specified hardware input device to a file.</summary>
    void StartRecording(string filePath, string deviceName);

    /// <summary>Stops the current recording.</summary>
    void StopRecording();

    /// <summary>Returns <c>true</c> while recording is active.</summary>
    bool IsRecording { get; }

    /// <summary>Starts full-duplex call audio between the given input and output devices.</summary>
    void StartCallAudio(string inputDevice, string outputDevice, float inputVolume, float outputVolume, bool applyNoiseReduction);

    /// <summary>Stops the call audio streams.</summary>
    void StopCallAudio();
    /// <summary>
    /// Returns the length of the file as display text.
    /// </summary>
    string GetDuration(string filePath);

    /// <summary>
    /// Each conversion returns the path of the converted output file.
    /// </summary>
    Task<string> ConvertToAmrAsync(string inputPath);
    Task<string> OptimizeForPlaybackAsync(string inputPath);
}
