namespace CallAgent.UI.Services;

/// <summary>Plays the incoming-call ringtone until it is stopped.</summary>
public interface IRingtoneService
{
    void PlayRingtone();
    void StopRingtone();
}
