/*
 * Checks for a newer release and compares version strings. Downloads the installer while reporting
 * progress, and finds an installer already downloaded for a version.
 */
using System.Threading.Tasks;

namespace CallAgent.Core.Updates
{
    public interface IUpdateService
    {
        Task<UpdateInfo?> CheckForUpdatesAsync();
        Task<string?> DownloadUpdateAsync(UpdateInfo updateInfo, IProgress<double> progress);
        bool IsNewerVersion(string latestVersion);
        string GetCurrentVersion();
        Task<bool> IsUpdateDownloadedAsync(UpdateInfo updateInfo);
        string? GetDownloadedInstallerPath(string version);
    }
}
