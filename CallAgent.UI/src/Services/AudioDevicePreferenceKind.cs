namespace CallAgent.UI.Services;

/// <summary>The four uses an audio device can be chosen for.</summary>
public enum AudioDevicePreferenceKind
{
    Ringtone,
    AppSound,
    CallOutput,
    CallInput
}
