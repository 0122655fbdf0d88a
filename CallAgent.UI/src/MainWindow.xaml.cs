using System.ComponentModel;
using System.Windows;
using CallAgent.Core.Interfaces;
using CallAgent.UI.ViewModels;

namespace CallAgent.UI;

/// <summary>
/// The main window: header, navigation and the current screen, over MainViewModel. With
/// RunInBackground on, closing it only minimises it; the Exit button ends the program.
/// </summary>
public partial class MainWindow : Window
{
    private readonly ISettingsService _settingsService;
    private bool _exitRequested;

    public MainWindow(MainViewModel viewModel, ISettingsService settingsService)
    {
        InitializeComponent();
        DataContext = viewModel;
        _settingsService = settingsService;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_exitRequested && _settingsService.RunInBackground)
        {
            e.Cancel = true;
            WindowState = WindowState.Minimized;
            return;
        }
        base.OnClosing(e);
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        _exitRequested = true;
        Application.Current.Shutdown();
    }
}
