/*
 * Shows the stored SMS messages newest first, narrowed by a search box, and offers commands to
 * sync from the module, send through the outbound queue and delete. _allMessages holds every
 * message, and Messages is a filtered copy that ApplyFilter rebuilds after each load, insertion,
 * deletion or search change. The constructor attaches one handler to both the storage service's
 * stored event and the queue's sent event, then starts a load that it does not await. Loads and
 * event handlers change the list only inside a dispatcher call.
 */
using System.Collections.ObjectModel;
using CallAgent.Core;
using CallAgent.Core.Interfaces;
using CallAgent.Core.Models;
using CallAgent.UI.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Application = System.Windows.Application;

namespace CallAgent.UI.ViewModels;

/// <summary>
/// The stored messages, newest first and filtered by number or text; new ones appear as the
/// storage service stores them. Sends one message through the outbound queue.
/// </summary>
public partial class SmsViewModel : ObservableObject
{
    private readonly IDatabaseService _database;
    private readonly ISmsStorageService _smsStorage;
    private readonly IOutboundSmsQueueService _outboundSmsQueue;
    private readonly NotificationService _notificationService;
    private readonly ILogger<SmsViewModel> _logger;
    /// <summary>
    /// Every change goes into this list first, and ApplyFilter then copies the matches into
    /// Messages, so an edit made only to Messages would be lost on the next filter.
    /// </summary>
    private List<SmsMessage> _allMessages = new();

    [ObservableProperty] private ObservableCollection<SmsMessage> _messages = new();
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string _newPhoneNumber = string.Empty;
    [ObservableProperty] private string _newMessageText = string.Empty;

    public SmsViewModel(
        IDatabaseService database,
        ISmsStorageService smsStorage,
        IOutboundSmsQueueService outboundSmsQueue,
        NotificationService notificationService,
        ILogger<SmsViewModel> logger)
    {
        _database = database;
        _smsStorage = smsStorage;
        _outboundSmsQueue = outboundSmsQueue;
        _notificationService = notificationService;
        _logger = logger;
        // A sent message reaches the same handler as a stored one, so the Id check there keeps a
        // single copy if both events report it.
        _smsStorage.OnSmsStored += HandleSmsStored;
        _outboundSmsQueue.OnSmsSent += HandleSmsStored;
        // The task is discarded, so the constructor returns before the load ends;
        // LoadMessagesAsync catches and logs its own failures.
        _ = LoadMessagesAsync();
    }

    [RelayCommand]
    private async Task LoadMessagesAsync()
    {
        try
        {
            var messages = await _database.GetSmsMessagesAsync();
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // The whole list is replaced by the database result and sorted here; later
                // messages are inserted at index 0 to keep it newest first.
                _allMessages = messages.OrderByDescending(m => m.Timestamp).ToList();
                ApplyFilter();
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not load SMS messages");
        }
    }

    private void HandleSmsStored(SmsMessage message)
    {
        // Raised on the storage service's thread; the list belongs to the UI thread.
        Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // A message whose Id is 0 is always inserted because it cannot be matched, while a
            // nonzero Id already in the list is ignored.
            if (message.Id != 0 && _allMessages.Any(m => m.Id == message.Id)) return;
            _allMessages.Insert(0, message);
            ApplyFilter();
        });
    }

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    private void ApplyFilter()
    {
        IEnumerable<SmsMessage> query = _allMessages;
        // Example: a search of " 0912 " is trimmed to "0912". It keeps a message whose number
        // matches through PhoneHelper.MatchesPhoneSearch, using Sender when PhoneNumber is blank,
        // or whose Content contains the text in any case. A null Content never matches.
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            var text = SearchText.Trim();
            query = query.Where(m =>
                PhoneHelper.MatchesPhoneSearch(string.IsNullOrWhiteSpace(m.PhoneNumber) ? m.Sender : m.PhoneNumber, text) ||
                (m.Content?.Contains(text, StringComparison.OrdinalIgnoreCase) ?? false));
        }
        Messages = new ObservableCollection<SmsMessage>(query);
    }

    /// <summary>Pulls the messages still on the SIM into the store.</summary>
    [RelayCommand]
    private async Task SyncFromModule()
    {
        try
        {
            // The list is not reloaded here; new messages show up only through HandleSmsStored.
            var count = await _smsStorage.ReceiveMessagesFromModuleAsync();
            _notificationService.AddNotification("همگام‌سازی پیامک", $"{count} پیامک جدید از سیم‌کارت دریافت شد.", NotificationType.Information);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SMS sync from the module failed");
            _notificationService.AddNotification("خطا", "دریافت پیامک‌ها از ماژول ناموفق بود.", NotificationType.Error);
        }
    }

    [RelayCommand]
    private async Task SendSms()
    {
        // Only the number is trimmed. The text is kept as typed, but a blank text is refused
        // below.
        var number = NewPhoneNumber.Trim();
        var text = NewMessageText;
        if (!PhoneHelper.IsDialablePhoneNumber(number))
        {
            _notificationService.AddNotification("شماره نامعتبر", "شماره گیرنده را درست وارد کنید.", NotificationType.Warning);
            return;
        }
        if (string.IsNullOrWhiteSpace(text))
        {
            _notificationService.AddNotification("متن خالی", "متن پیامک را وارد کنید.", NotificationType.Warning);
            return;
        }

        try
        {
            await _outboundSmsQueue.QueueAsync(number, text, "manual");
            // On success only the text is cleared, so the same number can take another message.
            NewMessageText = string.Empty;
            _notificationService.AddNotification("پیامک در صف ارسال", $"پیامک به {number} در صف ارسال قرار گرفت.", NotificationType.Success);
        }
        catch (ArgumentException ex)
        {
            // An ArgumentException from the queue is shown with its own message and not logged;
            // other failures are logged with the number masked.
            _notificationService.AddNotification("پیامک ارسال نشد", ex.Message, NotificationType.Warning);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Queueing an SMS to {PhoneNumber} failed", PhoneHelper.MaskForLog(number));
            _notificationService.AddNotification("خطا", "پیامک در صف ارسال قرار نگرفت.", NotificationType.Error);
        }
    }

    [RelayCommand]
    private async Task DeleteMessage(SmsMessage? message)
    {
        if (message == null) return;
        if (!await Helpers.DialogHelper.ShowConfirm("آیا از حذف این پیامک اطمینان دارید؟")) return;
        try
        {
            // The database delete runs first, so on failure the message stays listed. List.Remove
            // then finds it by equality in the unfiltered list.
            await _database.DeleteSmsMessageAsync(message);
            _allMessages.Remove(message);
            ApplyFilter();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Deleting SMS {MessageId} failed", message.Id);
            _notificationService.AddNotification("خطا", "حذف پیامک ناموفق بود.", NotificationType.Error);
        }
    }
}
