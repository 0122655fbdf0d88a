/*
 * Drives the license screen. On construction it reads the hardware id and starts an unawaited
 * validation, and UpdateStatusDisplay turns the validation result into the observable key, expiry,
 * licensed flag and status text. ActivateLicense sends the typed key to LicenseService and, on
 * success, validates again. Every path writes its outcome or error into Status.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using CallAgent.Core.Interfaces;
using CallAgent.Core.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace CallAgent.UI.ViewModels;

public partial class LicenseViewModel : ObservableObject
{
    private readonly LicenseService _licenseService;
    private readonly IHardwareIdProvider _hwidProvider;
    private readonly ILogger<LicenseViewModel> _logger;

    /// <summary>
    /// [ObservableProperty] generates public LicenseKey, Status and similar properties with change
    /// notification, so code must assign those properties and not these fields.
    /// </summary>
    [ObservableProperty]
    private string _licenseKey = string.Empty;

    [ObservableProperty]
    private string _hardwareId = string.Empty;

    [ObservableProperty]
    private string _status = "در انتظار فعال‌سازی";

    [ObservableProperty]
    private DateTime? _expiryDate;

    [ObservableProperty]
    private bool _isActivating;

    [ObservableProperty]
    private bool _isLicensed;

    public LicenseViewModel(
        LicenseService licenseService,
        IHardwareIdProvider hwidProvider,
        ILogger<LicenseViewModel> logger)
    {
        _licenseService = licenseService;
        _hwidProvider = hwidProvider;
        _logger = logger;

        HardwareId = _hwidProvider.GetHardwareId();

        // The constructor returns before validation finishes; CheckCurrentStatusAsync catches its
        // own exceptions, so a failure is shown in Status.
        _ = CheckCurrentStatusAsync();
    }

    [RelayCommand]
    private void CopyHardwareId()
    {
        System.Windows.Clipboard.SetText(HardwareId);
    }

    private async Task CheckCurrentStatusAsync()
    {
        try
        {
            var (status, data) = await _licenseService.ValidateLicenseAsync();
            UpdateStatusDisplay(status, data);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking license status");
            Status = "خطا در بررسی وضعیت لایسنس";
        }
    }

    private void UpdateStatusDisplay(LicenseStatus status, LicenseData? data)
    {
        IsLicensed = status == LicenseStatus.Valid;
        // When no data comes back, the expiry is reset to null, so a previous date does not
        // linger.
        ExpiryDate = data?.ExpirationDate;

        // The key box is overwritten only with a non-empty stored key, so text the user typed
        // survives a null result.
        if (data != null && !string.IsNullOrEmpty(data.LicenseKey))
        {
            LicenseKey = data.LicenseKey;
        }

        _logger.LogInformation("License status updated: {Status}, Expiry: {Expiry}", status, ExpiryDate);

        Status = status switch
        {
            LicenseStatus.Valid => "لایسنس معتبر است",
            LicenseStatus.Expired => "اعتبار لایسنس به پایان رسیده است",
            LicenseStatus.HardwareMismatch => "خطای عدم تطابق سخت‌افزاری",
            LicenseStatus.TimeTampered => "خطا در ساعت سیستم شناسایی شد",
            LicenseStatus.Invalid => "لایسنس نامعتبر است",
            LicenseStatus.NoLicense => "نرم‌افزار فعال نشده است",
            _ => "وضعیت نامشخص"
        };
    }

    [RelayCommand]
    private async Task ActivateLicense()
    {
        // Blank or whitespace input returns before IsActivating is set, so the service is not
        // called.
        if (string.IsNullOrWhiteSpace(LicenseKey))
        {
            Status = "لطفاً کد لایسنس را وارد کنید";
            return;
        }

        // IsActivating stays true for the whole call and is cleared in finally after success,
        // failure or an exception.
        IsActivating = true;
        Status = "در حال ارتباط با سرور...";

        _logger.LogInformation("Attempting to activate license");

        try
        {
            var (success, message) = await _licenseService.ActivateLicenseAsync(LicenseKey);

            if (success)
            {
                _logger.LogInformation("License activation successful");
                Status = "فعال‌سازی با موفقیت انجام شد";

                // Validating again refreshes expiry and licensed state from the service instead of
                // assuming that a successful activation means Valid.
                var (validStatus, validData) = await _licenseService.ValidateLicenseAsync();
                UpdateStatusDisplay(validStatus, validData);
            }
            else
            {
                _logger.LogWarning("License activation failed: {Message}", message);
                Status = message;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during license activation");
            Status = "خطا در فرآیند فعال‌سازی";
        }
        finally
        {
            IsActivating = false;
        }
    }

    [RelayCommand]
    private void OpenStore()
    {
        try
        {
            var targetUrl = "https://store.example/products";
            // UseShellExecute must be true for a URL to open in the default browser; with it
            // false, Process.Start would try to run the address as an executable.
            Process.Start(new ProcessStartInfo
            {
                FileName = targetUrl,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not open license store URL");
        }
    }
}
