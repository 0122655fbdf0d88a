/*
 * Drives the main window by keeping header, status-bar and navigation state as observable
 * properties and turning events from the SIM module service into UI updates. The constructor wires
 * the module event handlers, shows the dashboard, and starts background work: an update check, an
 * auto-connect when the setting is on, and a license check. Call-state events switch the header
 * between idle and in-call display, run a one-second talk timer, and open, update or close a
 * single call window whose lifetime is tracked under a lock. An update downloaded during a call is
 * parked and shown once the call reaches an idle-type state. Navigation commands swap CurrentView
 * for a view model resolved from the service provider and record the choice through
 * UpdateActionStatus.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CallAgent.UI.Services;
using System;
using System.Windows.Media;
using System.Windows.Threading;
using CallAgent.Core.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using System.Net.Sockets;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CallAgent.Core.Licensing;
using CallAgent.Core.Updates;
using CallAgent.UI.Views;
using Microsoft.Extensions.Logging;
using CallAgent.Core.Enums;
using CallAgent.Core;

namespace CallAgent.UI.ViewModels;

/// <summary>
/// Primary orchestrator for the application's main window.
/// Handles navigation between management views and manages global hardware/communication state.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<MainViewModel> _logger;
    /// <summary>
    /// Supplies the current number and call type when a call enters Dialing.
    /// </summary>
    private readonly ICallLogService _callLogService;
    /// <summary>
    /// Used for the auto-answer attempt on incoming calls.
    /// </summary>
    private readonly CallViewModel _callViewModel;

    // Header call display state
    private DispatcherTimer _headerCallTimer;
    /// <summary>
    /// Set when a call reaches Connected; each timer tick subtracts it from the current time to
    /// rebuild CallDuration.
    /// </summary>
    private DateTime _callStartTime;

    // Call modal state
    private readonly object _callLock = new object();
    /// <summary>
    /// True from the moment ShowCallModal claims the window slot until the window closes or fails
    /// to open. It is read and written only inside _callLock, so two callers cannot both create a
    /// window.
    /// </summary>
    private bool _isCallModalActive;
    /// <summary>
    /// The single open call window, or null. It is cleared by the window's Closed handler, by the
    /// idle-type call states, and when creating the window throws.
    /// </summary>
    private IncomingCallWindow? _callModal;

    /// <summary>
    /// Exposed so the view can bind to notifications; this class adds connection, SMS, call and
    /// update notices through it.
    /// </summary>
    public NotificationService NotificationService { get; }

    // --- Properties ---
    
    /// <summary>
    /// The currently displayed management view (DataContext based navigation).
    /// </summary>
    [ObservableProperty]
    private ObservableObject _currentView;

    [ObservableProperty]
    private string _lastActionStatus = "آماده به کار";

    [ObservableProperty]
    private string _activeMenu = "Dashboard";

    [ObservableProperty]
    private string _statusText = "در انتظار اتصال...";

    [ObservableProperty]
    private Brush _connectionColor = Brushes.Gray;

    /// <summary>
    /// Percentage from 0 to 100, scaled from the module's 0 to 31 RSSI by the signal handler and by
    /// the auto-connect routine.
    /// </summary>
    [ObservableProperty]
    private int _signalQuality = 0;

    [ObservableProperty]
    private double _moduleTemperature = 0.0;

    [ObservableProperty]
    private Brush _temperatureColor = Brushes.Gray;

    [ObservableProperty]
    private string _operatorName = "نامشخص";

    /// <summary>
    /// Cleared on disconnect and set from the SIM check after a successful connection.
    /// </summary>
    [ObservableProperty]
    private bool _isSimInserted = true;

    /// <summary>
    /// Set by call-state events and by Hangup; it also decides whether a downloaded update is shown
    /// at once or parked until the call ends.
    /// </summary>
    [ObservableProperty]
    private bool _isCallActive = false;

    [ObservableProperty]
    private string _callDuration = "00:00";

    [ObservableProperty]
    private string _currentCallStatus = "آماده تماس";

    [ObservableProperty]
    private bool _isNotificationPopupOpen = false;

    [ObservableProperty]
    private string _licenseStatus = "فعال نشده";

    [ObservableProperty]
    private string _connectionStatusMessage = "در حال آماده‌سازی...";

    [ObservableProperty]
    private Brush _licenseColor = Brushes.Red;

    /// <summary>
    /// Stamped by UpdateActionStatus, so it records the time of the last status-bar change of any
    /// kind.
    /// </summary>
    [ObservableProperty]
    private DateTime _lastSyncTime = DateTime.Now;

    [ObservableProperty]
    private bool _isConnecting = false;

    [ObservableProperty]
    private string _moduleModel = "نامشخص";

    // --- Branding Properties ---
    [ObservableProperty]
    private string _appTitle = AppConstants.ProductName;

    /// <summary>
    /// Fallback built from this class's assembly version with three parts, for example 2.1.0. The
    /// constructor replaces it with the entry assembly's version when that version is available.
    /// </summary>
    [ObservableProperty]
    private string _appVersion = typeof(MainViewModel).Assembly.GetName().Version?.ToString(3) ?? "نامشخص";

    [ObservableProperty]
    private string _appIconPath = "/Resources/app-icon-callagent.ico";

    [ObservableProperty]
    private string _welcomeIconPath = "/Resources/welcom-icon-callagent.ico";

    private readonly ISim800LService _simService;
    private readonly LicenseService _licenseService;
    private readonly ISettingsService _settingsService;
    private readonly IRingtoneService _ringtoneService;
    private readonly IUpdateService _updateService;
    private readonly AudioManagementViewModel _audioManagementViewModel;
    public AudioManagementViewModel AudioManagementViewModel => _audioManagementViewModel;

    /// <summary>
    /// Every module event handler is attached before the auto-connect starts, so events raised
    /// while connecting reach these handlers.
    /// </summary>
    public MainViewModel(IServiceProvider serviceProvider, ILogger<MainViewModel> logger,
        NotificationService notificationService, ISim800LService simService,
        LicenseService licenseService, ISettingsService settingsService,
        IRingtoneService ringtoneService, ICallLogService callLogService,
        IUpdateService updateService,
        AudioManagementViewModel audioManagementViewModel,
        CallViewModel callViewModel)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
        NotificationService = notificationService;
        _audioManagementViewModel = audioManagementViewModel;
        _simService = simService;
        _licenseService = licenseService;
        _settingsService = settingsService;
        _ringtoneService = ringtoneService;
        _callLogService = callLogService;
        _callViewModel = callViewModel;
        _updateService = updateService;

        // Initialize Branding
        var version = (System.Reflection.Assembly.GetEntryAssembly() ?? System.Reflection.Assembly.GetExecutingAssembly())
            .GetName().Version;

        if (version != null)
        {
            AppVersion = $"{version.Major}.{version.Minor}.{version.Build}";
        }

        _logger.LogInformation("MainViewModel initialized for {ProductName} {Version}", AppTitle, AppVersion);

        // Not awaited. The method's first await is a five-second delay, so the constructor
        // continues at once; failures are logged inside the method.
        CheckForUpdatesAsync();

        // Initialize header call duration timer
        _headerCallTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Only the minutes and seconds components are formatted. For example, 75 seconds shows as
        // 01:15, and one hour, five minutes and ten seconds shows as 05:10.
        _headerCallTimer.Tick += (s, e) =>
        {
            var elapsed = DateTime.Now - _callStartTime;
            CallDuration = elapsed.ToString(@"mm\:ss");
        };

        // Hook up connection status to show red/green status dynamically
        _simService.OnConnectionStatusChanged += (isConnected) =>
        {
            // Invoke runs the body synchronously on the UI dispatcher, so bound properties change
            // on the UI thread. On disconnect the operator, signal and SIM fields are reset so
            // that old hardware data is not left on screen.
            Application.Current.Dispatcher.Invoke(() =>
            {
                StatusText = isConnected ? "متصل" : "قطع شده";
                ConnectionColor = isConnected ? Brushes.Green : Brushes.Red;
                _logger.LogInformation("Connection status changed: {IsConnected}", isConnected);
                if (isConnected)
                {
                    // A connected module that reports no model name is shown as SIM800.
                    ModuleModel = !string.IsNullOrEmpty(_simService.ModelName) ? _simService.ModelName : "SIM800";
                    ConnectionStatusMessage = $"ماژول با موفقیت روی پورت {_simService.ConnectedPort} متصل شد.";
                }
                else
                {
                    ModuleModel = "نامشخص";
                    ConnectionStatusMessage = "ماژول قطع شده است. لطفاً اتصالات را بررسی کنید.";
                    OperatorName = "نامشخص";
                    SignalQuality = 0;
                    IsSimInserted = false;
                }
            });
        };

        // The comparison runs on the thread that raised the event. Only the assignment goes
        // through the dispatcher, and only when the service's name differs from the one shown, so
        // repeated raw data causes no UI work.
        _simService.OnRawDataReceived += (data) =>
        {
            // Re-update model name if it was detected after initial connection Event
            if (!string.IsNullOrEmpty(_simService.ModelName) && ModuleModel != _simService.ModelName)
            {
                Application.Current.Dispatcher.Invoke(() => ModuleModel = _simService.ModelName);
            }
        };

        _simService.OnCallStateChanged += (state) =>
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Each branch sets this text; after the switch it is pushed to whatever call
                // window is still open.
                string modalStatus = "";
                _logger.LogInformation("Call state changed: {State}", state);
                switch (state)
                {
                    case CallState.Connected:
                        _ringtoneService.StopRingtone();
                        IsCallActive = true;
                        CurrentCallStatus = "در حال مکالمه";
                        // The start time is taken when the call becomes Connected, not when dialling
                        // starts, so the header timer counts talk time only.
                        _callStartTime = DateTime.Now;
                        _headerCallTimer.Start();
                        modalStatus = "در حال مکالمه";
                        
                        // اگه مودال باز نیست و تماس آغاز شده، می‌گذاریم استاندارد باشه
                        // در بخش شماره‌گیری وقتی شماره باز میشه، مودال ایجاد میشه
                        _callModal?.SetToActiveState();
                        break;

                    case CallState.Dialing:
                        IsCallActive = true;
                        CurrentCallStatus = "در حال شماره‌گیری...";
                        modalStatus = "در حال شماره‌گیری...";
                        
                        // A null number becomes an empty string. ShowCallModal passes that string
                        // to a new window as it is, but never uses it to overwrite the number of a
                        // window that is already open.
                        var currentNum = _callLogService.GetCurrentPhoneNumber() ?? "";
                        // Calls logged as AutoAnswer get no window. Any other dialling call opens
                        // an outgoing window, or updates the number of one already open.
                        if (_callLogService.GetCurrentCallType() != CallType.AutoAnswer)
                        {
                            // فراخواند مودال فقط در صورت تماس خروجی
                            ShowCallModal(currentNum, isOutgoing: true);
                        }
                        break;

                    // No window is opened here; the incoming-call window comes from
                    // HandleIncomingCallAsync, which is driven by the OnIncomingCall event.
                    case CallState.Ringing:
                        IsCallActive = true;
                        CurrentCallStatus = "در حال زنگ خوردن...";
                        modalStatus = "در حال زنگ خوردن...";
                        break;

                    case CallState.Idle:
                    case CallState.Disconnected:
                    case CallState.NoAnswer:
                    case CallState.Busy:
                        // Every end-of-call state stops the ringtone and timer, resets the header
                        // and closes the window. Only Disconnected gets its own window text; the
                        // other states get the ready text.
                        _ringtoneService.StopRingtone();
                        IsCallActive = false;
                        CurrentCallStatus = "آماده تماس";
                        _headerCallTimer.Stop();
                        CallDuration = "00:00";
                        modalStatus = state == CallState.Disconnected ? "تماس قطع شد" : "آماده تماس";

                        // Close modal if open
                        _callModal?.Close();
                        _callModal = null;

                        // An update parked by CheckForUpdatesAsync during the call is taken and
                        // cleared before it is shown, so it appears once and is marked as already
                        // downloaded.
                        if (_pendingUpdateInfo != null)
                        {
                            var info = _pendingUpdateInfo;
                            _pendingUpdateInfo = null;
                            ShowUpdateWindow(info, true);
                        }
                        break;
                }
                // For Idle-type states the modal has just been closed and set to null, so this
                // update only reaches a window that is still open, as in the Connected, Dialing and
                // Ringing cases.
                _callModal?.UpdateStatus(modalStatus);
            });
        };

        // ── Signal Strength tracking: properly scaled 0-31 to 0-100% ──
        _simService.OnSignalStrengthChanged += (rssi) =>
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // 99 is the AT+CSQ value for an unknown signal. Other values scale linearly with
                // integer division: 15 gives 1500 / 31 = 48, 31 gives 100, and anything above 31
                // is capped at 100.
                if (rssi == 99 || rssi < 0)
                    SignalQuality = 0;
                else
                    SignalQuality = Math.Min(100, (rssi * 100) / 31); // SIM800 RSSI max is 31
            });
        };

        // ── Temperature tracking with dynamic color coding ──
        _simService.OnTemperatureChanged += (temp) =>
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                ModuleTemperature = temp;
                // Below 40 degrees is green, 40 up to but not including 50 is orange, and 50 or
                // more is red; for example, 45.0 shows orange.
                TemperatureColor = temp < 40.0 ? Brushes.Green :
                                   temp < 50.0 ? Brushes.Orange : Brushes.Red;
            });
        };

        // ── Incoming call: show modal + popup ──
        _simService.OnIncomingCall += HandleIncomingCall;

        _simService.OnSmsReceived += (idx, sender, content) =>
        {
            NotificationService.AddNotification("پیامک از " + sender, content, NotificationType.Sms);
        };

        // The dashboard is set first so the window has content at once. Auto-connect runs only
        // when the setting is on, and both background tasks catch their own errors.
        NavigateToDashboard();
        if (_settingsService.AutoConnect) _ = InitializeAutoConnectAsync();
        _ = CheckLicenseStatusAsync();
    }

    /// <summary>
    /// Checks the licensing service and updates the UI.
    /// </summary>
    private async Task CheckLicenseStatusAsync()
    {
        try
        {
            // Only the status part of the result is used. Valid maps to the activated text in
            // green, Expired gets its own text, and every other status gets the not-activated
            // text; both of those are red.
            var (status, _) = await _licenseService.ValidateLicenseAsync();
            LicenseStatus = status switch
            {
                CallAgent.Core.Licensing.LicenseStatus.Valid => "فعال شده",
                CallAgent.Core.Licensing.LicenseStatus.Expired => "منقضی شده",
                _ => "فعال نشده"
            };

            LicenseColor = status switch
            {
                CallAgent.Core.Licensing.LicenseStatus.Valid => Brushes.Green,
                CallAgent.Core.Licensing.LicenseStatus.Expired => Brushes.Red,
                _ => Brushes.Red
            };
        }
        catch (Exception ex)
        {
            // Any validation failure is shown as a check error in red instead of leaving the
            // previous status on screen.
            _logger.LogError(ex, "Failed to refresh license status");
            LicenseStatus = "خطا در بررسی";
            LicenseColor = Brushes.Red;
        }
    }

    /// <summary>
    /// Starts trying to automatically connect to the SIM800L module on startup.
    /// </summary>
    private async Task InitializeAutoConnectAsync()
    {
        // The startup run and the Connect command share this method, so a second call made while
        // an attempt is in progress returns at once. The flag is cleared in finally, so a failed
        // attempt does not block later ones.
        if (IsConnecting) return;
        IsConnecting = true;

        ConnectionStatusMessage = "در حال جستجوی ماژول SIM800L...";
        UpdateActionStatus("جستجوی ماژول...");
        _logger.LogInformation("Starting auto-connect...");

        try
        {
            // On success, the port and baud rate reported by the service are shown in the message
            // and written to the log.
            bool connected = await _simService.InitializeAsync(null);
            if (connected)
            {
                StatusText = "متصل";
                ConnectionColor = Brushes.Green;
                ConnectionStatusMessage = $"ماژول با موفقیت روی پورت {_simService.ConnectedPort} با سرعت {_simService.ConnectedBaudRate} متصل شد.";
                _logger.LogInformation("Module connected successfully on {Port} at {BaudRate}", _simService.ConnectedPort, _simService.ConnectedBaudRate);

                // Check device status and update UI with hardware info
                bool hasSim = await _simService.CheckSimCardStatusAsync();
                IsSimInserted = hasSim;
                
                int signal = await _simService.GetSignalStrengthAsync();
                if (!hasSim || signal == 99 || signal < 0)
                {
                    SignalQuality = 0;
                }
                else
                {
                    // Same scaling as the signal event handler; for example, 20 gives 2000 / 31 =
                    // 64.
                    SignalQuality = Math.Min(100, (signal * 100) / 31);
                }

                string netStatus = await _simService.GetNetworkStatusAsync();
                if (!hasSim)
                {
                    OperatorName = "بدون سیمکارت";
                }
                else
                {
                    // Takes the second '|' segment and strips its label, so a status such as "A |
                    // Operator: X" gives "X". The Contains check ensures that the segment exists.
                    // Text without the marker shows a generic connected text, and the literal None
                    // becomes a searching text.
                    OperatorName = netStatus.Contains("| Operator:") 
                        ? netStatus.Split('|')[1].Replace(" Operator: ", "").Trim() 
                        : "متصل";
                    if (OperatorName == "None") OperatorName = "در حال جستجو...";
                }

                UpdateActionStatus("ماژول متصل شد");
                NotificationService.AddNotification("اتصال موفق", ConnectionStatusMessage, NotificationType.Success);
            }
            else
            {
                StatusText = "قطع شده";
                ConnectionColor = Brushes.Red;
                ConnectionStatusMessage = "ماژول یافت نشد. لطفاً اتصالات و منبع تغذیه را بررسی کنید.";
                UpdateActionStatus("ماژول یافت نشد");
                _logger.LogWarning("Module not found during auto-connect");
                NotificationService.AddNotification("ماژول یافت نشد", "برنامه آماده است اما ماژول SIM800L متصل نیست.", NotificationType.Warning);
            }
        }
        catch (UnauthorizedAccessException)
        {
            // An access-denied error is reported as a busy port with a warning. It is caught
            // before the general handler, which reports any other exception as an error.
            StatusText = "قطع شده";
            ConnectionColor = Brushes.Red;
            ConnectionStatusMessage = "پورت مشغول است. ماژول توسط برنامه دیگری در حال استفاده است.";
            UpdateActionStatus("پورت مشغول");
            _logger.LogError("Serial port is busy or access denied");
            NotificationService.AddNotification("پورت مشغول", "ماژول توسط برنامه دیگری در حال استفاده است. لطفا سایر برنامه‌هایی که از پورت سریال استفاده می‌کنند را ببندید.", NotificationType.Warning);
        }
        catch (Exception ex)
        {
            StatusText = "قطع شده";
            ConnectionColor = Brushes.Red;
            ConnectionStatusMessage = "خطا در برقراری ارتباط با ماژول.";
            UpdateActionStatus("خطا در اتصال");
            _logger.LogError(ex, "Unexpected error during auto-connect");
            NotificationService.AddNotification("خطا", "عملیات اتصال با خطای غیرمنتظره متوقف شد.", NotificationType.Error);
        }
        finally
        {
            IsConnecting = false;
        }
    }

    /// <summary>
    /// Hangup active call. This is safe to call even if no call is active.
    /// </summary>
    [RelayCommand]
    private async Task Hangup()
    {
        try
        {
            // IsCallActive is cleared only after HangupAsync returns without throwing. On failure
            // the error is logged and the header keeps its state until a call-state event changes
            // it.
            await _simService.HangupAsync();
            IsCallActive = false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error hanging up call");
        }
    }

    // --- Update logic ---
    private UpdateInfo? _pendingUpdateInfo;

    /// <summary>
    /// _pendingUpdateInfo holds an update that finished downloading during a call. The check waits
    /// five seconds, asks the update service for info, and continues only for a newer version. An
    /// update not yet on disk is downloaded first, and a null download result counts as not
    /// downloaded.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        try
        {
            // Wait a bit after loading to not block startup
            await Task.Delay(5000);
            var updateInfo = await _updateService.CheckForUpdatesAsync();
            if (updateInfo != null && _updateService.IsNewerVersion(updateInfo.Version))
            {
                _logger.LogInformation("New version found: {Version}. Mandatory: {IsMandatory}", updateInfo.Version, updateInfo.IsMandatory);

                var isDownloaded = await _updateService.IsUpdateDownloadedAsync(updateInfo);
                if (!isDownloaded)
                {
                    // Download silently in the background!
                    UpdateActionStatus("در حال دریافت نسخه جدید در پس‌زمینه...");
                    // No handler is attached to this progress object, so download progress is not
                    // shown.
                    var progress = new Progress<double>();
                    isDownloaded = await _updateService.DownloadUpdateAsync(updateInfo, progress) != null;
                }

                if (isDownloaded)
                {
                    // The call-activity check and the resulting window or notification run on the
                    // UI dispatcher, where the call-state handler also reads and clears
                    // _pendingUpdateInfo.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (IsCallActive)
                        {
                            // While a call is active, only the update info is kept and a
                            // notification is raised. The Idle/Disconnected/NoAnswer/Busy branch of the
                            // call-state handler shows the window later.
                            _pendingUpdateInfo = updateInfo;
                            NotificationService.AddNotification("بروزرسانی آماده است", "نسخه جدید دریافت شد و پس از پایان تماس آماده نصب است.", NotificationType.Information);
                        }
                        else
                        {
                            // With no call active, both mandatory and optional updates open the
                            // window; an optional update also adds a notification.
                            if (updateInfo.IsMandatory)
                            {
                                ShowUpdateWindow(updateInfo, true);
                            }
                            else
                            {
                                NotificationService.AddNotification("نسخه جدید آماده است", "نسخه جدید برنامه آماده نصب است. برای نصب کلیک کنید.", NotificationType.Information);
                                ShowUpdateWindow(updateInfo, true); // auto show only if not busy
                            }
                        }
                    });
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Update check error");
        }
    }

    /// <summary>
    /// Resolves an UpdateViewModel, initialises it with the update and the downloaded flag, and
    /// opens an UpdateWindow. The window is centred on the main window only when that window exists
    /// and is visible; otherwise it is centred on the screen. Mandatory updates use ShowDialog,
    /// which blocks the caller until the window closes, while optional ones use Show and return at
    /// once. Errors are logged, not rethrown.
    /// </summary>
    private void ShowUpdateWindow(UpdateInfo updateInfo, bool alreadyDownloaded)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            try
            {
                var updateVM = _serviceProvider.GetRequiredService<UpdateViewModel>();
                updateVM.Initialize(updateInfo, alreadyDownloaded);

                var updateWindow = new UpdateWindow(updateVM);
                if (Application.Current.MainWindow != null && Application.Current.MainWindow.IsVisible)
                {
                    updateWindow.Owner = Application.Current.MainWindow;
                    updateWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                }
                else
                {
                    updateWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }

                if (updateInfo.IsMandatory)
                {
                    updateWindow.ShowDialog();
                }
                else
                {
                    updateWindow.Show();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error showing update window");
            }
        });
    }

    // --- Navigation Commands ---
    // These change the CurrentView which is rendered in the ContentControl in MainWindow.xaml

    [RelayCommand]
    private void NavigateToDashboard()
    {
        // Each navigation command resolves its view model from the service provider, sets
        // ActiveMenu to a fixed key, and records the action in the status bar.
        CurrentView = _serviceProvider.GetRequiredService<DashboardViewModel>();
        ActiveMenu = "Dashboard";
        UpdateActionStatus("نمایش داشبورد");
    }

    [RelayCommand]
    private void NavigateToSms()
    {
        CurrentView = _serviceProvider.GetRequiredService<SmsViewModel>();
        ActiveMenu = "Sms";
        UpdateActionStatus("نمایش پیامک‌ها");
    }

    [RelayCommand]
    private void NavigateToBulkSms()
    {
        CurrentView = _serviceProvider.GetRequiredService<BulkSmsViewModel>();
        ActiveMenu = "BulkSms";
        UpdateActionStatus("نمایش پیامک انبوه");
    }

    [RelayCommand]
    private void NavigateToCall()
    {
        CurrentView = _serviceProvider.GetRequiredService<CallViewModel>();
        ActiveMenu = "Call";
        UpdateActionStatus("نمایش تماس‌ها");
    }

    [RelayCommand]
    private void NavigateToBulkCall()
    {
        CurrentView = _serviceProvider.GetRequiredService<BulkCallViewModel>();
        ActiveMenu = "BulkCall";
        UpdateActionStatus("نمایش تماس انبوه");
    }

    [RelayCommand]
    private void NavigateToContacts()
    {
        CurrentView = _serviceProvider.GetRequiredService<ContactsViewModel>();
        ActiveMenu = "Contacts";
        UpdateActionStatus("نمایش مخاطبین");
    }

    [RelayCommand]
    private void NavigateToDocumentation()
    {
        CurrentView = _serviceProvider.GetRequiredService<DocumentationViewModel>();
        ActiveMenu = "Documentation";
        UpdateActionStatus("نمایش مستندات");
    }

    [RelayCommand]
    private void NavigateToSettings()
    {
        CurrentView = _serviceProvider.GetRequiredService<SettingsViewModel>();
        ActiveMenu = "Settings";
        UpdateActionStatus("نمایش تنظیمات");
    }

    [RelayCommand]
    private void NavigateToTerminal()
    {
        CurrentView = _serviceProvider.GetRequiredService<TerminalViewModel>();
        ActiveMenu = "Terminal";
        UpdateActionStatus("نمایش ترمینال");
    }

    [RelayCommand]
    private void NavigateToAudio()
    {
        CurrentView = _serviceProvider.GetRequiredService<AudioManagementViewModel>();
        ActiveMenu = "Audio";
        UpdateActionStatus("نمایش مدیریت صوت");
    }

    [RelayCommand]
    private void NavigateToLicense()
    {
        CurrentView = _serviceProvider.GetRequiredService<LicenseViewModel>();
        ActiveMenu = "License";
        UpdateActionStatus("نمایش لایسنس");
    }

    [RelayCommand]
    private void NavigateToReports()
    {
        // Refresh runs every time the reports view is opened, before the view model is assigned to
        // CurrentView.
        var vm = _serviceProvider.GetRequiredService<ReportsViewModel>();
        vm.Refresh();
        CurrentView = vm;
        ActiveMenu = "Reports";
        UpdateActionStatus("نمایش گزارشات");
    }

    [RelayCommand]
    private void ToggleNotificationPopup()
    {
        IsNotificationPopupOpen = !IsNotificationPopupOpen;
    }

    [RelayCommand]
    private async Task Connect()
    {
        // Runs the same routine as startup, so a click made while a connection attempt is running
        // does nothing.
        await InitializeAutoConnectAsync();
    }

    private void HandleIncomingCall(string phoneNumber)
    {
        // The task is discarded; HandleIncomingCallAsync catches and logs its own exceptions, so
        // none reach the event raiser.
        _ = HandleIncomingCallAsync(phoneNumber);
    }

    private async Task HandleIncomingCallAsync(string phoneNumber)
    {
        try
        {
            // AutoReject hangs up and stops. AutoAnswerWithBulkAudio stops only if the call view
            // model answers the call; otherwise a warning is added and handling falls through to
            // the manual path. Any other mode goes straight to the manual path.
            switch (_settingsService.IncomingCallMode)
            {
                case IncomingCallMode.AutoReject:
                    // ConfigureAwait(false) lets the continuation run off the UI thread, which is
                    // why the window step below goes through the dispatcher.
                    await AutoRejectIncomingCallAsync(phoneNumber).ConfigureAwait(false);
                    return;
                case IncomingCallMode.AutoAnswerWithBulkAudio:
                    if (await _callViewModel.TryAutoAnswerIncomingAsync(phoneNumber).ConfigureAwait(false))
                    {
                        return;
                    }

                    NotificationService.AddNotification(
                        "پاسخ دستی",
                        "پاسخ خودکار قابل اجرا نبود؛ Voice تماس انبوه یا خروجی صدای تماس را بررسی کنید.",
                        NotificationType.Warning);
                    break;
            }

            // The ringtone and the window are started together on the UI thread. The ringtone is
            // stopped by the window's buttons, by its Closed handler and by the call-state
            // handler.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                _ringtoneService.PlayRingtone();
                ShowCallModal(phoneNumber, isOutgoing: false);
            });
        }
        catch (Exception ex)
        {
            // The number is masked before logging.
            _logger.LogError(ex, "Incoming-call handling failed for {PhoneNumber}", CallAgent.Core.PhoneHelper.MaskForLog(phoneNumber));
        }
    }

    private async Task AutoRejectIncomingCallAsync(string phoneNumber)
    {
        try
        {
            // Rejects the call by hanging up. The notification shows the full number, while the
            // failure log masks it.
            await _simService.HangupAsync();
            NotificationService.AddNotification(
                "تماس رد شد",
                $"تماس از {phoneNumber} به صورت خودکار رد شد.",
                NotificationType.Information);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to auto-reject incoming call from {PhoneNumber}", CallAgent.Core.PhoneHelper.MaskForLog(phoneNumber));
        }
    }

    /// <summary>Shared handler for call modal actions (answer/reject/hangup)</summary>
    private async Task HandleCallModalActionAsync(bool answer, string successStatus)
    {
        // The ringtone is stopped before the modem command, so it stops even if answering or
        // hanging up fails. Errors are logged and turned into a status-bar message, not rethrown,
        // because the window's button handlers are async lambdas with no caller awaiting them.
        try
        {
            _ringtoneService.StopRingtone();
            if (answer)
                await _simService.AnswerAsync();
            else
                await _simService.HangupAsync();

            UpdateActionStatus(successStatus);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Call modal action failed. Answer={Answer}", answer);
            UpdateActionStatus("خطا در کنترل تماس");
        }
    }

    private void ShowCallModal(string phoneNumber, bool isOutgoing)
    {
        // The lock covers only the flag check and the claim; the window is built outside the lock
        // on the dispatcher. A second caller while a window is active only updates the shown
        // number, and only when that number is non-empty, then returns.
        lock (_callLock)
        {
            // اگه مودال باز هست، شماره رو آپدیت کن و خارج شو
            if (_isCallModalActive)
            {
                if (!string.IsNullOrEmpty(phoneNumber) && _callModal != null)
                {
                    _callModal.UpdatePhoneNumber(phoneNumber, "");
                }
                return;
            }
            _isCallModalActive = true;
        }

        // Invoke runs synchronously on the UI thread, so the window exists before this method
        // returns.
        Application.Current.Dispatcher.Invoke(() =>
        {
            try
            {
                _callModal = new IncomingCallWindow(phoneNumber, "", isOutgoing);
                _callModal.Topmost = true;
                // All three buttons share HandleCallModalActionAsync. Answer sends AnswerAsync,
                // while reject and hangup both send HangupAsync with different status text.
                _callModal.OnAnswerClicked += async (_, _) => await HandleCallModalActionAsync(true, "تماس برقرار شد");
                _callModal.OnRejectClicked += async (_, _) => await HandleCallModalActionAsync(false, "تماس رد شد");
                _callModal.OnHangupClicked += async (_, _) => await HandleCallModalActionAsync(false, "تماس پایان یافت");
                // However the window closes, whether by the user or by the call-state handler, the
                // ringtone stops and the slot is released under the lock so the next call can open
                // a window.
                _callModal.Closed += (s, e) =>
                {
                    _ringtoneService.StopRingtone();
                    lock (_callLock)
                    {
                        _isCallModalActive = false;
                        _callModal = null;
                    }
                };
                _callModal.Show();
            }
            catch (Exception ex)
            {
                // If construction or Show throws, the claimed slot is released so that later calls
                // can still open a window.
                _logger.LogError(ex, "Error showing call modal");
                _ringtoneService.StopRingtone();
                lock (_callLock)
                {
                    _isCallModalActive = false;
                    _callModal = null;
                }
            }
        });
    }

    /// <summary>
    /// Updates the status bar text and last sync time.
    /// </summary>
    public void UpdateActionStatus(string status)
    {
        // Called for connection steps, navigation and call actions; every call stamps LastSyncTime
        // with the current local time.
        LastActionStatus = status;
        LastSyncTime = DateTime.Now;
    }
}
