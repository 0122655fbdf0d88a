/*
 * Holds one contact offered for a bulk call: details fixed at creation, plus a selection flag that
 * notifies bindings when toggled.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CallAgent.UI.ViewModels
{
    public partial class BulkCallContactItem : ObservableObject
    {
        public int ContactId { get; init; }
        public string Name { get; init; } = string.Empty;
        public string PhoneNumber { get; init; } = string.Empty;
        public int CallCount { get; init; }

        [ObservableProperty]
        private bool _isSelected;
    }
}
