/*
 * Code-behind that only loads this user control's XAML-defined content.
 */
using System.Windows.Controls;

namespace CallAgent.UI.Views;

public partial class BulkCallView : UserControl {
    public BulkCallView() {
        InitializeComponent();
    }
}
