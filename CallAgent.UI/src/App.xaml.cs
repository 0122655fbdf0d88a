using System.Windows;
using CallAgent.Core;
using CallAgent.Core.Interfaces;
using CallAgent.Core.Licensing;
using CallAgent.Core.Sim800L;
using CallAgent.UI.Services;
using CallAgent.UI.ViewModels;
using CallAgent.UI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;

namespace CallAgent.UI;

/// <summary>
/// The program's start: one instance, logging, the service container, the licence gate, the
/// services that run in the background, and the main window.
/// </summary>
public partial class App : Application
{
    private Mutex? _instanceMutex;
    private ServiceProvider? _services;
    private ILogger<App>? _logger;
    private LocalApiService? _localApi;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // A second start finds the mutex taken and ends at once.
        _instanceMutex = new Mutex(true, AppConstants.MutexName, out var createdNew);
        if (!createdNew)
        {
            _instanceMutex.Dispose();
            _instanceMutex = null;
            MessageBox.Show("برنامه از قبل در حال اجراست.", AppConstants.ProductName,
                MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
            Shutdown();
            return;
        }

        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(Path.Combine(AppConstants.LogsDirectory, "callagent-.log"),
                rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14)
            .CreateLogger();

        var services = new ServiceCollection();
        ConfigureServices(services);
        _services = services.BuildServiceProvider();
        _logger = _services.GetRequiredService<ILogger<App>>();
        DispatcherUnhandledException += (_, args) =>
            _logger.LogError(args.Exception, "Unhandled exception on the UI thread");

        try
        {
            _logger.LogInformation("{ProductName} starting", AppConstants.ProductName);
            if (!await PassLicenceGateAsync())
            {
                _logger.LogWarning("No valid licence; the program ends");
                Shutdown();
                return;
            }

            // These listen to the modem from the start, so every call and SMS is stored even
            // before any screen that reads them is opened.
            _services.GetRequiredService<ICallLogService>();
            _services.GetRequiredService<ISmsStorageService>();

            await _services.GetRequiredService<IOutboundSmsQueueService>().ResumePendingJobsAsync();
            _localApi = _services.GetRequiredService<LocalApiService>();
            await _localApi.StartAsync();

            var mainWindow = new MainWindow(
                _services.GetRequiredService<MainViewModel>(),
                _services.GetRequiredService<ISettingsService>());
            MainWindow = mainWindow;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            mainWindow.Show();

            _ = CheckRevocationAsync();
        }
        catch (Exception ex)
        {
            _logger.LogCritical(ex, "Start failed");
            MessageBox.Show("برنامه اجرا نشد. جزئیات در گزارش برنامه ثبت شده است.", AppConstants.ProductName,
                MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
            Shutdown();
        }
    }

    private static void ConfigureServices(IServiceCollection services)
    {
        services.AddLogging(builder => builder.AddSerilog());

        // Core
        services.AddSingleton<IDatabaseService, DatabaseService>();
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<ISecurityService, SecurityService>();
        services.AddSingleton<IHardwareIdProvider, HardwareIdProvider>();
        services.AddSingleton<LicenseService>();
        services.AddSingleton<ICallLogService, CallLogService>();
        services.AddSingleton<ISmsStorageService, SmsStorageService>();

        // The modem: one connection behind its three interfaces.
        services.AddSingleton<Sim800LService>();
        services.AddSingleton<ISim800LService>(sp => sp.GetRequiredService<Sim800LService>());
        services.AddSingleton<ISmsService>(sp => sp.GetRequiredService<Sim800LService>());
        services.AddSingleton<ICallService>(sp => sp.GetRequiredService<Sim800LService>());

        // UI services
        services.AddSingleton<NotificationService>();
        services.AddSingleton<IRingtoneService, RingtoneService>();
        services.AddSingleton<IAudioService, AudioService>();
        services.AddSingleton<AudioDeviceMonitor>();
        services.AddSingleton<AudioDevicePreferenceService>();
        services.AddSingleton<IModemJobScheduler, ModemJobScheduler>();
        services.AddSingleton<IOutboundSmsQueueService, OutboundSmsQueueService>();
        services.AddSingleton<IBulkCallAttemptService, BulkCallAttemptService>();
        services.AddSingleton<CallAgent.Core.Updates.IUpdateService>(sp =>
            new UpdateService(UpdateService.DefaultManifestUrl, sp.GetRequiredService<ILogger<UpdateService>>()));
        services.AddSingleton<LocalApiCredentialService>();
        services.AddSingleton<LocalApiService>();

        // View models. Screens keep their state (running campaigns, loaded lists, modem event
        // handlers) across navigation, so they are single; MainViewModel and ContactsViewModel
        // resolve each other's screens.
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<DashboardViewModel>();
        services.AddSingleton<SmsViewModel>();
        services.AddSingleton<BulkSmsViewModel>();
        services.AddSingleton<CallViewModel>();
        services.AddSingleton<BulkCallViewModel>();
        services.AddSingleton<ContactsViewModel>();
        services.AddSingleton<DocumentationViewModel>();
        services.AddSingleton<SettingsViewModel>();
        services.AddSingleton<TerminalViewModel>();
        services.AddSingleton<AudioManagementViewModel>();
        services.AddSingleton<ReportsViewModel>();
        // Each licence window and update window gets its own, freshly checked view model.
        services.AddTransient<LicenseViewModel>();
        services.AddTransient<UpdateViewModel>();
    }

    /// <summary>
    /// True when the stored licence is valid, or when the licence window reports one as valid; the
    /// window closes with a true result only then. Closing it otherwise gives false.
    /// </summary>
    private async Task<bool> PassLicenceGateAsync()
    {
        var services = _services!;
        var (status, _) = await services.GetRequiredService<LicenseService>().ValidateLicenseAsync();
        if (status == LicenseStatus.Valid)
            return true;

        _logger!.LogWarning("Licence status: {Status}", status);
        var window = new LicenseWindow(services.GetRequiredService<LicenseViewModel>());
        return window.ShowDialog() == true;
    }

    /// <summary>
    /// Asks the licence server whether the stored licence was revoked. A revoked licence is deleted
    /// by the service, and the program goes back to the licence gate: without a new licence it ends.
    /// </summary>
    private async Task CheckRevocationAsync()
    {
        try
        {
            if (await _services!.GetRequiredService<LicenseService>().CheckAndRevokeLicenseAsync())
                return;

            _logger!.LogWarning("The licence was revoked by the server");
            MainWindow?.Hide();
            if (await PassLicenceGateAsync())
                MainWindow?.Show();
            else
                Shutdown();
        }
        catch (Exception ex)
        {
            _logger!.LogError(ex, "Licence revocation check failed");
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            // The local API stops first; disposing the container then releases the modem and every
            // other service that holds a resource.
            _localApi?.Dispose();
            _services?.Dispose();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error while shutting down services");
        }
        finally
        {
            Log.CloseAndFlush();
            _instanceMutex?.ReleaseMutex();
            _instanceMutex?.Dispose();
        }
        base.OnExit(e);
    }
}
