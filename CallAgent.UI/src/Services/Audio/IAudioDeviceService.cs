using NAudio.CoreAudioApi;

namespace CallAgent.UI.Services.Audio;

/// <summary>
/// Enumerates Windows audio endpoints used to play or capture call audio.
/// </summary>
public interface IAudioDeviceService
{
    /// <summary>
    /// Lists Windows render devices capable of carrying the SIM800L call audio.
    /// </summary>
    List<MMDevice> GetOutputDevices();

    /// <summary>
    /// Lists all active Windows microphone endpoints.
    /// </summary>
    List<MMDevice> GetInputDevices();
}
