using System.Collections.ObjectModel;
using CallAgent.Core.Interfaces;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CallAgent.UI.Services;

public enum NotificationType
{
    Information,
    Success,
    Warning,
    Error,
    Sms
}

/// <summary>
/// Holds the notifications the main window's popup lists, newest first. Nothing is added while
/// notifications are turned off in the settings. Callers on any thread are marshalled to the UI
/// dispatcher when one exists.
/// </summary>
public partial class NotificationService : ObservableObject
{
    private readonly ISettingsService _settingsService;

    [ObservableProperty]
    private int _unreadCount;

    public NotificationService(ISettingsService settingsService)
    {
        _settingsService = settingsService;
    }

    public ObservableCollection<AppNotification> Notifications { get; } = new();

    public void AddNotification(string title, string message, NotificationType type)
    {
        if (!_settingsService.EnableNotifications)
            return;

        var notification = new AppNotification { Title = title, Message = message, Type = type };
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
            Add(notification);
        else
            dispatcher.InvokeAsync(() => Add(notification));
    }

    private void Add(AppNotification notification)
    {
        Notifications.Insert(0, notification);
        UnreadCount = Notifications.Count(n => !n.IsRead);
    }
}
