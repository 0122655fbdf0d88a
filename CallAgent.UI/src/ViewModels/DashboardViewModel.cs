/*
 * The view model holds no state beyond a logger, received through its constructor, and logs one
 * informational message when it is created.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace CallAgent.UI.ViewModels;

public class DashboardViewModel : ObservableObject
{
    private readonly ILogger<DashboardViewModel> _logger;

    public DashboardViewModel(ILogger<DashboardViewModel> logger)
    {
        _logger = logger;
        _logger.LogInformation("DashboardViewModel initialized");
    }
}
