/*
 * Runs the bulk-call screen. It loads deduplicated, dialable contacts, lets the user pick
 * recipients and call audio, and saves each editor setting as soon as it changes. Starting a
 * campaign writes a BulkCallCampaign and its recipient rows to the database. RunCampaignAsync then
 * dials the recipients one by one through the attempt service, saving each recipient's status
 * before and after its call. Pause and cancel only set volatile flags, which the loop checks
 * between calls and during delays; a call already in progress always runs to its end. At startup,
 * a campaign left unfinished is repaired and offered for resume, and a new campaign cannot start
 * until it is resumed or discarded. Properties bound to the UI are mostly set through the WPF
 * dispatcher.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using CallAgent.Core;
using CallAgent.Core.Enums;
using CallAgent.Core.Interfaces;
using CallAgent.Core.Models;
using CallAgent.UI.Helpers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using Application = System.Windows.Application;

namespace CallAgent.UI.ViewModels;

public partial class BulkCallViewModel : ObservableObject
{
    private readonly IDatabaseService _database;
    private readonly ISim800LService _simService;
    private readonly Services.IBulkCallAttemptService _attemptService;
    private readonly AudioManagementViewModel _audioViewModel;
    private readonly ISettingsService _settingsService;
    private readonly Services.NotificationService _notificationService;
    private readonly ILogger<BulkCallViewModel> _logger;
    /// <summary>
    /// Started by the constructor and not awaited there; the start, resume and discard commands
    /// await it so that preferences, audio choices and any interrupted campaign are loaded before
    /// they act. InitializeAsync catches its own errors, so this task completes even when loading
    /// fails.
    /// </summary>
    private readonly Task _initializationTask;
    /// <summary>
    /// The full contact list. AvailableContacts is only the filtered view of it, and selection
    /// counts use this list, so selected contacts hidden by the search still count.
    /// </summary>
    private readonly List<BulkCallContactItem> _allContacts = new();
    /// <summary>
    /// Set by the pause command, by connection loss and by the failure limit; cleared by resume and
    /// cancel. The run loop checks it only at its checkpoints, never in the middle of a call.
    /// </summary>
    private volatile bool _pauseRequested;
    /// <summary>
    /// Once set, it takes priority over a pause. Each checkpoint in the run loop and in the delay
    /// countdown returns as soon as it sees it.
    /// </summary>
    private volatile bool _cancelRequested;
    /// <summary>
    /// Keeps the disconnect warning to one per run until the user resumes, even though the loop
    /// checks the connection before every recipient.
    /// </summary>
    private bool _disconnectPauseAnnounced;
    /// <summary>
    /// Merges a burst of contact-added or contact-deleted messages into a single reload.
    /// </summary>
    private bool _contactsReloadQueued;

    /// <summary>
    /// Replaced with a new collection on every filter pass rather than edited in place.
    /// </summary>
    [ObservableProperty] private ObservableCollection<BulkCallContactItem> _availableContacts = new();
    [ObservableProperty] private ObservableCollection<BulkCallRecipientRowViewModel> _currentRecipients = new();
    [ObservableProperty] private ObservableCollection<BulkCallCampaign> _recentCampaigns = new();
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private int _selectedCount;

    /// <summary>
    /// True from the moment a run is set up until the finally block of RunCampaignAsync; most
    /// editing commands do nothing while it is set.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanStartBulkCall))] [NotifyPropertyChangedFor(nameof(CanPauseBulkCall))] [NotifyPropertyChangedFor(nameof(CanResumeBulkCall))] [NotifyPropertyChangedFor(nameof(CanCancelBulkCall))] private bool _isBulkCalling;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanPauseBulkCall))] [NotifyPropertyChangedFor(nameof(CanResumeBulkCall))] private bool _isBulkPaused;

    [ObservableProperty] private int _delaySeconds = 5;
    [ObservableProperty] private int _batchSize = 10;
    [ObservableProperty] private int _restSeconds = 120;
    [ObservableProperty] private int _consecutiveFailureLimit = 3;
    [ObservableProperty] private int _ringTimeoutSeconds = 45;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanStartBulkCall))] [NotifyPropertyChangedFor(nameof(ShowInternalAudioSelector))] [NotifyPropertyChangedFor(nameof(CallOutputDeviceText))] private bool _useInternalModuleAudio;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanStartBulkCall))] [NotifyPropertyChangedFor(nameof(ShowInternalAudioSelector))] [NotifyPropertyChangedFor(nameof(CallOutputDeviceText))] private bool _canUseInternalAudio = true;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanStartBulkCall))] private AudioFileViewModel? _selectedAudioFile;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanStartBulkCall))] private string? _selectedModuleAudio;
    [ObservableProperty] private int _internalPlaybackSeconds = 15;

    [ObservableProperty] private bool _sendFollowUpSms;
    [ObservableProperty] private string _followUpSmsMessage = string.Empty;
    [ObservableProperty] private int _minimumDurationForSms = 5;

    [ObservableProperty] private int _totalCount;
    [ObservableProperty] private int _processedCount;
    [ObservableProperty] private int _succeededCount;
    [ObservableProperty] private int _busyCount;
    [ObservableProperty] private int _noAnswerCount;
    [ObservableProperty] private int _failedCount;
    [ObservableProperty] private int _unknownCount;
    [ObservableProperty] private int _cancelledCount;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _progressText = "آماده";
    [ObservableProperty] private string _currentRecipientText = string.Empty;
    [ObservableProperty] private BulkCallCampaign? _currentCampaign;
    /// <summary>
    /// True when a saved campaign is paused with Pending recipients. While it holds,
    /// CanStartBulkCall is false, so the user must resume or discard that campaign before starting
    /// another.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasResumableCampaign))] private bool _hasPendingResume;

    public bool ShowInternalAudioSelector => UseInternalModuleAudio && CanUseInternalAudio;
    /// <summary>
    /// In module-audio mode no Windows output device is needed; otherwise the text reports the call
    /// output chosen in the audio settings view model.
    /// </summary>
    public string CallOutputDeviceText =>
        ShowInternalAudioSelector
            ? "پخش مستقیم از حافظه ماژول"
            : string.IsNullOrWhiteSpace(_audioViewModel.SelectedCallOutputDevice)
                ? "خروجی تماس در تنظیمات صدا انتخاب نشده است"
                : "خروجی تماس: " + _audioViewModel.SelectedCallOutputDevice;
    /// <summary>
    /// Resume and discard of a saved campaign are offered only while no run is active.
    /// </summary>
    public bool HasResumableCampaign => HasPendingResume && !IsBulkCalling;
    public bool CanPauseBulkCall => IsBulkCalling && !IsBulkPaused;
    public bool CanResumeBulkCall => IsBulkCalling && IsBulkPaused;
    public bool CanCancelBulkCall => IsBulkCalling;
    public ObservableCollection<string> ModuleFiles => _audioViewModel.ModuleFiles;
    public IEnumerable<AudioFileViewModel> SystemSounds =>
        _audioViewModel.SavedSounds.Where(IsSupportedAudioFile);

    /// <summary>
    /// Example: idle, no saved campaign, module connected, 3 contacts selected and local-file mode.
    /// Start is enabled only if the chosen file path exists on disk and a call output device is
    /// set. In module-audio mode only a module file name is needed.
    /// </summary>
    public bool CanStartBulkCall =>
        !IsBulkCalling && !HasPendingResume && _simService.IsConnected && SelectedCount > 0 &&
        (ShowInternalAudioSelector
            ? !string.IsNullOrWhiteSpace(SelectedModuleAudio)
            : SelectedAudioFile != null &&
              !string.IsNullOrWhiteSpace(SelectedAudioFile.FilePath) &&
              File.Exists(SelectedAudioFile.FilePath) &&
              !string.IsNullOrWhiteSpace(_audioViewModel.SelectedCallOutputDevice));

    public BulkCallViewModel(
        IDatabaseService database,
        ISim800LService simService,
        Services.IBulkCallAttemptService attemptService,
        AudioManagementViewModel audioViewModel,
        ISettingsService settingsService,
        Services.NotificationService notificationService,
        ILogger<BulkCallViewModel> logger)
    {
        _database = database;
        _simService = simService;
        _attemptService = attemptService;
        _audioViewModel = audioViewModel;
        _settingsService = settingsService;
        _notificationService = notificationService;
        _logger = logger;
        // Connection changes update module capabilities and the start button; audio settings
        // changes do the same for the output device text.
        _simService.OnConnectionStatusChanged += HandleConnectionStatusChanged;
        _audioViewModel.PropertyChanged += HandleAudioSettingsPropertyChanged;
        // WeakReferenceMessenger holds this view model weakly; every contact added or deleted
        // elsewhere queues a reload, and the queue merges repeated messages.
        WeakReferenceMessenger.Default.Register<ContactAddedMessage>(this, (_, _) => QueueContactsReload());
        WeakReferenceMessenger.Default.Register<ContactDeletedMessage>(this, (_, _) => QueueContactsReload());
        _initializationTask = InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        try
        {
            // The audio view model must finish loading first, because restoring audio choices
            // below searches its SavedSounds and ModuleFiles.
            await _audioViewModel.InitializationTask;
            await LoadPreferencesAsync();
            await LoadContactsAsync();
            // Capabilities are set before audio choices are restored, so a stored module-audio
            // flag is dropped on modules that cannot play internal files.
            await Application.Current.Dispatcher.InvokeAsync(UpdateModuleCapabilities);
            if (_simService.IsConnected)
            {
                await RefreshModuleFilesOnUiAsync();
            }
            // Runs after the module file refresh, so a stored module file name can be matched
            // against the current list.
            await RestoreAudioSelectionsAsync();
            // Repairs the unfinished campaign before the recent list is loaded, so that list shows
            // the corrected status.
            await NormalizeInterruptedCampaignAsync();
            await LoadRecentCampaignsAsync();
        }
        catch (Exception ex)
        {
            // A failure skips every later step; this view model still works with its default
            // values, and the error is only logged and announced.
            _logger.LogError(ex, "Bulk call initialization failed");
            _notificationService.AddNotification("خطا", "بخش تماس انبوه کامل بارگذاری نشد.", Services.NotificationType.Error);
        }
    }

    private async Task LoadPreferencesAsync()
    {
        // Settings are stored as strings; a key that is missing or fails to parse leaves the
        // field's default in place.
        var delay = await _database.GetSettingAsync("BulkCall2_DelaySeconds");
        var batch = await _database.GetSettingAsync("BulkCall2_BatchSize");
        var rest = await _database.GetSettingAsync("BulkCall2_RestSeconds");
        var failures = await _database.GetSettingAsync("BulkCall2_FailureLimit");
        var timeout = await _database.GetSettingAsync("BulkCall2_RingTimeout");
        var internalSeconds = await _database.GetSettingAsync("BulkCall2_InternalPlaybackSeconds");
        var minSms = await _database.GetSettingAsync("BulkCall2_MinDurationForSms");
        var useInternal = await _database.GetSettingAsync("BulkCall2_UseInternalAudio");
        var sendSms = await _database.GetSettingAsync("BulkCall2_SendFollowUpSms");
        var followUp = await _database.GetSettingAsync("BulkCall2_FollowUpSms");

        // Each assignment that changes a property runs its change hook, which clamps the value and
        // saves it back to the settings table.
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // Example: a stored "1" becomes 2 and "500" becomes 300; the clamp ranges here match
            // those the change hooks enforce.
            if (int.TryParse(delay, out var d)) DelaySeconds = Math.Clamp(d, 2, 300);
            if (int.TryParse(batch, out var b)) BatchSize = Math.Clamp(b, 1, 100);
            if (int.TryParse(rest, out var r)) RestSeconds = Math.Clamp(r, 0, 3600);
            if (int.TryParse(failures, out var f)) ConsecutiveFailureLimit = Math.Clamp(f, 1, 20);
            if (int.TryParse(timeout, out var t)) RingTimeoutSeconds = Math.Clamp(t, 10, 120);
            if (int.TryParse(internalSeconds, out var i)) InternalPlaybackSeconds = Math.Clamp(i, 1, 600);
            if (int.TryParse(minSms, out var m)) MinimumDurationForSms = Math.Clamp(m, 0, 600);
            // A missing or unparseable value turns module audio off. A stored true can still be
            // refused by the change hook when internal audio is not allowed.
            if (bool.TryParse(useInternal, out var ui)) UseInternalModuleAudio = ui; else UseInternalModuleAudio = false;
            // Falls back to the app-wide after-call SMS setting when no bulk-call value is stored.
            if (bool.TryParse(sendSms, out var sms)) SendFollowUpSms = sms; else SendFollowUpSms = _settingsService.SendSmsAfterCall;
            // Only a missing key (null) falls back to the global message; a stored value is used
            // as it is.
            FollowUpSmsMessage = followUp ?? _settingsService.SmsAfterCallMessage ?? string.Empty;
        });
    }

    private async Task RestoreAudioSelectionsAsync()
    {
        var localPath = await _database.GetSettingAsync("BulkCall2_LocalAudioPath");
        var moduleName = await _database.GetSettingAsync("BulkCall2_ModuleAudio");
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // The saved path is matched without regard to case. If it is gone from SavedSounds,
            // the next line picks the first supported sound, and the result is null if there is
            // none.
            SelectedAudioFile = !string.IsNullOrWhiteSpace(localPath)
                ? _audioViewModel.SavedSounds.FirstOrDefault(x => string.Equals(x.FilePath, localPath, StringComparison.OrdinalIgnoreCase))
                : null;
            SelectedAudioFile ??= _audioViewModel.SavedSounds.FirstOrDefault(IsSupportedAudioFile);
            // A stored module file is kept only if the module still lists it; otherwise the first
            // listed file is chosen, or null when the list is empty.
            if (!string.IsNullOrWhiteSpace(moduleName) && ModuleFiles.Contains(moduleName))
            {
                SelectedModuleAudio = moduleName;
            }
            else
            {
                SelectedModuleAudio = ModuleFiles.FirstOrDefault();
            }
        });
    }

    private async Task LoadContactsAsync()
    {
        // Runs the database reads before switching to the dispatcher; only the final list swap
        // touches UI state.
        var contacts = await _database.GetContactsAsync();
        var logs = await _database.GetCallLogsAsync();
        // Counts outgoing calls per normalized number with ordinal keys, so each contact's count
        // matches every log entry whose number normalizes to the same string.
        var counts = logs
            .Where(x => !x.IsIncoming)
            .GroupBy(x => PhoneHelper.NormalizePhoneNumber(x.PhoneNumber), StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);

        // Numbers that fail the dialability check are dropped. Contacts whose numbers normalize to
        // the same string become one item, taken from the first such contact in database order.
        var unique = contacts
            .Select(c => new { Contact = c, Phone = PhoneHelper.NormalizePhoneNumber(c.PhoneNumber) })
            .Where(x => PhoneHelper.IsDialablePhoneNumber(x.Phone))
            .GroupBy(x => x.Phone, StringComparer.Ordinal)
            .Select(g => g.First())
            .Select(x => new BulkCallContactItem
            {
                ContactId = x.Contact.Id,
                Name = string.IsNullOrWhiteSpace(x.Contact.Name) ? "بدون نام" : x.Contact.Name!,
                PhoneNumber = x.Phone,
                CallCount = counts.TryGetValue(x.Phone, out var count) ? count : 0
            })
            .ToList();

        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // Every reload builds new items, so any selection made before is lost.
            _allContacts.Clear();
            foreach (var item in unique)
            {
                // Each item's own selection change updates SelectedCount and the start button; the
                // handler lives as long as the item.
                item.PropertyChanged += (_, args) => { if (args.PropertyName == nameof(BulkCallContactItem.IsSelected)) UpdateSelectionSummary(); };
                _allContacts.Add(item);
            }
            FilterContacts();
            UpdateSelectionSummary();
        });
    }

    /// <summary>
    /// Filtering runs on every keystroke and rebuilds the visible collection.
    /// </summary>
    partial void OnSearchTextChanged(string value) => FilterContacts();

    /// <summary>
    /// RelayCommand does not watch these properties by itself, so every command whose CanExecute
    /// depends on IsBulkCalling must be re-queried here.
    /// </summary>
    partial void OnIsBulkCallingChanged(bool value)
    {
        StartBulkCallCommand.NotifyCanExecuteChanged();
        PauseBulkCallCommand.NotifyCanExecuteChanged();
        ResumeBulkCallCommand.NotifyCanExecuteChanged();
        CancelBulkCallCommand.NotifyCanExecuteChanged();
        ResumeSavedCampaignCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(HasResumableCampaign));
    }

    partial void OnIsBulkPausedChanged(bool value)
    {
        PauseBulkCallCommand.NotifyCanExecuteChanged();
        ResumeBulkCallCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Clamp pattern, used by all the numeric hooks. An out-of-range value is replaced, which
    /// re-enters this hook with the clamped value and saves that; the return keeps the bad value
    /// from being saved. Example: 1 is replaced by 2, and "2" is saved.
    /// </summary>
    partial void OnDelaySecondsChanged(int value)
    {
        var clamped = Math.Clamp(value, 2, 300);
        if (value != clamped)
        {
            DelaySeconds = clamped;
            return;
        }
        _ = PersistSettingSafelyAsync("BulkCall2_DelaySeconds", value.ToString());
    }

    partial void OnBatchSizeChanged(int value)
    {
        var clamped = Math.Clamp(value, 1, 100);
        if (value != clamped)
        {
            BatchSize = clamped;
            return;
        }
        _ = PersistSettingSafelyAsync("BulkCall2_BatchSize", value.ToString());
    }

    partial void OnRestSecondsChanged(int value)
    {
        var clamped = Math.Clamp(value, 0, 3600);
        if (value != clamped)
        {
            RestSeconds = clamped;
            return;
        }
        _ = PersistSettingSafelyAsync("BulkCall2_RestSeconds", value.ToString());
    }

    partial void OnConsecutiveFailureLimitChanged(int value)
    {
        var clamped = Math.Clamp(value, 1, 20);
        if (value != clamped)
        {
            ConsecutiveFailureLimit = clamped;
            return;
        }
        _ = PersistSettingSafelyAsync("BulkCall2_FailureLimit", value.ToString());
    }

    partial void OnRingTimeoutSecondsChanged(int value)
    {
        var clamped = Math.Clamp(value, 10, 120);
        if (value != clamped)
        {
            RingTimeoutSeconds = clamped;
            return;
        }
        _ = PersistSettingSafelyAsync("BulkCall2_RingTimeout", value.ToString());
    }

    /// <summary>
    /// Turning module audio on is refused while the module cannot play internal files. Resetting to
    /// false re-enters the hook and saves "False".
    /// </summary>
    partial void OnUseInternalModuleAudioChanged(bool value)
    {
        if (value && !CanUseInternalAudio)
        {
            UseInternalModuleAudio = false;
            return;
        }
        _ = PersistSettingSafelyAsync("BulkCall2_UseInternalAudio", value.ToString());
        StartBulkCallCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Clearing the selection saves nothing, so the last stored path remains for the next restore.
    /// </summary>
    partial void OnSelectedAudioFileChanged(AudioFileViewModel? value)
    {
        if (value?.FilePath != null)
        {
            _ = PersistSettingSafelyAsync("BulkCall2_LocalAudioPath", value.FilePath);
        }
        StartBulkCallCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// A blank module file name is not saved, so the previous stored name remains.
    /// </summary>
    partial void OnSelectedModuleAudioChanged(string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            _ = PersistSettingSafelyAsync("BulkCall2_ModuleAudio", value);
        }
        StartBulkCallCommand.NotifyCanExecuteChanged();
    }

    partial void OnInternalPlaybackSecondsChanged(int value)
    {
        var clamped = Math.Clamp(value, 1, 600);
        if (value != clamped)
        {
            InternalPlaybackSeconds = clamped;
            return;
        }
        _ = PersistSettingSafelyAsync("BulkCall2_InternalPlaybackSeconds", value.ToString());
    }

    /// <summary>
    /// Stored as "True" or "False", the format bool.TryParse reads back at startup.
    /// </summary>
    partial void OnSendFollowUpSmsChanged(bool value)
    {
        _ = PersistSettingSafelyAsync("BulkCall2_SendFollowUpSms", value.ToString());
    }

    partial void OnFollowUpSmsMessageChanged(string value)
    {
        _ = PersistSettingSafelyAsync("BulkCall2_FollowUpSms", value ?? string.Empty);
    }

    partial void OnMinimumDurationForSmsChanged(int value)
    {
        var clamped = Math.Clamp(value, 0, 600);
        if (value != clamped)
        {
            MinimumDurationForSms = clamped;
            return;
        }
        _ = PersistSettingSafelyAsync("BulkCall2_MinDurationForSms", value.ToString());
    }

    /// <summary>
    /// Both the start and the resume/discard commands depend on this flag, so all of them are
    /// re-queried.
    /// </summary>
    partial void OnHasPendingResumeChanged(bool value)
    {
        StartBulkCallCommand.NotifyCanExecuteChanged();
        ResumeSavedCampaignCommand.NotifyCanExecuteChanged();
        DiscardSavedCampaignCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(HasResumableCampaign));
        OnPropertyChanged(nameof(CanStartBulkCall));
    }

    /// <summary>
    /// Matches the trimmed search text against name or number without regard to case; a blank
    /// search shows every contact.
    /// </summary>
    private void FilterContacts()
    {
        IEnumerable<BulkCallContactItem> query = _allContacts;
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            var text = SearchText.Trim();
            query = query.Where(x => x.Name.Contains(text, StringComparison.OrdinalIgnoreCase) || x.PhoneNumber.Contains(text, StringComparison.OrdinalIgnoreCase));
        }
        AvailableContacts = new ObservableCollection<BulkCallContactItem>(query);
    }

    /// <summary>
    /// Counts over the full list rather than the filtered view.
    /// </summary>
    private void UpdateSelectionSummary()
    {
        SelectedCount = _allContacts.Count(x => x.IsSelected);
        OnPropertyChanged(nameof(CanStartBulkCall));
        StartBulkCallCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Selects only the contacts the current search shows; like the other selection commands, it is
    /// ignored during a run.
    /// </summary>
    [RelayCommand]
    private void SelectAllFiltered()
    {
        if (IsBulkCalling) return;
        foreach (var item in AvailableContacts) item.IsSelected = true;
        UpdateSelectionSummary();
    }

    [RelayCommand]
    private void ClearSelection()
    {
        if (IsBulkCalling) return;
        foreach (var item in _allContacts) item.IsSelected = false;
        UpdateSelectionSummary();
    }

    /// <summary>
    /// Ignored during a run, so the contact list and its selections cannot change under an active
    /// campaign.
    /// </summary>
    [RelayCommand]
    private async Task RefreshContacts()
    {
        if (IsBulkCalling) return;
        await LoadContactsAsync();
    }

    /// <summary>
    /// A contact added or deleted on the contacts screen reloads this list once: an import
    /// announces every contact in one dispatcher call, and the reload queued behind it runs after.
    /// </summary>
    private void QueueContactsReload()
    {
        if (_contactsReloadQueued) return;
        _contactsReloadQueued = true;
        // The flag is cleared before the reload runs, so a message that arrives during the reload
        // queues one more pass instead of being lost.
        Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            _contactsReloadQueued = false;
            await RefreshContacts();
        });
    }

    /// <summary>
    /// Reloads saved sounds, then module files when the module is connected, then restores the
    /// stored choices so they match the new lists.
    /// </summary>
    [RelayCommand]
    private async Task RefreshAudio()
    {
        if (IsBulkCalling) return;
        await _audioViewModel.RefreshSavedSoundsAsync();
        if (_simService.IsConnected)
        {
            await RefreshModuleFilesOnUiAsync();
        }
        await RestoreAudioSelectionsAsync();
        OnPropertyChanged(nameof(SystemSounds));
        OnPropertyChanged(nameof(CanStartBulkCall));
    }

    /// <summary>
    /// CanExecute for the generated StartBulkCallCommand.
    /// </summary>
    private bool CanStart() => CanStartBulkCall;

    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task StartBulkCall()
    {
        await _initializationTask;
        // Checked again after awaiting initialization, because selections, connection or audio may
        // have changed while it ran.
        if (!CanStartBulkCall) return;

        // Deduplicates again by normalized number, so one number is dialed at most once per
        // campaign.
        var selected = _allContacts
            .Where(c => c.IsSelected)
            .Select(c => new { Contact = c, Phone = PhoneHelper.NormalizePhoneNumber(c.PhoneNumber) })
            .GroupBy(x => x.Phone, StringComparer.Ordinal)
            .Select(g => g.First().Contact)
            .ToList();
        if (selected.Count == 0) return;

        // Display name only: the module file name in module mode, otherwise the local file's name;
        // the dialog shows a placeholder when it is null.
        var audioName = ShowInternalAudioSelector ? SelectedModuleAudio : SelectedAudioFile?.FileName;
        var confirm = await DialogHelper.ShowConfirm(
            $"تماس انبوه برای {selected.Count} گیرنده شروع شود؟\n" +
            $"فایل صوتی: {audioName ?? "نامشخص"}\n" +
            "نتیجه هر شماره در دیتابیس ثبت می‌شود و عملیات بین تماس‌ها قابل توقف و ادامه است.",
            "MainDialogHost",
            "تأیید شروع تماس انبوه",
            "شروع تماس");
        if (!confirm) return;

        // Copies the settings into the campaign so the run and any later resume use them; in
        // module mode the local path and output device are left empty.
        var campaign = new BulkCallCampaign
        {
            Id = Guid.NewGuid().ToString("N"),
            Status = BulkCallCampaignStatus.Running,
            TotalCount = selected.Count,
            DelaySeconds = DelaySeconds,
            BatchSize = BatchSize,
            RestSeconds = RestSeconds,
            ConsecutiveFailureLimit = ConsecutiveFailureLimit,
            RingTimeoutSeconds = RingTimeoutSeconds,
            UseInternalModuleAudio = ShowInternalAudioSelector,
            AudioFilePath = ShowInternalAudioSelector ? null : SelectedAudioFile?.FilePath,
            AudioDisplayName = audioName,
            ModuleAudioName = ShowInternalAudioSelector ? SelectedModuleAudio : null,
            InternalPlaybackSeconds = InternalPlaybackSeconds,
            OutputDevice = ShowInternalAudioSelector ? string.Empty : _audioViewModel.SelectedCallOutputDevice ?? string.Empty,
            OutputVolume = _audioViewModel.OutputVolume,
            ApplyNoiseReduction = _audioViewModel.ApplyNoiseReduction,
            SendFollowUpSms = SendFollowUpSms,
            FollowUpSmsMessage = SendFollowUpSms ? FollowUpSmsMessage : string.Empty,
            MinimumDurationForSms = MinimumDurationForSms,
            CreatedAt = DateTime.UtcNow,
            StartedAt = DateTime.UtcNow
        };

        // Each recipient's CreatedAt adds its index in ticks, so the queue's OrderBy(CreatedAt)
        // keeps the selection order even if UtcNow returns the same value for several rows.
        var recipients = selected.Select((contact, index) => new BulkCallRecipient
        {
            Id = Guid.NewGuid().ToString("N"),
            CampaignId = campaign.Id,
            ContactId = contact.ContactId > 0 ? contact.ContactId : null,
            ContactName = contact.Name,
            PhoneNumber = PhoneHelper.NormalizePhoneNumber(contact.PhoneNumber),
            Status = BulkCallRecipientStatus.Pending,
            CreatedAt = DateTime.UtcNow.AddTicks(index)
        }).ToList();

        // The campaign and all recipient rows are stored before any number is dialed.
        await _database.AddBulkCallCampaignAsync(campaign);
        await _database.AddBulkCallRecipientsAsync(recipients);

        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // Selections are cleared so the next campaign starts from an empty selection.
            foreach (var item in _allContacts) item.IsSelected = false;
            UpdateSelectionSummary();
            CurrentCampaign = campaign;
            SetRecipientRows(recipients);
            PrepareProgress(campaign, recipients);
            IsBulkCalling = true;
            IsBulkPaused = false;
            HasPendingResume = false;
            ProgressText = $"شروع تماس با {campaign.TotalCount} گیرنده";
        });

        // Flags are reset just before the run. The command awaits the whole campaign, so it
        // finishes only when the run does.
        _pauseRequested = false;
        _cancelRequested = false;
        _disconnectPauseAnnounced = false;
        await RunCampaignAsync(campaign, recipients);
    }

    /// <summary>
    /// Dials each Pending recipient in CreatedAt order. Before each call the status is saved as
    /// Dialing; after it the result is saved and all counters are recomputed. A disconnected
    /// module, the failure limit or the user turns into a pause. After each call the loop waits out
    /// any pause, then sleeps for the rest time or the normal delay. The final campaign status
    /// follows from cancel and from any Failed or Unknown results.
    /// </summary>
    private async Task RunCampaignAsync(BulkCallCampaign campaign, List<BulkCallRecipient> recipients)
    {
        // Counts back-to-back attempts that ended Failed or Unknown; any other outcome resets it
        // to zero.
        var consecutiveFailures = 0;
        try
        {
            // Resumed campaigns reach here as Paused; they are saved as Running again, keep their
            // first StartedAt, and lose the CompletedAt of any earlier finish.
            campaign.Status = BulkCallCampaignStatus.Running;
            campaign.StartedAt ??= DateTime.UtcNow;
            campaign.CompletedAt = null;
            await _database.UpdateBulkCallCampaignAsync(campaign);

            // A snapshot of the Pending rows only, so rows already dialed in an earlier run are
            // skipped. The delay check further down looks at the full list, not this snapshot.
            var queue = recipients.Where(r => r.Status == BulkCallRecipientStatus.Pending).OrderBy(r => r.CreatedAt).ToList();
            foreach (var recipient in queue)
            {
                if (_cancelRequested) break;

                // A lost connection becomes a pause rather than a failure. The wait below holds
                // until the user resumes, which is refused while the module is still disconnected.
                if (!_simService.IsConnected)
                {
                    _pauseRequested = true;
                    if (!_disconnectPauseAnnounced)
                    {
                        _disconnectPauseAnnounced = true;
                        _notificationService.AddNotification("تماس‌ها متوقف شدند", "اتصال SIM800L قطع است. پس از اتصال مجدد، ادامه را بزنید.", Services.NotificationType.Warning);
                    }
                }

                await WaitWhilePausedAsync(campaign);
                if (_cancelRequested) break;

                // Saving Dialing before the call means that if the app stops during the call, the
                // row stays Dialing, and startup marks it Unknown instead of dialing it again.
                recipient.Status = BulkCallRecipientStatus.Dialing;
                recipient.StartedAt = DateTime.UtcNow;
                recipient.ConnectedAt = null;
                recipient.CompletedAt = null;
                recipient.AttemptCount++;
                recipient.LastError = null;
                await _database.UpdateBulkCallRecipientAsync(recipient);
                RefreshRecipientRow(recipient);

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    CurrentRecipientText = "در حال تماس با " + recipient.ContactName + " - " + ToNationalDisplay(recipient.PhoneNumber);
                    ProgressText = $"تماس {ProcessedCount + 1} از {TotalCount}";
                });

                // Built from the campaign copy, not the editor, so editing the settings during a
                // run does not affect calls that have not been placed yet.
                var options = new Services.BulkCallAttemptOptions(
                    campaign.RingTimeoutSeconds,
                    campaign.UseInternalModuleAudio,
                    campaign.AudioFilePath,
                    campaign.ModuleAudioName,
                    campaign.InternalPlaybackSeconds,
                    campaign.OutputDevice,
                    (float)campaign.OutputVolume,
                    campaign.ApplyNoiseReduction,
                    campaign.SendFollowUpSms,
                    campaign.FollowUpSmsMessage,
                    campaign.MinimumDurationForSms,
                    campaign.Id,
                    recipient.Id);

                Services.BulkCallAttemptResult result;
                try
                {
                    // CancellationToken.None: neither pause nor cancel cuts off an attempt already
                    // in progress.
                    result = await _attemptService.ExecuteAsync(recipient.PhoneNumber, recipient.ContactName, options, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Bulk call attempt crashed for {PhoneNumber}", PhoneHelper.MaskForLog(recipient.PhoneNumber));
                    // An exception from the attempt service is recorded as an Unknown outcome with
                    // the trimmed message, so the loop goes on to the next recipient.
                    result = new Services.BulkCallAttemptResult(BulkCallRecipientStatus.Unknown, false, 0, null, TrimError(ex.Message));
                }

                recipient.Status = result.Status;
                recipient.WasConnected = result.WasConnected;
                // A negative duration from the attempt service is stored as 0.
                recipient.DurationSeconds = Math.Max(0, result.DurationSeconds);
                recipient.ConnectedAt = result.ConnectedAtUtc;
                recipient.CompletedAt = DateTime.UtcNow;
                recipient.LastError = TrimNullableError(result.Error);
                await _database.UpdateBulkCallRecipientAsync(recipient);
                RefreshRecipientRow(recipient);
                // Counters are recomputed from the full list after every call, so the stored
                // campaign and the UI match the recipient rows.
                await UpdateCampaignCountersAsync(campaign, recipients);

                // Only Failed or Unknown extend the streak. Example with limit 3: Failed, Failed,
                // Unknown pauses the campaign; Failed, Busy, Failed leaves the streak at 1. The
                // pause does not reset the streak, so after resuming, one more Failed or Unknown
                // pauses again.
                if (result.Status is BulkCallRecipientStatus.Failed or BulkCallRecipientStatus.Unknown) consecutiveFailures++;
                else consecutiveFailures = 0;

                if (consecutiveFailures >= Math.Max(1, campaign.ConsecutiveFailureLimit))
                {
                    _pauseRequested = true;
                    _notificationService.AddNotification("توقف خودکار", $"پس از {consecutiveFailures} خطای سیستمی متوالی، کمپین برای بررسی اتصال متوقف شد.", Services.NotificationType.Warning);
                }

                if (_cancelRequested) break;
                await WaitWhilePausedAsync(campaign);
                if (_cancelRequested) break;

                // No wait follows the last Pending recipient. Example: BatchSize 10 and
                // RestSeconds 120 give a 120-second rest after the 10th, 20th, and later multiples
                // of 10 processed, and the normal delay otherwise. ProcessedCount includes rows
                // finished in earlier runs of the campaign.
                if (recipients.Any(r => r.Status == BulkCallRecipientStatus.Pending))
                {
                    if (campaign.BatchSize > 0 && ProcessedCount > 0 && ProcessedCount % campaign.BatchSize == 0 && campaign.RestSeconds > 0)
                    {
                        await DelayWithControlsAsync(campaign.RestSeconds, "استراحت بین دسته‌ها");
                    }
                    else if (campaign.DelaySeconds > 0)
                    {
                        await DelayWithControlsAsync(campaign.DelaySeconds, "تماس بعدی");
                    }
                }
            }

            // Recipients never dialed are marked Cancelled; rows that already have an outcome keep
            // it.
            if (_cancelRequested)
            {
                var cancelledAt = DateTime.UtcNow;
                foreach (var pending in recipients.Where(r => r.Status == BulkCallRecipientStatus.Pending))
                {
                    pending.Status = BulkCallRecipientStatus.Cancelled;
                    pending.CompletedAt = cancelledAt;
                    pending.LastError = "Campaign cancelled before this recipient was dialed.";
                    await _database.UpdateBulkCallRecipientAsync(pending);
                    RefreshRecipientRow(pending);
                }
                campaign.Status = BulkCallCampaignStatus.Cancelled;
            }
            else
            {
                // One Failed or Unknown recipient anywhere in the campaign, including from earlier
                // runs, makes the result CompletedWithErrors.
                campaign.Status = recipients.Any(r => r.Status is BulkCallRecipientStatus.Failed or BulkCallRecipientStatus.Unknown)
                    ? BulkCallCampaignStatus.CompletedWithErrors
                    : BulkCallCampaignStatus.Completed;
            }

            // Counters and status are saved together with the completion time.
            campaign.CompletedAt = DateTime.UtcNow;
            await UpdateCampaignCountersAsync(campaign, recipients);
            await _database.UpdateBulkCallCampaignAsync(campaign);
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                ProgressText = campaign.Status switch
                {
                    BulkCallCampaignStatus.Completed => "کمپین تماس کامل شد",
                    BulkCallCampaignStatus.CompletedWithErrors => "کمپین کامل شد؛ برخی تماس‌ها خطا یا وضعیت نامشخص داشتند",
                    BulkCallCampaignStatus.Cancelled => "کمپین لغو شد",
                    _ => "کمپین پایان یافت"
                };
                CurrentRecipientText = string.Empty;
            });
        }
        catch (Exception ex)
        {
            // Any unexpected error leaves the campaign Paused, so it can be resumed if Pending
            // rows remain.
            _logger.LogError(ex, "Bulk call campaign {CampaignId} stopped unexpectedly", campaign.Id);
            campaign.Status = BulkCallCampaignStatus.Paused;
            await UpdateCampaignCountersAsync(campaign, recipients);
            await _database.UpdateBulkCallCampaignAsync(campaign);
            HasPendingResume = recipients.Any(r => r.Status == BulkCallRecipientStatus.Pending);
            await Application.Current.Dispatcher.InvokeAsync(() => ProgressText = "کمپین به دلیل خطای داخلی متوقف شد؛ امکان ادامه وجود دارد");
        }
        finally
        {
            // Runs after every kind of ending. HasPendingResume is recomputed here from the final
            // status, so only a Paused campaign with Pending rows is offered for resume.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                IsBulkCalling = false;
                IsBulkPaused = false;
                HasPendingResume = campaign.Status == BulkCallCampaignStatus.Paused &&
                    recipients.Any(r => r.Status == BulkCallRecipientStatus.Pending);
            });
            // Reloads the contacts so their call counts include this run; as on every reload, all
            // selections are cleared.
            await LoadRecentCampaignsAsync();
            await LoadContactsAsync();
        }
    }

    /// <summary>
    /// Counts down in one-second steps and updates the progress text each second. A cancel returns
    /// at once. A pause blocks inside the loop and then the countdown continues from where it
    /// stopped. Example: 5 seconds shows 00:05, 00:04 and so on down to 00:01, then returns.
    /// </summary>
    private async Task DelayWithControlsAsync(int seconds, string label)
    {
        var remaining = Math.Max(0, seconds);
        while (remaining > 0)
        {
            if (_cancelRequested) return;
            // Uses CurrentCampaign, the campaign the UI is showing, which during a run is the one
            // being dialed.
            if (_pauseRequested && CurrentCampaign != null)
            {
                await WaitWhilePausedAsync(CurrentCampaign);
                if (_cancelRequested) return;
            }
            await Application.Current.Dispatcher.InvokeAsync(() => ProgressText = label + ": " + FormatDuration(remaining));
            await Task.Delay(1000);
            remaining--;
        }
    }

    /// <summary>
    /// Returns at once unless a pause was requested. Otherwise it saves Paused, polls every 200 ms
    /// until resume or cancel, then saves Running again. On cancel it returns with the status still
    /// Paused, and the caller then sets Cancelled.
    /// </summary>
    private async Task WaitWhilePausedAsync(BulkCallCampaign campaign)
    {
        if (!_pauseRequested) return;

        // The check skips a duplicate Paused write when the campaign is already Paused.
        if (campaign.Status != BulkCallCampaignStatus.Paused)
        {
            campaign.Status = BulkCallCampaignStatus.Paused;
            await _database.UpdateBulkCallCampaignAsync(campaign);
        }

        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            IsBulkPaused = true;
            ProgressText = "کمپین متوقف است؛ تماس جاری تمام شده و شماره جدیدی گرفته نمی‌شود";
        });

        while (_pauseRequested && !_cancelRequested)
        {
            await Task.Delay(200);
        }

        if (_cancelRequested) return;
        campaign.Status = BulkCallCampaignStatus.Running;
        await _database.UpdateBulkCallCampaignAsync(campaign);
        await Application.Current.Dispatcher.InvokeAsync(() => IsBulkPaused = false);
    }

    /// <summary>
    /// Counts each status over all recipients and saves the campaign, then copies the counts to the
    /// bound properties on the dispatcher.
    /// </summary>
    private async Task UpdateCampaignCountersAsync(BulkCallCampaign campaign, List<BulkCallRecipient> recipients)
    {
        campaign.SucceededCount = recipients.Count(r => r.Status == BulkCallRecipientStatus.Connected);
        campaign.BusyCount = recipients.Count(r => r.Status == BulkCallRecipientStatus.Busy);
        campaign.NoAnswerCount = recipients.Count(r => r.Status == BulkCallRecipientStatus.NoAnswer);
        campaign.FailedCount = recipients.Count(r => r.Status == BulkCallRecipientStatus.Failed);
        campaign.UnknownCount = recipients.Count(r => r.Status == BulkCallRecipientStatus.Unknown);
        campaign.CancelledCount = recipients.Count(r => r.Status == BulkCallRecipientStatus.Cancelled);
        await _database.UpdateBulkCallCampaignAsync(campaign);
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            SucceededCount = campaign.SucceededCount;
            BusyCount = campaign.BusyCount;
            NoAnswerCount = campaign.NoAnswerCount;
            FailedCount = campaign.FailedCount;
            UnknownCount = campaign.UnknownCount;
            CancelledCount = campaign.CancelledCount;
            // Dialing rows are left out, so the row being called is not yet counted as processed.
            ProcessedCount = recipients.Count(r => r.Status is not BulkCallRecipientStatus.Pending and not BulkCallRecipientStatus.Dialing);
            // Example: 3 processed of 12 gives 25.0; a TotalCount of zero gives 0 rather than a
            // division by zero.
            Progress = TotalCount == 0 ? 0 : (double)ProcessedCount / TotalCount * 100.0;
        });
    }

    /// <summary>
    /// Sets the bound properties directly, so callers run it inside a dispatcher call. The six
    /// statuses summed below are all of them except Pending and Dialing, so the result matches
    /// UpdateCampaignCountersAsync.
    /// </summary>
    private void PrepareProgress(BulkCallCampaign campaign, List<BulkCallRecipient> recipients)
    {
        TotalCount = campaign.TotalCount;
        SucceededCount = recipients.Count(r => r.Status == BulkCallRecipientStatus.Connected);
        BusyCount = recipients.Count(r => r.Status == BulkCallRecipientStatus.Busy);
        NoAnswerCount = recipients.Count(r => r.Status == BulkCallRecipientStatus.NoAnswer);
        FailedCount = recipients.Count(r => r.Status == BulkCallRecipientStatus.Failed);
        UnknownCount = recipients.Count(r => r.Status == BulkCallRecipientStatus.Unknown);
        CancelledCount = recipients.Count(r => r.Status == BulkCallRecipientStatus.Cancelled);
        ProcessedCount = SucceededCount + BusyCount + NoAnswerCount + FailedCount + UnknownCount + CancelledCount;
        Progress = TotalCount == 0 ? 0 : (double)ProcessedCount / TotalCount * 100.0;
    }

    private bool CanPause() => CanPauseBulkCall;

    [RelayCommand(CanExecute = nameof(CanPause))]
    private void PauseBulkCall()
    {
        // Only sets the flag. The loop pauses at its next checkpoint, after the current call ends
        // or within one second of a delay.
        _pauseRequested = true;
        ProgressText = "درخواست توقف ثبت شد؛ تماس جاری به‌صورت امن تمام می‌شود...";
    }

    private bool CanResume() => CanResumeBulkCall;

    [RelayCommand(CanExecute = nameof(CanResume))]
    private void ResumeBulkCall()
    {
        // Resume is refused while the module is disconnected, which would otherwise trigger
        // another pause right away.
        if (!_simService.IsConnected)
        {
            _notificationService.AddNotification("دستگاه متصل نیست", "ابتدا SIM800L را متصل کنید.", Services.NotificationType.Warning);
            return;
        }
        _disconnectPauseAnnounced = false;
        // The polling wait sees this within 200 ms, saves Running, and dialing continues.
        _pauseRequested = false;
        IsBulkPaused = false;
        ProgressText = "ادامه کمپین تماس...";
    }

    private bool CanCancel() => CanCancelBulkCall;

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void CancelBulkCall()
    {
        // The pause flag is cleared too, so a paused wait loop exits and the run can finish as
        // Cancelled.
        _cancelRequested = true;
        _pauseRequested = false;
        IsBulkPaused = false;
        ProgressText = "درخواست لغو ثبت شد؛ تماس جاری تمام می‌شود و شماره جدیدی گرفته نخواهد شد...";
    }

    private bool CanResumeSaved() => HasResumableCampaign;

    [RelayCommand(CanExecute = nameof(CanResumeSaved))]
    private async Task ResumeSavedCampaign()
    {
        // Uses the latest incomplete campaign from the database, not CurrentCampaign.
        await _initializationTask;
        if (!_simService.IsConnected)
        {
            _notificationService.AddNotification("دستگاه متصل نیست", "ابتدا SIM800L را متصل کنید.", Services.NotificationType.Warning);
            return;
        }
        var campaign = await _database.GetLatestIncompleteBulkCallCampaignAsync();
        if (campaign == null) return;
        var recipients = await _database.GetBulkCallRecipientsAsync(campaign.Id);
        // With nothing Pending left there is nothing to resume, so the resume offer is cleared.
        if (!recipients.Any(r => r.Status == BulkCallRecipientStatus.Pending))
        {
            HasPendingResume = false;
            return;
        }
        // The audio is checked before the run, because every remaining call would use the stored
        // file or device.
        if (!ValidateCampaignAudio(campaign, out var audioError))
        {
            _notificationService.AddNotification("فایل صوتی در دسترس نیست", audioError, Services.NotificationType.Warning);
            return;
        }
        // Copying the campaign into the editor runs the change hooks, so its settings are also
        // saved as the current preferences.
        await LoadCampaignSettingsIntoEditorAsync(campaign);
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            CurrentCampaign = campaign;
            SetRecipientRows(recipients);
            PrepareProgress(campaign, recipients);
            IsBulkCalling = true;
            IsBulkPaused = false;
            HasPendingResume = false;
            ProgressText = "ادامه کمپین تماس...";
        });
        _pauseRequested = false;
        _cancelRequested = false;
        _disconnectPauseAnnounced = false;
        await RunCampaignAsync(campaign, recipients);
    }

    private bool CanDiscardSaved() => HasResumableCampaign;

    [RelayCommand(CanExecute = nameof(CanDiscardSaved))]
    private async Task DiscardSavedCampaign()
    {
        await _initializationTask;
        // Checked again after the await, since a run may have started meanwhile.
        if (!HasResumableCampaign || IsBulkCalling) return;
        var campaign = await _database.GetLatestIncompleteBulkCallCampaignAsync();
        if (campaign == null)
        {
            HasPendingResume = false;
            return;
        }
        var confirmed = await DialogHelper.ShowConfirm(
            "کمپین نیمه‌تمام لغو شود؟\nتماس‌های انجام‌شده دست‌نخورده می‌مانند و شماره‌های در انتظار دیگر شماره‌گیری نمی‌شوند.",
            "MainDialogHost",
            "تأیید حذف",
            "حذف",
            destructive: true);
        if (!confirmed) return;

        var recipients = await _database.GetBulkCallRecipientsAsync(campaign.Id);
        var now = DateTime.UtcNow;
        // Only rows never dialed change; completed outcomes and their counters are kept.
        foreach (var recipient in recipients.Where(r => r.Status == BulkCallRecipientStatus.Pending))
        {
            recipient.Status = BulkCallRecipientStatus.Cancelled;
            recipient.CompletedAt = now;
            recipient.LastError = "Campaign cancelled before this recipient was dialed.";
            await _database.UpdateBulkCallRecipientAsync(recipient);
        }
        campaign.Status = BulkCallCampaignStatus.Cancelled;
        campaign.CompletedAt = now;
        // This call already saves the campaign; the next line writes it again.
        await UpdateCampaignCountersAsync(campaign, recipients);
        await _database.UpdateBulkCallCampaignAsync(campaign);
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            CurrentCampaign = campaign;
            SetRecipientRows(recipients);
            PrepareProgress(campaign, recipients);
            HasPendingResume = false;
            CurrentRecipientText = string.Empty;
            ProgressText = "کمپین نیمه‌تمام لغو شد";
        });
        await LoadRecentCampaignsAsync();
    }

    /// <summary>
    /// Startup repair: a row left Dialing by a stop during a call becomes Unknown and is never
    /// redialed. The campaign becomes Paused if Pending rows remain; otherwise it is finished with
    /// or without errors.
    /// </summary>
    private async Task NormalizeInterruptedCampaignAsync()
    {
        var campaign = await _database.GetLatestIncompleteBulkCallCampaignAsync();
        if (campaign == null) return;
        var recipients = await _database.GetBulkCallRecipientsAsync(campaign.Id);
        var now = DateTime.UtcNow;

        foreach (var interrupted in recipients.Where(r => r.Status == BulkCallRecipientStatus.Dialing))
        {
            interrupted.Status = BulkCallRecipientStatus.Unknown;
            interrupted.CompletedAt = now;
            interrupted.LastError = "Application stopped while this call was in progress. The call is not retried automatically to avoid duplicate dialing.";
            await _database.UpdateBulkCallRecipientAsync(interrupted);
        }

        var hasPending = recipients.Any(r => r.Status == BulkCallRecipientStatus.Pending);
        campaign.Status = hasPending
            ? BulkCallCampaignStatus.Paused
            : recipients.Any(r => r.Status is BulkCallRecipientStatus.Failed or BulkCallRecipientStatus.Unknown)
                ? BulkCallCampaignStatus.CompletedWithErrors
                : BulkCallCampaignStatus.Completed;
        // An existing completion time is kept; only a missing one is set.
        if (!hasPending) campaign.CompletedAt ??= now;

        await UpdateCampaignCountersAsync(campaign, recipients);
        await _database.UpdateBulkCallCampaignAsync(campaign);
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            CurrentCampaign = campaign;
            SetRecipientRows(recipients);
            PrepareProgress(campaign, recipients);
            // This is what blocks new campaigns and offers resume or discard at startup.
            HasPendingResume = hasPending;
            if (hasPending)
            {
                ProgressText = "یک کمپین تماس نیمه‌تمام برای ادامه وجود دارد";
            }
        });
    }

    private async Task LoadRecentCampaignsAsync()
    {
        // Asks the database for at most 12 campaigns and replaces the bound list.
        var campaigns = await _database.GetBulkCallCampaignsAsync(12);
        await Application.Current.Dispatcher.InvokeAsync(() => RecentCampaigns = new ObservableCollection<BulkCallCampaign>(campaigns));
    }

    [RelayCommand]
    private async Task ShowCampaign(BulkCallCampaign? campaign)
    {
        // Viewing an old campaign is blocked during a run so the progress display and the editor
        // are not replaced.
        if (campaign == null || IsBulkCalling) return;
        var recipients = await _database.GetBulkCallRecipientsAsync(campaign.Id);
        // Viewing a campaign also loads its settings into the editor and saves them through the
        // change hooks.
        await LoadCampaignSettingsIntoEditorAsync(campaign);
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            CurrentCampaign = campaign;
            SetRecipientRows(recipients);
            PrepareProgress(campaign, recipients);
            ProgressText = CampaignStatusText(campaign.Status);
        });
    }

    private async Task LoadCampaignSettingsIntoEditorAsync(BulkCallCampaign campaign)
    {
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            DelaySeconds = campaign.DelaySeconds;
            BatchSize = campaign.BatchSize;
            RestSeconds = campaign.RestSeconds;
            ConsecutiveFailureLimit = campaign.ConsecutiveFailureLimit;
            RingTimeoutSeconds = campaign.RingTimeoutSeconds;
            InternalPlaybackSeconds = campaign.InternalPlaybackSeconds;
            SendFollowUpSms = campaign.SendFollowUpSms;
            FollowUpSmsMessage = campaign.FollowUpSmsMessage;
            MinimumDurationForSms = campaign.MinimumDurationForSms;
            // The module-audio flag is applied only when the connected module allows internal
            // audio.
            UseInternalModuleAudio = campaign.UseInternalModuleAudio && CanUseInternalAudio;
            SelectedModuleAudio = campaign.ModuleAudioName;
            // A campaign without a local path leaves the current file choice alone. A path not
            // found among SavedSounds sets the choice to null.
            if (!string.IsNullOrWhiteSpace(campaign.AudioFilePath))
            {
                SelectedAudioFile = _audioViewModel.SavedSounds.FirstOrDefault(x => string.Equals(x.FilePath, campaign.AudioFilePath, StringComparison.OrdinalIgnoreCase));
            }
        });
    }

    /// <summary>
    /// In module mode, checks that internal audio is allowed and that a file name is stored and
    /// still on the module. In local mode, checks that the file exists and the stored output device
    /// is still listed.
    /// </summary>
    private bool ValidateCampaignAudio(BulkCallCampaign campaign, out string error)
    {
        if (campaign.UseInternalModuleAudio)
        {
            if (!CanUseInternalAudio)
            {
                error = "مدل متصل از پخش فایل داخلی پشتیبانی نمی‌کند.";
                return false;
            }
            if (string.IsNullOrWhiteSpace(campaign.ModuleAudioName))
            {
                error = "فایل صوتی داخلی این کمپین مشخص نیست.";
                return false;
            }
            // An empty module file list is treated as unknown, so the stored name is accepted
            // rather than rejected.
            if (ModuleFiles.Count > 0 && !ModuleFiles.Contains(campaign.ModuleAudioName))
            {
                error = "فایل صوتی داخلی این کمپین دیگر روی ماژول وجود ندارد.";
                return false;
            }
            error = string.Empty;
            return true;
        }

        if (string.IsNullOrWhiteSpace(campaign.AudioFilePath) || !File.Exists(campaign.AudioFilePath))
        {
            error = "فایل صوتی محلی کمپین حذف یا جابه‌جا شده است.";
            return false;
        }
        if (string.IsNullOrWhiteSpace(campaign.OutputDevice))
        {
            error = "خروجی صدای تماس برای این کمپین ثبت نشده است.";
            return false;
        }
        // As with module files, an empty device list lets the stored device pass.
        if (_audioViewModel.AvailablePlaybackDevices.Count > 0 && !_audioViewModel.AvailablePlaybackDevices.Contains(campaign.OutputDevice))
        {
            error = "خروجی صدای ثبت‌شده برای این کمپین دیگر در ویندوز در دسترس نیست.";
            return false;
        }
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Builds one row view model per recipient that wraps the same object, so later changes to the
    /// recipient appear after a Refresh.
    /// </summary>
    private void SetRecipientRows(IEnumerable<BulkCallRecipient> recipients) =>
        CurrentRecipients = new ObservableCollection<BulkCallRecipientRowViewModel>(
            recipients.Select(r =>
            {
                var row = new BulkCallRecipientRowViewModel { Model = r };
                row.Refresh();
                return row;
            }));

    private void RefreshRecipientRow(BulkCallRecipient recipient)
    {
        // Dispatcher.Invoke is synchronous, so the row is updated before the loop goes on. A
        // recipient with no row is skipped.
        Application.Current.Dispatcher.Invoke(() =>
        {
            var row = CurrentRecipients.FirstOrDefault(r => r.Model.Id == recipient.Id);
            row?.Refresh();
        });
    }

    /// <summary>
    /// Internal audio is allowed unless the model name contains "SIM800L", ignoring case; an empty
    /// model name allows it. When it is refused, the module-audio flag is forced off.
    /// </summary>
    private void UpdateModuleCapabilities()
    {
        var model = _simService.ModelName ?? string.Empty;
        CanUseInternalAudio = string.IsNullOrWhiteSpace(model) ||
                              !model.Contains("SIM800L", StringComparison.OrdinalIgnoreCase);
        if (!CanUseInternalAudio)
        {
            UseInternalModuleAudio = false;
        }
    }

    /// <summary>
    /// Only the call output device, volume and noise-reduction changes can affect start
    /// availability or the output text.
    /// </summary>
    private void HandleAudioSettingsPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(AudioManagementViewModel.SelectedCallOutputDevice)
            or nameof(AudioManagementViewModel.OutputVolume)
            or nameof(AudioManagementViewModel.ApplyNoiseReduction))
        {
            Application.Current?.Dispatcher.InvokeAsync(() =>
            {
                OnPropertyChanged(nameof(CanStartBulkCall));
                OnPropertyChanged(nameof(CallOutputDeviceText));
                StartBulkCallCommand.NotifyCanExecuteChanged();
            });
        }
    }

    private void HandleConnectionStatusChanged(bool isConnected)
    {
        // Runs synchronously on the UI thread. A reconnect does not resume a paused run; it only
        // changes the progress text so the user knows to press resume.
        Application.Current.Dispatcher.Invoke(() =>
        {
            UpdateModuleCapabilities();
            OnPropertyChanged(nameof(CanStartBulkCall));
            StartBulkCallCommand.NotifyCanExecuteChanged();
            if (isConnected && IsBulkPaused)
            {
                ProgressText = "دستگاه دوباره متصل شد؛ برای ادامه دکمه ادامه را بزنید";
            }
        });

        // After a reconnect, module files are reloaded in the background; errors there are only
        // logged.
        if (isConnected)
        {
            _ = RefreshModuleFilesSafelyAsync();
        }
    }

    private async Task RefreshModuleFilesOnUiAsync()
    {
        // InvokeAsync returns a dispatcher operation that wraps a Task; the first await gets that
        // Task from the UI thread, the second waits for the refresh to finish.
        await await Application.Current.Dispatcher.InvokeAsync(_audioViewModel.RefreshModuleFilesAsync);
    }

    private async Task RefreshModuleFilesSafelyAsync()
    {
        try
        {
            await RefreshModuleFilesOnUiAsync();
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Keeps the chosen module file if it is still listed; otherwise picks the first
                // listed file, or null when there are none.
                if (string.IsNullOrWhiteSpace(SelectedModuleAudio) || !ModuleFiles.Contains(SelectedModuleAudio))
                {
                    SelectedModuleAudio = ModuleFiles.FirstOrDefault();
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not refresh module audio files for bulk calling");
        }
    }

    /// <summary>
    /// Called with fire-and-forget from every change hook. Failures are logged and the in-memory
    /// value stays.
    /// </summary>
    private async Task PersistSettingSafelyAsync(string key, string value)
    {
        try
        {
            await _database.SaveSettingAsync(key, value);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not persist bulk call setting {SettingKey}", key);
        }
    }

    private static bool IsSupportedAudioFile(AudioFileViewModel file)
    {
        // The extension comes from the file name, or from the path when there is no name; a file
        // with no extension is not supported.
        var ext = Path.GetExtension(file.FileName ?? file.FilePath ?? string.Empty);
        return ext.Equals(".wav", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".mp3", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".m4a", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".aac", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".ogg", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".oga", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".wma", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".amr", StringComparison.OrdinalIgnoreCase);
    }

    private static string ToNationalDisplay(string phoneNumber)
    {
        var normalized = PhoneHelper.NormalizePhoneNumber(phoneNumber);
        // Example: "+98123456789" is shown as "0123456789"; any other form is shown as normalized.
        return normalized.StartsWith("+98", StringComparison.Ordinal)
            ? "0" + normalized[3..]
            : normalized;
    }

    private static string? TrimNullableError(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Error text is cut to at most 500 characters before it is saved; blank text becomes null.
        return value.Length <= 500 ? value : value[..500];
    }

    /// <summary>
    /// Never null: a blank message is replaced by a fixed placeholder.
    /// </summary>
    private static string TrimError(string value) => TrimNullableError(value) ?? "خطای نامشخص";

    private static string FormatDuration(int seconds)
    {
        var t = TimeSpan.FromSeconds(Math.Max(0, seconds));
        // Example: 75 seconds gives "01:15" and 3725 gives "01:02:05"; the hours part appears only
        // from one hour up.
        return t.TotalHours >= 1
            ? t.ToString("hh\\:mm\\:ss")
            : t.ToString("mm\\:ss");
    }

    /// <summary>
    /// Maps each campaign status to the text shown when an old campaign is opened; values outside
    /// the enum get a generic label.
    /// </summary>
    private static string CampaignStatusText(BulkCallCampaignStatus status) => status switch
    {
        BulkCallCampaignStatus.Draft => "پیش‌نویس",
        BulkCallCampaignStatus.Running => "در حال اجرا",
        BulkCallCampaignStatus.Paused => "متوقف",
        BulkCallCampaignStatus.Completed => "کامل شده",
        BulkCallCampaignStatus.CompletedWithErrors => "کامل شده با خطا",
        BulkCallCampaignStatus.Cancelled => "لغو شده",
        _ => "نامشخص"
    };
}
