/*
 * Presents one bulk-call recipient as list-row text. Name, phone and duration are read from the
 * model on each access, but status and error text change only when Refresh copies them from the
 * model.
 */
using CallAgent.Core;
using CallAgent.Core.Enums;
using CallAgent.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CallAgent.UI.ViewModels
{
    public partial class BulkCallRecipientRowViewModel : ObservableObject
    {
        public required BulkCallRecipient Model { get; init; }

        /// <summary>
        /// Blank or whitespace contact names fall back to a fixed placeholder label.
        /// </summary>
        public string Name => !string.IsNullOrWhiteSpace(Model.ContactName) ? Model.ContactName! : "بدون نام";
        public string PhoneNumber => ToNationalDisplay(Model.PhoneNumber);

        [ObservableProperty]
        private string _statusText = "در انتظار";

        [ObservableProperty]
        private string _errorText = string.Empty;

        /// <summary>
        /// Negative durations clamp to zero, so 75 seconds shows as 01:15, and unconnected calls
        /// show a dash.
        /// </summary>
        public string DurationText => Model.WasConnected
            ? TimeSpan.FromSeconds(Math.Max(0, Model.DurationSeconds)).ToString(@"mm\:ss")
            : "-";

        public void Refresh()
        {
            StatusText = Model.Status switch
            {
                BulkCallRecipientStatus.Pending => "در انتظار",
                BulkCallRecipientStatus.Dialing => "در حال تماس",
                BulkCallRecipientStatus.Connected => "پاسخ داده شد",
                BulkCallRecipientStatus.Busy => "اشغال",
                BulkCallRecipientStatus.NoAnswer => "بی‌پاسخ",
                BulkCallRecipientStatus.Failed => "خطا",
                BulkCallRecipientStatus.Unknown => "نامشخص",
                BulkCallRecipientStatus.Cancelled => "لغو شد",
                _ => "نامشخص"
            };
            ErrorText = Model.LastError ?? string.Empty;
            // DurationText is computed rather than stored, so bindings are told here to re-read
            // it.
            OnPropertyChanged(nameof(DurationText));
        }

        private static string ToNationalDisplay(string phoneNumber)
        {
            var normalized = PhoneHelper.NormalizePhoneNumber(phoneNumber);
            // A +98 prefix becomes a leading zero, so +989121234567 displays as 09121234567; other
            // numbers pass through in normalized form.
            return normalized.StartsWith("+98", StringComparison.Ordinal)
                ? "0" + normalized[3..]
                : normalized;
        }
    }
}
