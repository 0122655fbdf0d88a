using CallAgent.Core.Enums;

namespace CallAgent.UI.Services;

/// <summary>
/// Complete set of settings applied to an individual outbound bulk-call/SMS attempt.
/// </summary>
/// <param name="RingTimeoutSeconds">Seconds to wait while the call stage is still ringing.</param>
/// <param name="UseInternalModuleAudio">Use the selected module-provided TTS/recording instead of a local source.</param>
/// <param name="LocalAudioFilePath">Local audio file used when module audio is disabled.</param>
/// <param name="ModuleAudioName">Module asset name/ID when module audio is enabled.</param>
/// <param name="InternalPlaybackSeconds">Internal playback cutoff after answer/connect.</param>
/// <param name="OutputDevice">Output device used for playback.</param>
/// <param name="OutputVolume">Linear output volume.</param>
/// <param name="ApplyNoiseReduction">Apply noise reduction before playback.</param>
/// <param name="SendFollowUpSms">Whether a follow-up SMS is sent.</param>
/// <param name="FollowUpSmsMessage">Follow-up SMS message text.</param>
/// <param name="MinimumDurationForSms">Minimum connected duration, in seconds, required for SMS.</param>
/// <param name="CampaignId">Campaign identifier.</param>
/// <param name="RecipientId">Recipient/contact identifier.</param>
public sealed record BulkCallAttemptOptions(
    int RingTimeoutSeconds,
    bool UseInternalModuleAudio,
    string? LocalAudioFilePath,
    string? ModuleAudioName,
    int InternalPlaybackSeconds,
    string OutputDevice,
    float OutputVolume,
    bool ApplyNoiseReduction,
    bool SendFollowUpSms,
    string? FollowUpSmsMessage,
    int MinimumDurationForSms,
    string CampaignId,
    string RecipientId
);

/// <summary>
/// Outcome recorded for one attempt; DurationSeconds is the figure the MinimumDurationForSms rule
/// in the options compares against, and ConnectedAtUtc stays null when the call never connected.
/// </summary>
public sealed record BulkCallAttemptResult(
    BulkCallRecipientStatus Status,
    bool WasConnected,
    int DurationSeconds,
    DateTime? ConnectedAtUtc,
    string? Error
);
