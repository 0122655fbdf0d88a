/*
 * Drives a bulk SMS screen: it picks unique dialable contacts, renders a personal message for
 * each, and records a campaign with one recipient row per contact before sending them one at a
 * time through the outbound SMS queue. The send loop runs inside the start or resume command and
 * watches two volatile flags that the pause, resume and cancel commands set. Every recipient's
 * status is saved before and after its send, so at startup the recovery step can compare leftover
 * Running or Pending rows with the queue's job records and either settle them or leave the
 * campaign Paused for resuming. Counters, progress text and command availability are pushed to
 * bound properties through the WPF dispatcher.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CallAgent.Core;
using CallAgent.Core.Enums;
using CallAgent.Core.Interfaces;
using CallAgent.Core.Models;
using CallAgent.Core.Sim800L;
using CallAgent.UI.Helpers;
using CallAgent.UI.Services;
using Microsoft.Extensions.Logging;

namespace CallAgent.UI.ViewModels;

public partial class BulkSmsViewModel : ObservableObject
{
    private readonly IDatabaseService _database;
    private readonly IOutboundSmsQueueService _outboundSmsQueue;
    private readonly ISim800LService _simService;
    private readonly NotificationService _notificationService;
    private readonly ILogger<BulkSmsViewModel> _logger;
    /// <summary>
    /// Holds every loaded contact, whatever the search filter shows; selection is read from here,
    /// so selections survive filtering.
    /// </summary>
    private readonly List<BulkSmsContactItem> _allContacts = new();
    /// <summary>
    /// Started by the constructor and awaited by the start and discard commands, so they do not act
    /// before saved settings are loaded and an interrupted campaign has been recovered.
    /// </summary>
    private readonly Task _initializationTask;
    /// <summary>
    /// Polled by the send loop and by WaitWhilePausedAsync; volatile so a change made by a command
    /// is seen on the loop's next read.
    /// </summary>
    private volatile bool _pauseRequested;
    /// <summary>
    /// Checked before and after each send and during waits; once true the loop stops taking new
    /// recipients and the rest are marked Cancelled.
    /// </summary>
    private volatile bool _cancelRequested;
    /// <summary>
    /// Makes the lost-connection warning appear once per run; the resume command clears it so a
    /// later disconnect warns again.
    /// </summary>
    private bool _disconnectPauseAnnounced;
    /// <summary>
    /// Collapses several contact messages into one queued reload until that reload starts.
    /// </summary>
    private bool _contactsReloadQueued;

    [ObservableProperty] private ObservableCollection<BulkSmsContactItem> _availableContacts = new();
    [ObservableProperty] private ObservableCollection<BulkSmsRecipientRowViewModel> _currentRecipients = new();
    [ObservableProperty] private ObservableCollection<BulkSmsCampaign> _recentCampaigns = new();
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MessageCharacterCount), nameof(MessageSegmentCount), nameof(EstimatedTotalSegments), nameof(CanStartBulkSms))]
    private string _messageText = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStartBulkSms), nameof(CanPauseBulkSms), nameof(CanResumeBulkSms), nameof(CanCancelBulkSms))]
    private bool _isBulkSending;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanPauseBulkSms), nameof(CanResumeBulkSms))]
    private bool _isBulkPaused;
    /// <summary>
    /// Default delay between sends; saved values and edits are clamped to 2..300 seconds.
    /// </summary>
    [ObservableProperty] private int _delaySeconds = 2;
    /// <summary>
    /// Default number of failed or uncertain sends in a row before the loop pauses itself; clamped
    /// to 1..20.
    /// </summary>
    [ObservableProperty] private int _consecutiveFailureLimit = 3;
    [ObservableProperty] private int _selectedCount;
    [ObservableProperty] private int _totalCount;
    [ObservableProperty] private int _processedCount;
    [ObservableProperty] private int _succeededCount;
    [ObservableProperty] private int _failedCount;
    [ObservableProperty] private int _unknownCount;
    [ObservableProperty] private int _cancelledCount;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _progressText = "آماده";
    [ObservableProperty] private string _currentRecipientText = string.Empty;
    [ObservableProperty] private BulkSmsCampaign? _currentCampaign;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasResumableCampaign))]
    private bool _hasPendingResume;

    public BulkSmsViewModel(
        IDatabaseService database,
        IOutboundSmsQueueService outboundSmsQueue,
        ISim800LService simService,
        NotificationService notificationService,
        ILogger<BulkSmsViewModel> logger)
    {
        _database = database;
        _outboundSmsQueue = outboundSmsQueue;
        _simService = simService;
        _notificationService = notificationService;
        _logger = logger;
        // The handler only re-evaluates whether sending can start and updates the progress text;
        // it never resumes a paused campaign by itself.
        _simService.OnConnectionStatusChanged += HandleConnectionStatusChanged;
        // The task is kept rather than awaited here, since a constructor cannot await.
        _initializationTask = InitializeAsync();
        // The messenger holds the recipient weakly, so this registration does not keep the view
        // model alive.
        WeakReferenceMessenger.Default.Register<ContactAddedMessage>(this, (_, _) => QueueContactsReload());
        WeakReferenceMessenger.Default.Register<ContactDeletedMessage>(this, (_, _) => QueueContactsReload());
    }

    /// <summary>
    /// Counts UTF-16 characters of the raw template, before placeholders are replaced.
    /// </summary>
    public int MessageCharacterCount => MessageText?.Length ?? 0;
    public int MessageSegmentCount
    {
        get
        {
            // A message the helper cannot split is shown as the maximum segment count rather than
            // failing the binding.
            try { return PduHelper.GetSegmentCount(MessageText); }
            catch { return PduHelper.MaxSegments; }
        }
    }

    /// <summary>
    /// Sums the segments of the message as rendered for each selected contact, because names and
    /// numbers change its length; with nothing selected it falls back to the raw template's count,
    /// and any contact whose rendered text cannot be split makes the whole estimate int.MaxValue.
    /// </summary>
    public int EstimatedTotalSegments
    {
        get
        {
            if (string.IsNullOrWhiteSpace(MessageText)) return 0;
            var selected = _allContacts.Where(c => c.IsSelected).ToList();
            if (selected.Count == 0) return MessageSegmentCount;
            var total = 0;
            foreach (var contact in selected)
            {
                try
                {
                    var rendered = RenderMessage(MessageText, contact.Name, contact.PhoneNumber);
                    total += PduHelper.GetSegmentCount(rendered);
                }
                catch { return int.MaxValue; }
            }
            return total;
        }
    }

    /// <summary>
    /// Start requires an idle, connected modem, no saved campaign waiting to be resumed or
    /// discarded, at least one selected contact and a non-blank message.
    /// </summary>
    public bool CanStartBulkSms => !IsBulkSending
        && !HasPendingResume
        && _simService.IsConnected
        && SelectedCount > 0
        && !string.IsNullOrWhiteSpace(MessageText);
    public bool CanPauseBulkSms => IsBulkSending && !IsBulkPaused;
    public bool CanResumeBulkSms => IsBulkSending && IsBulkPaused;
    public bool CanCancelBulkSms => IsBulkSending;
    public bool HasResumableCampaign => HasPendingResume && !IsBulkSending;

    /// <summary>
    /// Runs in order: preferences, contacts, recovery of an interrupted campaign, then the recent
    /// list, so the list shows statuses already corrected by recovery. A failure in any step skips
    /// the steps after it, is logged and raises an error notification.
    /// </summary>
    private async Task InitializeAsync()
    {
        try
        {
            await LoadPreferencesAsync();
            await LoadContactsAsync();
            await NormalizeInterruptedCampaignAsync();
            await LoadRecentCampaignsAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Bulk SMS initialization failed");
            _notificationService.AddNotification("خطا", "بخش پیامک انبوه کامل بارگذاری نشد.", NotificationType.Error);
        }
    }

    /// <summary>
    /// The three settings are read off the UI thread and applied on the dispatcher; values that do
    /// not parse as integers leave the defaults, and parsed ones are clamped, e.g. a saved delay of
    /// 1 becomes 2.
    /// </summary>
    private async Task LoadPreferencesAsync()
    {
        var draft = await _database.GetSettingAsync("BulkSms_DraftMessage");
        var delay = await _database.GetSettingAsync("BulkSms_DelaySeconds");
        var failureLimit = await _database.GetSettingAsync("BulkSms_FailureLimit");

        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            if (draft != null) MessageText = draft;
            if (int.TryParse(delay, out var parsedDelay)) DelaySeconds = Math.Clamp(parsedDelay, 2, 300);
            if (int.TryParse(failureLimit, out var parsedFailureLimit))
                ConsecutiveFailureLimit = Math.Clamp(parsedFailureLimit, 1, 20);
        });
    }

    /// <summary>
    /// Normalizes each number, drops those the helper finds not dialable, and keeps only the first
    /// contact per normalized number, so two entries for the same number yield one item; blank
    /// names get a placeholder.
    /// </summary>
    private async Task LoadContactsAsync()
    {
        var contacts = await _database.GetContactsAsync();
        var unique = contacts
            .Select(c => new { Contact = c, Phone = PhoneHelper.NormalizePhoneNumber(c.PhoneNumber) })
            .Where(x => PhoneHelper.IsDialablePhoneNumber(x.Phone))
            .GroupBy(x => x.Phone, StringComparer.Ordinal)
            .Select(g => g.First())
            .Select(x => new BulkSmsContactItem
            {
                ContactId = x.Contact.Id,
                Name = string.IsNullOrWhiteSpace(x.Contact.Name) ? "بدون نام" : x.Contact.Name,
                PhoneNumber = x.Phone
            })
            .ToList();

        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // Reloading replaces the items with new objects, so earlier selections are dropped.
            _allContacts.Clear();
            foreach (var contact in unique)
            {
                // Each item reports its own selection change, which keeps SelectedCount, the
                // segment estimate and the start command current.
                contact.PropertyChanged += (_, args) =>
                {
                    if (args.PropertyName == nameof(BulkSmsContactItem.IsSelected))
                        UpdateSelectionSummary();
                };
                _allContacts.Add(contact);
            }
            FilterContacts();
            UpdateSelectionSummary();
        });
    }

    /// <summary>
    /// Matches the search text case-insensitively against names and through the phone helper
    /// against numbers; a blank search shows every contact. A new collection is assigned each time,
    /// which raises a single change for the whole list.
    /// </summary>
    private void FilterContacts()
    {
        IEnumerable<BulkSmsContactItem> filtered = _allContacts;
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            filtered = filtered.Where(c =>
                c.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase)
                || PhoneHelper.MatchesPhoneSearch(c.PhoneNumber, SearchText));
        }

        AvailableContacts = new ObservableCollection<BulkSmsContactItem>(filtered);
    }

    /// <summary>
    /// Recounts from _allContacts rather than the filtered view, so hidden selected contacts still
    /// count.
    /// </summary>
    private void UpdateSelectionSummary()
    {
        SelectedCount = _allContacts.Count(c => c.IsSelected);
        OnPropertyChanged(nameof(EstimatedTotalSegments));
        OnPropertyChanged(nameof(CanStartBulkSms));
        StartBulkSmsCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void SelectAllFiltered()
    {
        // Only the visible contacts are selected; each change also runs the summary through the
        // item's handler, and the final call covers an empty list.
        foreach (var contact in AvailableContacts) contact.IsSelected = true;
        UpdateSelectionSummary();
    }

    [RelayCommand]
    private void ClearSelection()
    {
        foreach (var contact in _allContacts) contact.IsSelected = false;
        UpdateSelectionSummary();
    }

    [RelayCommand]
    private async Task RefreshContacts()
    {
        // Reloading during a send is skipped, so a contact message arriving then is dropped rather
        // than deferred.
        if (IsBulkSending) return;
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
        Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            // The flag is cleared before the reload runs, so a message arriving during the reload
            // queues one more.
            _contactsReloadQueued = false;
            await RefreshContacts();
        });
    }

    private bool CanStart() => CanStartBulkSms;

    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task StartBulkSms()
    {
        // Waits for startup so a draft, settings or a resumable campaign found at startup are in
        // place, then rechecks the start conditions because they may have changed while waiting.
        await _initializationTask;
        if (!CanStartBulkSms) return;

        // Groups selected contacts by normalized number again and keeps the first of each group,
        // so each number gets one recipient row.
        var recipients = _allContacts
            .Where(c => c.IsSelected)
            .GroupBy(c => PhoneHelper.NormalizePhoneNumber(c.PhoneNumber), StringComparer.Ordinal)
            .Select(group => group.First())
            .ToList();
        if (recipients.Count == 0) return;

        try
        {
            // Renders and measures every recipient's message before asking for confirmation; any
            // exception from the segment count is taken as a message too long to send and aborts
            // before anything is saved.
            foreach (var contact in recipients)
                PduHelper.GetSegmentCount(RenderMessage(MessageText, contact.Name, contact.PhoneNumber));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Bulk SMS template exceeds modem SMS limits");
            _notificationService.AddNotification("متن نامعتبر",
                "متن پیام برای ارسال پیامک بیش از حد طولانی است.", NotificationType.Warning);
            return;
        }

        // The confirmation shows the real total across all rendered messages, e.g. three
        // recipients whose messages take 1, 2 and 1 segments give 4.
        var estimatedSegments = recipients.Sum(contact =>
            PduHelper.GetSegmentCount(RenderMessage(MessageText, contact.Name, contact.PhoneNumber)));
        var confirmed = await DialogHelper.ShowConfirm(
            $"ارسال پیامک انبوه برای {recipients.Count} گیرنده شروع شود؟\nبرآورد مصرف: {estimatedSegments} Segment پیامک.\nعملیات پس از شروع به‌صورت صف‌بندی‌شده اجرا می‌شود.",
            title: "تأیید شروع ارسال",
            confirmText: "شروع ارسال");
        if (!confirmed) return;

        var campaign = new BulkSmsCampaign
        {
            Id = Guid.NewGuid().ToString("N"),
            MessageTemplate = MessageText,
            Status = BulkSmsCampaignStatus.Running,
            TotalCount = recipients.Count,
            DelaySeconds = DelaySeconds,
            ConsecutiveFailureLimit = ConsecutiveFailureLimit,
            CreatedAt = DateTime.UtcNow,
            StartedAt = DateTime.UtcNow
        };

        // Each row stores its fully rendered message, so a resumed campaign sends the same text
        // even if the template is edited later; a contact id of zero or less is stored as null.
        var recipientRows = recipients.Select((contact, index) => new BulkSmsRecipient
        {
            Id = Guid.NewGuid().ToString("N"),
            CampaignId = campaign.Id,
            ContactId = contact.ContactId > 0 ? contact.ContactId : null,
            ContactName = contact.Name,
            PhoneNumber = PhoneHelper.NormalizePhoneNumber(contact.PhoneNumber),
            Message = RenderMessage(MessageText, contact.Name, contact.PhoneNumber),
            Status = BulkSmsRecipientStatus.Pending,
            CreatedAt = DateTime.UtcNow.AddTicks(index)
        }).ToList();

        // The campaign and its rows are saved before any send, so an interruption from here on
        // leaves records that startup recovery can examine.
        await _database.AddBulkSmsCampaignAsync(campaign);
        await _database.AddBulkSmsRecipientsAsync(recipientRows);

        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // Selection is cleared once the recipients are saved; the campaign now works from its
            // own rows.
            foreach (var contact in _allContacts) contact.IsSelected = false;
            UpdateSelectionSummary();
            CurrentCampaign = campaign;
            SetRecipientRows(recipientRows);
            PrepareProgress(campaign, recipientRows);
            IsBulkSending = true;
            IsBulkPaused = false;
            HasPendingResume = false;
            ProgressText = $"شروع ارسال به {campaign.TotalCount} گیرنده";
        });

        // The flags are reset just before the loop so a pause or cancel left from an earlier run
        // does not carry over.
        _pauseRequested = false;
        _cancelRequested = false;
        _disconnectPauseAnnounced = false;
        await RunCampaignAsync(campaign, recipientRows);
    }

    /// <summary>
    /// Sends to every Pending recipient in creation order, one at a time. Each send is bracketed by
    /// saves of the recipient's status, a counter update and a check of the pause and cancel flags;
    /// the campaign ends as Cancelled, Completed or CompletedWithErrors, or as Paused if an
    /// exception escapes the loop.
    /// </summary>
    private async Task RunCampaignAsync(BulkSmsCampaign campaign, List<BulkSmsRecipient> recipients)
    {
        // Counts failed or uncertain sends in a row; a success resets it to zero.
        var consecutiveFailures = 0;
        try
        {
            campaign.Status = BulkSmsCampaignStatus.Running;
            // Keeps the original start time when a saved campaign is resumed and clears any
            // completion time.
            campaign.StartedAt ??= DateTime.UtcNow;
            campaign.CompletedAt = null;
            await _database.UpdateBulkSmsCampaignAsync(campaign);

            // OrderBy buffers the filtered rows when the loop starts, so status changes made
            // inside the loop do not alter which rows are visited.
            foreach (var recipient in recipients.Where(r => r.Status == BulkSmsRecipientStatus.Pending).OrderBy(r => r.CreatedAt))
            {
                if (_cancelRequested) break;
                // A lost connection is treated as a pause request, so the wait below blocks until
                // the user resumes or cancels.
                if (!_simService.IsConnected)
                {
                    _pauseRequested = true;
                    if (!_disconnectPauseAnnounced)
                    {
                        _disconnectPauseAnnounced = true;
                        _notificationService.AddNotification("ارسال متوقف شد",
                            "اتصال SIM800L قطع است. پس از اتصال مجدد، ادامه را بزنید.", NotificationType.Warning);
                    }
                }

                await WaitWhilePausedAsync(campaign);
                if (_cancelRequested) break;

                // The recipient is saved as Running before the send so that, after a crash,
                // recovery knows a send may have started and looks up the queue job for this
                // recipient.
                recipient.Status = BulkSmsRecipientStatus.Running;
                recipient.StartedAt = DateTime.UtcNow;
                recipient.AttemptCount++;
                recipient.LastError = null;
                await _database.UpdateBulkSmsRecipientAsync(recipient);
                RefreshRecipientRow(recipient);

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    CurrentRecipientText = $"در حال ارسال به {recipient.ContactName} - {ToNationalDisplay(recipient.PhoneNumber)}";
                    ProgressText = $"در حال ارسال پیام {ProcessedCount + 1} از {TotalCount}";
                });

                try
                {
                    // Passing the campaign and recipient ids links the queued job to this row,
                    // which is how recovery finds it. CancellationToken.None means a cancel never
                    // interrupts a send in progress; it is acted on after the send returns.
                    await _outboundSmsQueue.QueueAndWaitAsync(
                        recipient.PhoneNumber,
                        recipient.Message,
                        "bulk-campaign",
                        OutboundSmsJobPriority.Normal,
                        CancellationToken.None,
                        campaign.Id,
                        recipient.Id);
                    recipient.Status = BulkSmsRecipientStatus.Succeeded;
                    recipient.CompletedAt = DateTime.UtcNow;
                    recipient.LastError = null;
                    consecutiveFailures = 0;
                }
                catch (SmsDeliveryUncertainException ex)
                {
                    // An uncertain delivery is kept separate from failure in the counts but still
                    // advances the consecutive-failure counter.
                    recipient.Status = BulkSmsRecipientStatus.DeliveryUncertain;
                    recipient.CompletedAt = DateTime.UtcNow;
                    recipient.LastError = TrimError(ex.Message);
                    consecutiveFailures++;
                    _logger.LogWarning(ex, "Bulk SMS delivery state unknown for {PhoneNumber}",
                        PhoneHelper.MaskForLog(recipient.PhoneNumber));
                }
                catch (Exception ex)
                {
                    recipient.Status = BulkSmsRecipientStatus.Failed;
                    recipient.CompletedAt = DateTime.UtcNow;
                    recipient.LastError = TrimError(ex.Message);
                    consecutiveFailures++;
                    _logger.LogError(ex, "Bulk SMS failed for {PhoneNumber}",
                        PhoneHelper.MaskForLog(recipient.PhoneNumber));
                }

                await _database.UpdateBulkSmsRecipientAsync(recipient);
                RefreshRecipientRow(recipient);
                await UpdateCampaignCountersAsync(campaign, recipients);

                // Math.Max keeps the threshold at least 1. With a limit of 3, fail, fail, succeed,
                // fail does not pause, but three failures in a row do; the counter is not reset
                // when pausing, so after a resume the next failure pauses again at once.
                if (consecutiveFailures >= Math.Max(1, campaign.ConsecutiveFailureLimit))
                {
                    _pauseRequested = true;
                    _notificationService.AddNotification("توقف خودکار",
                        $"پس از {consecutiveFailures} خطای متوالی، کمپین برای بررسی اتصال متوقف شد.",
                        NotificationType.Warning);
                }

                if (_cancelRequested) break;
                await WaitWhilePausedAsync(campaign);
                if (_cancelRequested) break;

                // The delay is skipped after the last pending recipient, so a finished campaign
                // does not wait needlessly.
                if (campaign.DelaySeconds > 0
                    && recipients.Any(r => r.Status == BulkSmsRecipientStatus.Pending))
                {
                    var remaining = campaign.DelaySeconds;
                    // Counts down one second at a time so the text can show the remaining seconds,
                    // e.g. a delay of 3 shows 3, 2 and 1; a pause or cancel breaks the countdown
                    // and is handled at the top of the next pass.
                    while (remaining > 0)
                    {
                        if (_cancelRequested || _pauseRequested) break;
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                            ProgressText = $"ارسال بعدی تا {remaining} ثانیه دیگر");
                        await Task.Delay(1000);
                        remaining--;
                    }
                }
            }

            // Only rows still Pending are cancelled; rows already sent, failed or uncertain keep
            // their outcome.
            if (_cancelRequested)
            {
                foreach (var pending in recipients.Where(r => r.Status == BulkSmsRecipientStatus.Pending))
                {
                    pending.Status = BulkSmsRecipientStatus.Cancelled;
                    pending.CompletedAt = DateTime.UtcNow;
                    pending.LastError = "Campaign cancelled before this recipient was sent.";
                    await _database.UpdateBulkSmsRecipientAsync(pending);
                    RefreshRecipientRow(pending);
                }
                campaign.Status = BulkSmsCampaignStatus.Cancelled;
            }
            else
            {
                // A run counts as having errors if any recipient failed or ended uncertain;
                // cancelled rows alone do not make it CompletedWithErrors.
                campaign.Status = recipients.Any(r => r.Status is BulkSmsRecipientStatus.Failed or BulkSmsRecipientStatus.DeliveryUncertain)
                    ? BulkSmsCampaignStatus.CompletedWithErrors
                    : BulkSmsCampaignStatus.Completed;
            }
            campaign.CompletedAt = DateTime.UtcNow;
            await UpdateCampaignCountersAsync(campaign, recipients);
            await _database.UpdateBulkSmsCampaignAsync(campaign);
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                ProgressText = campaign.Status switch
                {
                    BulkSmsCampaignStatus.Completed => "کمپین با موفقیت کامل شد",
                    BulkSmsCampaignStatus.CompletedWithErrors => "کمپین کامل شد؛ برخی ارسال‌ها ناموفق یا نامشخص بودند",
                    BulkSmsCampaignStatus.Cancelled => "کمپین لغو شد",
                    _ => "کمپین پایان یافت"
                };
                CurrentRecipientText = string.Empty;
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Bulk SMS campaign {CampaignId} stopped unexpectedly", campaign.Id);
            // An unexpected exception leaves the campaign Paused so its pending recipients can be
            // resumed later instead of being lost.
            campaign.Status = BulkSmsCampaignStatus.Paused;
            await UpdateCampaignCountersAsync(campaign, recipients);
            await _database.UpdateBulkSmsCampaignAsync(campaign);
            HasPendingResume = recipients.Any(r => r.Status == BulkSmsRecipientStatus.Pending);
            await Application.Current.Dispatcher.InvokeAsync(() =>
                ProgressText = "کمپین به دلیل خطای داخلی متوقف شد؛ امکان ادامه وجود دارد");
        }
        finally
        {
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                IsBulkSending = false;
                IsBulkPaused = false;
                // A resumable campaign is offered again only when the run ended Paused and pending
                // recipients remain, which after a normal end or cancel is false.
                HasPendingResume = campaign.Status == BulkSmsCampaignStatus.Paused
                    && recipients.Any(r => r.Status == BulkSmsRecipientStatus.Pending);
            });
            await LoadRecentCampaignsAsync();
        }
    }

    /// <summary>
    /// Returns at once unless a pause was requested. Otherwise it saves the Paused status once,
    /// then polls every 200 ms until the pause is lifted or a cancel arrives; on resume it saves
    /// Running again, while on cancel it returns leaving the status for the caller to set.
    /// </summary>
    private async Task WaitWhilePausedAsync(BulkSmsCampaign campaign)
    {
        if (!_pauseRequested) return;
        if (campaign.Status != BulkSmsCampaignStatus.Paused)
        {
            campaign.Status = BulkSmsCampaignStatus.Paused;
            await _database.UpdateBulkSmsCampaignAsync(campaign);
        }

        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            IsBulkPaused = true;
            ProgressText = "کمپین متوقف است؛ برای ادامه دکمه ادامه را بزنید";
        });

        while (_pauseRequested && !_cancelRequested)
            await Task.Delay(200);
        if (_cancelRequested) return;

        campaign.Status = BulkSmsCampaignStatus.Running;
        await _database.UpdateBulkSmsCampaignAsync(campaign);
        await Application.Current.Dispatcher.InvokeAsync(() => IsBulkPaused = false);
    }

    /// <summary>
    /// Recomputes all counters from the recipient statuses rather than incrementing them, saves
    /// them with the campaign and mirrors them into the bound properties.
    /// </summary>
    private async Task UpdateCampaignCountersAsync(BulkSmsCampaign campaign, List<BulkSmsRecipient> recipients)
    {
        campaign.SucceededCount = recipients.Count(r => r.Status == BulkSmsRecipientStatus.Succeeded);
        campaign.FailedCount = recipients.Count(r => r.Status == BulkSmsRecipientStatus.Failed);
        campaign.UnknownCount = recipients.Count(r => r.Status == BulkSmsRecipientStatus.DeliveryUncertain);
        campaign.CancelledCount = recipients.Count(r => r.Status == BulkSmsRecipientStatus.Cancelled);
        await _database.UpdateBulkSmsCampaignAsync(campaign);

        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            SucceededCount = campaign.SucceededCount;
            FailedCount = campaign.FailedCount;
            UnknownCount = campaign.UnknownCount;
            CancelledCount = campaign.CancelledCount;
            // Processed counts every finished outcome, including cancelled rows, so after a cancel
            // the bar reaches 100 percent.
            ProcessedCount = recipients.Count(r => r.Status is BulkSmsRecipientStatus.Succeeded
                or BulkSmsRecipientStatus.Failed or BulkSmsRecipientStatus.DeliveryUncertain
                or BulkSmsRecipientStatus.Cancelled);
            // Progress is a percentage: 3 processed of 12 gives 25.
            Progress = TotalCount == 0 ? 0 : (double)ProcessedCount / TotalCount * 100;
        });
    }

    /// <summary>
    /// Sets the bound counters without saving; callers run it on the dispatcher when showing or
    /// restarting a campaign.
    /// </summary>
    private void PrepareProgress(BulkSmsCampaign campaign, List<BulkSmsRecipient> recipients)
    {
        TotalCount = campaign.TotalCount;
        SucceededCount = recipients.Count(r => r.Status == BulkSmsRecipientStatus.Succeeded);
        FailedCount = recipients.Count(r => r.Status == BulkSmsRecipientStatus.Failed);
        UnknownCount = recipients.Count(r => r.Status == BulkSmsRecipientStatus.DeliveryUncertain);
        CancelledCount = recipients.Count(r => r.Status == BulkSmsRecipientStatus.Cancelled);
        ProcessedCount = SucceededCount + FailedCount + UnknownCount + CancelledCount;
        Progress = TotalCount == 0 ? 0 : (double)ProcessedCount / TotalCount * 100;
    }

    private bool CanPause() => CanPauseBulkSms;

    [RelayCommand(CanExecute = nameof(CanPause))]
    private void PauseBulkSms()
    {
        // Only sets the flag; the loop notices it after the send in progress returns or during the
        // delay countdown.
        _pauseRequested = true;
        ProgressText = "درخواست توقف ثبت شد؛ ارسال جاری به‌صورت امن تمام می‌شود...";
    }

    private bool CanResume() => CanResumeBulkSms;

    [RelayCommand(CanExecute = nameof(CanResume))]
    private void ResumeBulkSms()
    {
        // Resuming needs a connection, otherwise the loop would detect the disconnect and pause
        // again right away.
        if (!_simService.IsConnected)
        {
            _notificationService.AddNotification("دستگاه متصل نیست", "ابتدا SIM800L را متصل کنید.", NotificationType.Warning);
            return;
        }
        _disconnectPauseAnnounced = false;
        _pauseRequested = false;
        IsBulkPaused = false;
        ProgressText = "ادامه کمپین...";
    }

    private bool CanCancel() => CanCancelBulkSms;

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void CancelBulkSms()
    {
        // Clearing the pause flag lets a loop blocked in WaitWhilePausedAsync wake up and see the
        // cancel.
        _cancelRequested = true;
        _pauseRequested = false;
        IsBulkPaused = false;
        ProgressText = "درخواست لغو ثبت شد؛ ارسال جاری به‌صورت امن تمام می‌شود...";
    }

    private bool CanDiscardSaved() => HasResumableCampaign;

    [RelayCommand(CanExecute = nameof(CanDiscardSaved))]
    private async Task DiscardSavedCampaign()
    {
        await _initializationTask;
        // Checked again after the await because sending may have started or the saved campaign may
        // have been dealt with meanwhile; if the database no longer has an incomplete campaign,
        // the flag is just cleared.
        if (!HasResumableCampaign || IsBulkSending) return;
        var campaign = await _database.GetLatestIncompleteBulkSmsCampaignAsync();
        if (campaign is null)
        {
            HasPendingResume = false;
            return;
        }

        var confirmed = await DialogHelper.ShowConfirm(
            "کمپین نیمه‌تمام لغو شود؟\nپیام‌هایی که قبلاً ارسال شده‌اند دست‌نخورده می‌مانند و گیرنده‌های در انتظار دیگر ارسال نخواهند شد.",
            title: "تأیید حذف",
            confirmText: "حذف",
            destructive: true);
        if (!confirmed) return;

        try
        {
            var recipients = await _database.GetBulkSmsRecipientsAsync(campaign.Id);
            var jobs = await _database.GetOutboundSmsJobsForCampaignAsync(campaign.Id);
            var now = DateTime.UtcNow;
            // Queue jobs still Pending for this campaign are cancelled first so the modem does not
            // send for recipients about to be cancelled.
            foreach (var job in jobs.Where(j => j.Status == OutboundSmsJobStatus.Pending))
            {
                job.Status = OutboundSmsJobStatus.Cancelled;
                job.CompletedAt = now;
                job.LastError = "Bulk SMS campaign was discarded before modem execution started.";
                await _database.UpdateOutboundSmsJobAsync(job);
            }

            foreach (var recipient in recipients.Where(r => r.Status == BulkSmsRecipientStatus.Pending))
            {
                recipient.Status = BulkSmsRecipientStatus.Cancelled;
                recipient.CompletedAt = now;
                recipient.LastError = "Campaign cancelled before this recipient was sent.";
                await _database.UpdateBulkSmsRecipientAsync(recipient);
            }

            // The counters are computed from the same list just updated in place, so the newly
            // cancelled rows are counted.
            campaign.SucceededCount = recipients.Count(r => r.Status == BulkSmsRecipientStatus.Succeeded);
            campaign.FailedCount = recipients.Count(r => r.Status == BulkSmsRecipientStatus.Failed);
            campaign.UnknownCount = recipients.Count(r => r.Status == BulkSmsRecipientStatus.DeliveryUncertain);
            campaign.CancelledCount = recipients.Count(r => r.Status == BulkSmsRecipientStatus.Cancelled);
            campaign.Status = BulkSmsCampaignStatus.Cancelled;
            campaign.CompletedAt = now;
            await _database.UpdateBulkSmsCampaignAsync(campaign);

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                CurrentCampaign = campaign;
                SetRecipientRows(recipients);
                PrepareProgress(campaign, recipients);
                HasPendingResume = false;
                IsBulkPaused = false;
                CurrentRecipientText = string.Empty;
                ProgressText = "کمپین نیمه‌تمام لغو شد";
            });
            await LoadRecentCampaignsAsync();
            _notificationService.AddNotification("کمپین لغو شد",
                "گیرنده‌های در انتظار دیگر ارسال نخواهند شد.", NotificationType.Information);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not discard resumable bulk SMS campaign {CampaignId}", campaign.Id);
            _notificationService.AddNotification("خطا", "لغو کمپین نیمه‌تمام کامل نشد.", NotificationType.Error);
        }
    }

    private bool CanResumeSaved() => HasResumableCampaign;

    [RelayCommand(CanExecute = nameof(CanResumeSaved))]
    private async Task ResumeSavedCampaign()
    {
        // Checks the connection before loading anything; without it the loop would pause on its
        // first recipient.
        if (!_simService.IsConnected)
        {
            _notificationService.AddNotification("دستگاه متصل نیست", "ابتدا SIM800L را متصل کنید.", NotificationType.Warning);
            return;
        }

        var campaign = await _database.GetLatestIncompleteBulkSmsCampaignAsync();
        if (campaign is null) return;
        var recipients = await _database.GetBulkSmsRecipientsAsync(campaign.Id);
        // If no recipient is Pending there is nothing to resume, and the resume offer is
        // withdrawn.
        if (!recipients.Any(r => r.Status == BulkSmsRecipientStatus.Pending))
        {
            HasPendingResume = false;
            return;
        }

        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // The campaign's saved template, delay and limit are restored to the screen; these
            // setters also save them as the current settings.
            MessageText = campaign.MessageTemplate;
            DelaySeconds = campaign.DelaySeconds;
            ConsecutiveFailureLimit = campaign.ConsecutiveFailureLimit;
            CurrentCampaign = campaign;
            SetRecipientRows(recipients);
            PrepareProgress(campaign, recipients);
            IsBulkSending = true;
            IsBulkPaused = false;
            HasPendingResume = false;
        });
        // Resets the loop flags, as a new campaign does, before reusing the same loop.
        _pauseRequested = false;
        _cancelRequested = false;
        _disconnectPauseAnnounced = false;
        await RunCampaignAsync(campaign, recipients);
    }

    /// <summary>
    /// Settles the latest incomplete campaign after a restart. For each recipient it takes the
    /// newest queue job linked to that row and reconciles the two statuses; with no job, a Running
    /// row becomes DeliveryUncertain because whether it was sent cannot be known.
    /// </summary>
    private async Task NormalizeInterruptedCampaignAsync()
    {
        var campaign = await _database.GetLatestIncompleteBulkSmsCampaignAsync();
        if (campaign is null) return;

        var recipients = await _database.GetBulkSmsRecipientsAsync(campaign.Id);
        var jobs = await _database.GetOutboundSmsJobsForCampaignAsync(campaign.Id);
        foreach (var recipient in recipients)
        {
            var job = jobs
                .Where(j => string.Equals(j.CampaignRecipientId, recipient.Id, StringComparison.Ordinal))
                .OrderByDescending(j => j.CreatedAt)
                .FirstOrDefault();
            if (job is null)
            {
                if (recipient.Status == BulkSmsRecipientStatus.Running)
                {
                    recipient.Status = BulkSmsRecipientStatus.DeliveryUncertain;
                    recipient.CompletedAt = DateTime.UtcNow;
                    recipient.LastError = "Application stopped while recipient state was Running and no delivery record was available.";
                    await _database.UpdateBulkSmsRecipientAsync(recipient);
                }
                continue;
            }

            switch (job.Status)
            {
                // The job never reached the modem, so it is cancelled and a Running row goes back
                // to Pending to be sent on resume.
                case OutboundSmsJobStatus.Pending:
                    job.Status = OutboundSmsJobStatus.Cancelled;
                    job.CompletedAt = DateTime.UtcNow;
                    job.LastError = "Recovered by bulk campaign before modem execution started.";
                    await _database.UpdateOutboundSmsJobAsync(job);
                    if (recipient.Status == BulkSmsRecipientStatus.Running)
                    {
                        recipient.Status = BulkSmsRecipientStatus.Pending;
                        recipient.StartedAt = null;
                        recipient.CompletedAt = null;
                        recipient.LastError = null;
                        await _database.UpdateBulkSmsRecipientAsync(recipient);
                    }
                    break;
                case OutboundSmsJobStatus.Succeeded:
                    // A succeeded job wins over any recipient status, using the job's completion
                    // time when it has one.
                    if (recipient.Status != BulkSmsRecipientStatus.Succeeded)
                    {
                        recipient.Status = BulkSmsRecipientStatus.Succeeded;
                        recipient.CompletedAt = job.CompletedAt ?? DateTime.UtcNow;
                        recipient.LastError = null;
                        await _database.UpdateBulkSmsRecipientAsync(recipient);
                    }
                    break;
                case OutboundSmsJobStatus.Failed:
                    if (recipient.Status == BulkSmsRecipientStatus.Running)
                    {
                        recipient.Status = BulkSmsRecipientStatus.Failed;
                        recipient.CompletedAt = job.CompletedAt ?? DateTime.UtcNow;
                        recipient.LastError = job.LastError;
                        await _database.UpdateBulkSmsRecipientAsync(recipient);
                    }
                    break;
                // A job left Running or uncertain may already have been sent, so the row is marked
                // uncertain rather than Pending, which would send it twice.
                case OutboundSmsJobStatus.Running:
                case OutboundSmsJobStatus.DeliveryUncertain:
                    if (recipient.Status is BulkSmsRecipientStatus.Pending or BulkSmsRecipientStatus.Running)
                    {
                        recipient.Status = BulkSmsRecipientStatus.DeliveryUncertain;
                        recipient.CompletedAt = DateTime.UtcNow;
                        recipient.LastError = job.LastError ?? "Application stopped while SMS delivery confirmation was pending.";
                        await _database.UpdateBulkSmsRecipientAsync(recipient);
                    }
                    break;
                // A cancelled job means nothing was sent, so a Running row becomes Pending again.
                case OutboundSmsJobStatus.Cancelled:
                    if (recipient.Status == BulkSmsRecipientStatus.Running)
                    {
                        recipient.Status = BulkSmsRecipientStatus.Pending;
                        recipient.StartedAt = null;
                        recipient.CompletedAt = null;
                        recipient.LastError = null;
                        await _database.UpdateBulkSmsRecipientAsync(recipient);
                    }
                    break;
            }
        }

        // The recovered campaign is left Paused while a recipient is still Pending, so it can be
        // resumed; otherwise every recipient is settled and it is completed as a finished run is.
        campaign.Status = recipients.Any(r => r.Status == BulkSmsRecipientStatus.Pending)
            ? BulkSmsCampaignStatus.Paused
            : recipients.Any(r => r.Status is BulkSmsRecipientStatus.Failed or BulkSmsRecipientStatus.DeliveryUncertain)
                ? BulkSmsCampaignStatus.CompletedWithErrors
                : BulkSmsCampaignStatus.Completed;
        // Keeps an earlier completion time if one was already recorded.
        if (campaign.Status != BulkSmsCampaignStatus.Paused) campaign.CompletedAt ??= DateTime.UtcNow;
        campaign.SucceededCount = recipients.Count(r => r.Status == BulkSmsRecipientStatus.Succeeded);
        campaign.FailedCount = recipients.Count(r => r.Status == BulkSmsRecipientStatus.Failed);
        campaign.UnknownCount = recipients.Count(r => r.Status == BulkSmsRecipientStatus.DeliveryUncertain);
        campaign.CancelledCount = recipients.Count(r => r.Status == BulkSmsRecipientStatus.Cancelled);
        await _database.UpdateBulkSmsCampaignAsync(campaign);

        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            CurrentCampaign = campaign;
            SetRecipientRows(recipients);
            PrepareProgress(campaign, recipients);
            // The resume and discard commands become available only while a pending recipient
            // remains.
            HasPendingResume = recipients.Any(r => r.Status == BulkSmsRecipientStatus.Pending);
            if (HasPendingResume)
                ProgressText = "یک کمپین نیمه‌تمام برای ادامه وجود دارد";
        });
    }

    private async Task LoadRecentCampaignsAsync()
    {
        // Passes 12 as the count of campaigns to list and replaces the whole collection.
        var campaigns = await _database.GetBulkSmsCampaignsAsync(12);
        await Application.Current.Dispatcher.InvokeAsync(() => RecentCampaigns = new ObservableCollection<BulkSmsCampaign>(campaigns));
    }

    [RelayCommand]
    private async Task ShowCampaign(BulkSmsCampaign? campaign)
    {
        // Showing a past campaign is blocked while sending so the live counters and rows are not
        // overwritten.
        if (campaign is null || IsBulkSending) return;
        var recipients = await _database.GetBulkSmsRecipientsAsync(campaign.Id);
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            CurrentCampaign = campaign;
            // Loading the template into the editor also saves it as the draft through the change
            // handler.
            MessageText = campaign.MessageTemplate;
            SetRecipientRows(recipients);
            PrepareProgress(campaign, recipients);
            ProgressText = CampaignStatusText(campaign.Status);
        });
    }

    /// <summary>
    /// Wraps each recipient in a row view model that refreshes its display once at creation.
    /// </summary>
    private void SetRecipientRows(IEnumerable<BulkSmsRecipient> recipients)
    {
        var rows = recipients.Select(r =>
        {
            var row = new BulkSmsRecipientRowViewModel { Model = r };
            row.Refresh();
            return row;
        });
        CurrentRecipients = new ObservableCollection<BulkSmsRecipientRowViewModel>(rows);
    }

    private void RefreshRecipientRow(BulkSmsRecipient recipient)
    {
        // Uses a blocking Invoke so the row shows the new status before the loop continues; a
        // recipient with no matching row is ignored.
        Application.Current.Dispatcher.Invoke(() =>
            CurrentRecipients.FirstOrDefault(r => r.Model.Id == recipient.Id)?.Refresh());
    }

    /// <summary>
    /// Marshals to the dispatcher because the modem event may be raised on another thread; it only
    /// updates availability and text, the user still has to press resume.
    /// </summary>
    private void HandleConnectionStatusChanged(bool isConnected)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            OnPropertyChanged(nameof(CanStartBulkSms));
            StartBulkSmsCommand.NotifyCanExecuteChanged();
            if (isConnected && IsBulkPaused)
                ProgressText = "دستگاه دوباره متصل شد؛ برای ادامه دکمه ادامه را بزنید";
        });
    }

    partial void OnSearchTextChanged(string value)
    {
        FilterContacts();
    }

    partial void OnMessageTextChanged(string value)
    {
        // Every edit saves the draft in the background; a failure is only logged.
        _ = PersistSettingSafelyAsync("BulkSms_DraftMessage", value ?? string.Empty);
        StartBulkSmsCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsBulkSendingChanged(bool value)
    {
        StartBulkSmsCommand.NotifyCanExecuteChanged();
        PauseBulkSmsCommand.NotifyCanExecuteChanged();
        ResumeBulkSmsCommand.NotifyCanExecuteChanged();
        CancelBulkSmsCommand.NotifyCanExecuteChanged();
        ResumeSavedCampaignCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(HasResumableCampaign));
    }

    partial void OnIsBulkPausedChanged(bool value)
    {
        PauseBulkSmsCommand.NotifyCanExecuteChanged();
        ResumeBulkSmsCommand.NotifyCanExecuteChanged();
    }

    partial void OnDelaySecondsChanged(int value)
    {
        // Clamping re-enters this handler with the clamped value, e.g. 500 becomes 300 and the
        // second pass finds it already in range; the saved setting is always the clamped value.
        DelaySeconds = Math.Clamp(value, 2, 300);
        _ = PersistSettingSafelyAsync("BulkSms_DelaySeconds", DelaySeconds.ToString());
    }

    partial void OnConsecutiveFailureLimitChanged(int value)
    {
        // Same clamping as the delay, to 1..20, before the limit is saved.
        ConsecutiveFailureLimit = Math.Clamp(value, 1, 20);
        _ = PersistSettingSafelyAsync("BulkSms_FailureLimit", ConsecutiveFailureLimit.ToString());
    }

    partial void OnHasPendingResumeChanged(bool value)
    {
        ResumeSavedCampaignCommand.NotifyCanExecuteChanged();
        DiscardSavedCampaignCommand.NotifyCanExecuteChanged();
        StartBulkSmsCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(HasResumableCampaign));
        OnPropertyChanged(nameof(CanStartBulkSms));
    }

    /// <summary>
    /// Fire-and-forget saves come here so a database error is logged instead of going unobserved.
    /// </summary>
    private async Task PersistSettingSafelyAsync(string key, string value)
    {
        try { await _database.SaveSettingAsync(key, value); }
        catch (Exception ex) { _logger.LogWarning(ex, "Could not persist bulk SMS setting {SettingKey}", key); }
    }

    /// <summary>
    /// Replaces {name} and {phone} case-insensitively; a blank name becomes a placeholder word and
    /// a name is trimmed, so "Hi {NAME}" with a name padded by spaces reads "Hi " followed by the
    /// trimmed name.
    /// </summary>
    private static string RenderMessage(string? template, string? name, string phoneNumber)
    {
        return (template ?? string.Empty)
            .Replace("{name}", string.IsNullOrWhiteSpace(name) ? "مخاطب" : name.Trim(), StringComparison.OrdinalIgnoreCase)
            .Replace("{phone}", ToNationalDisplay(phoneNumber), StringComparison.OrdinalIgnoreCase);
    }

    private static string ToNationalDisplay(string phoneNumber)
    {
        var normalized = PhoneHelper.NormalizePhoneNumber(phoneNumber);
        // Turns an international number into national form: "+98" followed by ten digits becomes
        // "0" followed by the same ten digits; any other normalized number is returned unchanged.
        return normalized.StartsWith("+98", StringComparison.Ordinal)
            ? "0" + normalized[3..]
            : normalized;
    }

    private static string TrimError(string? value)
    {
        // Blank errors get a fallback text and longer ones are cut to 500 characters before being
        // saved.
        if (string.IsNullOrWhiteSpace(value)) return "خطای نامشخص";
        return value.Length <= 500 ? value : value[..500];
    }

    /// <summary>
    /// Maps each campaign status to its display text, with a fallback for any other value.
    /// </summary>
    private static string CampaignStatusText(BulkSmsCampaignStatus status) => status switch
    {
        BulkSmsCampaignStatus.Draft => "پیش‌نویس",
        BulkSmsCampaignStatus.Running => "در حال اجرا",
        BulkSmsCampaignStatus.Paused => "متوقف",
        BulkSmsCampaignStatus.Completed => "کامل شده",
        BulkSmsCampaignStatus.CompletedWithErrors => "کامل شده با خطا",
        BulkSmsCampaignStatus.Cancelled => "لغو شده",
        _ => "نامشخص"
    };
}
