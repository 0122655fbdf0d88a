/*
 * Binds the license view model and closes the window with a true result once IsLicensed becomes
 * true.
 */
using System.Windows;
using CallAgent.UI.ViewModels;

namespace CallAgent.UI.Views;

public partial class LicenseWindow : Window {
    public LicenseWindow(LicenseViewModel viewModel) {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.PropertyChanged += (s, e) => {
            if (e.PropertyName == nameof(viewModel.IsLicensed) && viewModel.IsLicensed) {
                // Setting DialogResult only works if the window was opened with ShowDialog.
                DialogResult = true;
                Close();
            }
        };
    }
}
