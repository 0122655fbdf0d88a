/*
 * Code-behind that only loads the control's XAML layout.
 */
using System.Windows.Controls;

namespace CallAgent.UI.Views;

public partial class AudioManagementView : UserControl {
    public AudioManagementView() {
        InitializeComponent();
    }
}
