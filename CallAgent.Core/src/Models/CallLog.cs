/*
 * Defines the records kept in the SQLite store through sqlite-net attributes: contacts, call and
 * SMS logs, and bulk-call campaigns with their recipients. A BulkCallCampaign row holds a copy of
 * the editor settings taken when the campaign starts, plus outcome counters. Each
 * BulkCallRecipient row points back to its campaign through CampaignId and carries one number's
 * dial state. Contact also serves as a list item: it raises PropertyChanged for its unstored
 * IsSelected flag.
 */
using CallAgent.Core.Enums;
using SQLite;
using System.ComponentModel;

namespace CallAgent.Core.Models;

public class Contact : INotifyPropertyChanged
{
    /// <summary>
    /// Backing field for IsSelected; the [Ignore] on the property keeps it out of the table, so
    /// every load starts unselected.
    /// </summary>
    private bool _isSelected;

    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }
    public string? Name { get; set; }
    public string PhoneNumber { get; set; } = string.Empty;
    public string? Notes { get; set; }

    /// <summary>
    /// Selection in the contacts list only; not stored.
    /// </summary>
    [Ignore]
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Assigning the value it already holds raises no PropertyChanged, so listeners see
            // only real changes.
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

public class CallLog
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }
    public string? CampaignId { get; set; }
    public string? RecipientId { get; set; }
    public string PhoneNumber { get; set; } = string.Empty;
    public bool IsIncoming { get; set; }
    public bool IsAnswered { get; set; }
    public int DurationSeconds { get; set; }
    public DateTime Timestamp { get; set; }
    /// <summary>
    /// Talk time from answer to hang-up; zero for a call that never connected.
    /// </summary>
    public TimeSpan Duration { get; set; }
    public bool IsMissed { get; set; }
    public CallType CallType { get; set; }
    public string? CallerName { get; set; }
}

public class SmsLog
{
    public int Id { get; set; }
    public string PhoneNumber { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public bool IsIncoming { get; set; }
    public bool IsRead { get; set; }
    public DateTime Timestamp { get; set; }
}

public class BulkCallCampaign
{
    /// <summary>
    /// Assigned by the caller, not the database; the bulk-call view model fills it with a Guid in
    /// "N" format, 32 hex digits with no dashes.
    /// </summary>
    [PrimaryKey]
    public string Id { get; set; } = string.Empty;
    public BulkCallCampaignStatus Status { get; set; } = BulkCallCampaignStatus.Draft;
    /// <summary>
    /// Set from the deduplicated recipient count when the campaign is created; progress percentages
    /// divide by it.
    /// </summary>
    public int TotalCount { get; set; }
    /// <summary>
    /// The settings from here down to MinimumDurationForSms are copied from the editor when the
    /// campaign starts, and every call attempt reads them from here, so a resumed campaign keeps
    /// its original settings even if the editor has since changed.
    /// </summary>
    public int DelaySeconds { get; set; }
    public int BatchSize { get; set; }
    public int RestSeconds { get; set; }
    public int ConsecutiveFailureLimit { get; set; }
    public int RingTimeoutSeconds { get; set; }
    public bool UseInternalModuleAudio { get; set; }
    public string? AudioFilePath { get; set; }
    public string? AudioDisplayName { get; set; }
    public string? ModuleAudioName { get; set; }
    public int InternalPlaybackSeconds { get; set; }
    public string OutputDevice { get; set; } = string.Empty;
    /// <summary>
    /// Stored as double and narrowed to float when passed to each call attempt.
    /// </summary>
    public double OutputVolume { get; set; }
    public bool ApplyNoiseReduction { get; set; }
    public bool SendFollowUpSms { get; set; }
    public string FollowUpSmsMessage { get; set; } = string.Empty;
    public int MinimumDurationForSms { get; set; }
    /// <summary>
    /// These counters are recomputed from the recipients' statuses after each call rather than
    /// incremented; SucceededCount counts recipients whose status is Connected.
    /// </summary>
    public int SucceededCount { get; set; }
    public int BusyCount { get; set; }
    public int NoAnswerCount { get; set; }
    public int FailedCount { get; set; }
    public int UnknownCount { get; set; }
    public int CancelledCount { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Kept on later runs of the same campaign; CompletedAt is cleared when a run starts and set
    /// again when it finishes or is cancelled.
    /// </summary>
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
}

public class BulkCallRecipient
{
    [PrimaryKey]
    public string Id { get; set; } = string.Empty;
    public string CampaignId { get; set; } = string.Empty;
    /// <summary>
    /// Null when the source list item had no positive contact id.
    /// </summary>
    public int? ContactId { get; set; }
    public string? ContactName { get; set; }
    public string PhoneNumber { get; set; } = string.Empty;
    /// <summary>
    /// Only recipients still Pending are queued when a run starts or resumes, so changing this
    /// value decides whether a number is dialed again.
    /// </summary>
    public BulkCallRecipientStatus Status { get; set; } = BulkCallRecipientStatus.Pending;
    /// <summary>
    /// Increased each time the recipient moves to Dialing.
    /// </summary>
    public int AttemptCount { get; set; }
    public bool WasConnected { get; set; }
    public int DurationSeconds { get; set; }
    public string? LastError { get; set; }
    /// <summary>
    /// Sets the dial order, since the queue is sorted by this value; at creation each row adds its
    /// list index in ticks so that equal clock readings still give distinct, ordered values.
    /// </summary>
    public DateTime CreatedAt { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? ConnectedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
}
