/*
 * Two observable view-model classes for a bulk SMS dialog: a selectable contact entry, and a row
 * wrapping a BulkSmsRecipient model with Persian display labels. Name and PhoneNumber read the
 * model live, but StatusText and ErrorText hold copies that change only when Refresh runs.
 */
using CallAgent.Core.Enums;
using CallAgent.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CallAgent.UI.ViewModels;

public partial class BulkSmsContactItem : ObservableObject
{
    public int ContactId { get; init; }

    /// <summary>
    /// The toolkit generates an IsSelected property that raises change notification, so selection
    /// toggles reach bound views.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    public string Name { get; init; } = string.Empty;

    public string PhoneNumber { get; init; } = string.Empty;
}

public partial class BulkSmsRecipientRowViewModel : ObservableObject
{
    public required BulkSmsRecipient Model { get; init; }

    /// <summary>
    /// A null, empty or whitespace-only contact name shows the fixed placeholder label instead.
    /// </summary>
    public string Name => string.IsNullOrWhiteSpace(Model.ContactName)
        ? "بدون نام"
        : Model.ContactName!;

    public string PhoneNumber => Model.PhoneNumber;

    [ObservableProperty]
    private string _statusText = "در انتظار";

    [ObservableProperty]
    private string _errorText = string.Empty;

    /// <summary>
    /// Call this after the wrapped model's status or error changes, since nothing observes the
    /// model itself.
    /// </summary>
    public void Refresh()
    {
        // The switch default maps any status value outside the listed ones to the same "unknown"
        // label as DeliveryUncertain, so the row never shows an empty status.
        StatusText = Model.Status switch
        {
            BulkSmsRecipientStatus.Pending => "در انتظار",
            BulkSmsRecipientStatus.Running => "در حال ارسال",
            BulkSmsRecipientStatus.Succeeded => "ارسال شد",
            BulkSmsRecipientStatus.Failed => "ناموفق",
            BulkSmsRecipientStatus.DeliveryUncertain => "نامشخص",
            BulkSmsRecipientStatus.Cancelled => "لغو شد",
            _ => "نامشخص"
        };

        // A null error becomes empty, which clears any earlier error text.
        ErrorText = Model.LastError ?? string.Empty;
    }
}
