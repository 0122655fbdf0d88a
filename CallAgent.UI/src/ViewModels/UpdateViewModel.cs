/*
 * Drives the update dialog. Initialize copies the version, notes and mandatory flag from an
 * UpdateInfo. The download-and-install command fetches the installer if needed, checks it through
 * the update service, launches it elevated and silent, then shuts the application down.
 * DownloadProgress also records whether a download is still needed, so Initialize must run before
 * the command, and a failed attempt resets it to force a fresh download.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CallAgent.Core.Updates;
using Microsoft.Extensions.Logging;

namespace CallAgent.UI.ViewModels
{
    public partial class UpdateViewModel : ObservableObject
    {
        private readonly IUpdateService _updateService;
        private readonly ILogger<UpdateViewModel> _logger;
        /// <summary>
        /// Set only by Initialize; the command reports an error and stops if it is still null.
        /// </summary>
        private UpdateInfo _updateInfo;

        [ObservableProperty]
        private string _version = string.Empty;

        [ObservableProperty]
        private string _releaseNotes = string.Empty;

        [ObservableProperty]
        private bool _isMandatory;

        [ObservableProperty]
        private double _downloadProgress;

        [ObservableProperty]
        private bool _isDownloading;

        [ObservableProperty]
        private string _statusText = "در حال آماده‌سازی نصب...";

        [ObservableProperty]
        private bool _canCancel = true;

        public UpdateViewModel(IUpdateService updateService, ILogger<UpdateViewModel> logger)
        {
            _updateService = updateService;
            _logger = logger;
        }

        public void Initialize(UpdateInfo updateInfo, bool alreadyDownloaded = false)
        {
            _updateInfo = updateInfo;
            Version = updateInfo.Version;
            ReleaseNotes = updateInfo.ReleaseNotes;
            IsMandatory = updateInfo.IsMandatory;
            // Cancel is turned off only for a mandatory update that is already on disk; a
            // mandatory update that is not yet downloaded still allows cancel.
            CanCancel = !alreadyDownloaded || !IsMandatory;
            _logger.LogInformation("UpdateViewModel initialized for version {Version}. Already downloaded: {AlreadyDownloaded}", 
                updateInfo.Version, alreadyDownloaded);

            if (alreadyDownloaded)
            {
                StatusText = "نسخه جدید آماده نصب است. برنامه برای بروزرسانی بسته می‌شود.";
                // Setting 100 makes the command skip the download step.
                DownloadProgress = 100;
            }
        }

        [RelayCommand]
        private async Task DownloadAndInstallAsync()
        {
            _logger.LogInformation("DownloadAndInstallAsync started");
            try
            {
                StatusText = "در حال شروع فرآیند نصب...";
                IsDownloading = true;
                // Cancelling is disabled while the download and launch run, and is turned back on
                // in every failure path.
                CanCancel = false;

                if (_updateInfo == null)
                {
                    _logger.LogError("UpdateInfo is null in UpdateViewModel");
                    StatusText = "خطا: اطلاعات بروزرسانی یافت نشد.";
                    IsDownloading = false;
                    CanCancel = true;
                    return;
                }

                _logger.LogInformation("Checking if update is already downloaded for version {Version}", _updateInfo.Version);
                
                // Below 100 the file is fetched again. Progress values reported by the service
                // update the bound property through Progress, which posts to the synchronization
                // context captured when it is created.
                if (DownloadProgress < 100)
                {
                    _logger.LogInformation("Starting download of update version {Version}", _updateInfo.Version);
                    StatusText = "در حال دریافت نسخه جدید...";
                    var progress = new Progress<double>(p => 
                    {
                        DownloadProgress = p;
                    });
                    await _updateService.DownloadUpdateAsync(_updateInfo, progress);
                }

                _logger.LogInformation("Download complete or already exists. Version: {Version}", _updateInfo.Version);
                StatusText = "دریافت کامل شد. در حال اجرای نصب‌کننده...";
                
                // The file is checked even when the download was skipped, so a file that is
                // present but fails the service's check throws and lands in the catch block.
                if (!await _updateService.IsUpdateDownloadedAsync(_updateInfo))
                    throw new InvalidDataException("فایل بروزرسانی پس از دانلود معتبر نیست.");

                var installerPath = _updateService.GetDownloadedInstallerPath(_updateInfo.Version);
                _logger.LogInformation("Installer prepared: {FileName}", Path.GetFileName(installerPath));
                
                // An existence check follows because the path is derived from the version alone.
                if (!File.Exists(installerPath))
                {
                    _logger.LogError("Installer file not found: {FileName}", Path.GetFileName(installerPath));
                    StatusText = "خطا: فایل نصب‌کننده یافت نشد.";
                    IsDownloading = false;
                    CanCancel = true;
                    return;
                }

                _logger.LogInformation("Launching installer: {FileName}", Path.GetFileName(installerPath));
                // The runas verb asks Windows for elevation, which needs UseShellExecute. If the
                // user declines, Process.Start throws and the catch block resets the dialog.
                Process.Start(new ProcessStartInfo
                {
                    FileName = installerPath,
                    UseShellExecute = true,
                    Verb = "runas",
                    Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART"
                });
                _logger.LogInformation("Installer launched. Shutting down application.");

                // Close app so installer can proceed
                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                // Any failure, including declined elevation or a bad file, returns the dialog to a
                // retryable state and shows an error box.
                _logger.LogError(ex, "Error during update download and installation");
                IsDownloading = false;
                CanCancel = true;
                StatusText = "بروزرسانی اجرا نشد. جزئیات در گزارش برنامه ثبت شده است.";
                // Progress goes back to 0 so the next attempt downloads the file again, as the
                // message tells the user.
                DownloadProgress = 0;
                System.Windows.MessageBox.Show(
                    "اجرای بروزرسانی ناموفق بود. فایل بروزرسانی دوباره اعتبارسنجی یا دریافت خواهد شد.",
                    "خطای بروزرسانی",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        [RelayCommand]
        private void RemindLater()
        {
        }
    }
}
