/*
 * Shows an update view model as its data context; the cancel button closes the window unless that
 * model reports the update as mandatory.
 */
using System.Windows;
using CallAgent.UI.ViewModels;

namespace CallAgent.UI.Views;

public partial class UpdateWindow : Window {
    public UpdateWindow(UpdateViewModel viewModel) {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) {
        // A mandatory update cannot be dismissed through this button.
        if (DataContext is UpdateViewModel vm && vm.IsMandatory) {
            return; 
        }
        Close();
    }
}
