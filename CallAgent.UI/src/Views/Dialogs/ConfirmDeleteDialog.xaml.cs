/*
 * Builds a confirmation dialog body from a caller-supplied message, with default title and
 * confirm-button text. The layout and colors come from the XAML. When destructive is false, the
 * constructor swaps in an alert icon and gives the icon and confirm button a second color set.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CallAgent.UI.Views.Dialogs;

public partial class ConfirmDeleteDialog : UserControl {
    public ConfirmDeleteDialog(string message, string title = "تأیید حذف", string confirmText = "حذف", bool destructive = true) {
        InitializeComponent();
        MessageTextBlock.Text = message;
        TitleTextBlock.Text = title;
        ConfirmButton.Content = confirmText;
        
        // Non-destructive prompts keep the same layout and only override the icon, its background
        // and the confirm button's brushes.
        if (!destructive) {
            IconBorder.Background = new SolidColorBrush(Color.FromRgb(255, 247, 237));
            DialogIcon.Foreground = new SolidColorBrush(Color.FromRgb(234, 88, 12));
            DialogIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.AlertOutline;
            ConfirmButton.Background = new SolidColorBrush(Color.FromRgb(234, 88, 12));
            ConfirmButton.BorderBrush = new SolidColorBrush(Color.FromRgb(234, 88, 12));
        }
    }
}
