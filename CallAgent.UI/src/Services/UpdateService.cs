using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using CallAgent.Core;
using CallAgent.Core.Updates;
using Microsoft.Extensions.Logging;

namespace CallAgent.UI.Services;

/// <summary>
/// Reads the update manifest (an UpdateInfo as JSON) from the feed address it is given, compares
/// its version with this program's, and downloads the installer into AppConstants.UpdatesDirectory.
/// A download counts only when its SHA-256 matches the manifest.
/// </summary>
public sealed class UpdateService : IUpdateService
{
    /// <summary>The product's feed. The name is under .example, so here it never resolves.</summary>
    public const string DefaultManifestUrl = "https://updates.callagent.example/latest.json";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly Uri _manifestUri;
    private readonly HttpClient _http;
    private readonly ILogger<UpdateService> _logger;

    public UpdateService(string manifestUrl, ILogger<UpdateService> logger)
    {
        _manifestUri = new Uri(manifestUrl);
        _logger = logger;
        _http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
    }

    public async Task<UpdateInfo?> CheckForUpdatesAsync()
    {
        try
        {
            var info = await _http.GetFromJsonAsync<UpdateInfo>(_manifestUri, JsonOptions).ConfigureAwait(false);
            if (info is null || !IsNewerVersion(info.Version)) return null;
            _logger.LogInformation("Update {Version} is available (running {Current})", info.Version, GetCurrentVersion());
            return info;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            _logger.LogWarning(ex, "Update check failed");
            return null;
        }
    }

    public async Task<string?> DownloadUpdateAsync(UpdateInfo updateInfo, IProgress<double> progress)
    {
        var target = InstallerPath(updateInfo.Version);
        if (target is null) return null;
        var partial = target + ".part";
        try
        {
            using (var response = await _http.GetAsync(new Uri(_manifestUri, updateInfo.DownloadUrl), HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength ?? updateInfo.FileSize ?? 0;
                await using var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                await using var file = File.Create(partial);
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer).ConfigureAwait(false)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
                    received += read;
                    if (total > 0) progress.Report(Math.Min(100.0, received * 100.0 / total));
                }
            }

            if (!await HashMatchesAsync(partial, updateInfo.Sha256).ConfigureAwait(false))
            {
                _logger.LogWarning("Downloaded update {Version} does not match its SHA-256; discarded", updateInfo.Version);
                File.Delete(partial);
                return null;
            }
            File.Move(partial, target, overwrite: true);
            progress.Report(100);
            return target;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            _logger.LogWarning(ex, "Update {Version} could not be downloaded", updateInfo.Version);
            File.Delete(partial);
            return null;
        }
    }

    public bool IsNewerVersion(string latestVersion) =>
        TryParseVersion(latestVersion, out var latest) && TryParseVersion(GetCurrentVersion(), out var current)
        && latest > current;

    public string GetCurrentVersion()
    {
        var version = typeof(UpdateService).Assembly.GetName().Version ?? new Version(0, 0, 0);
        return $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";
    }

    public async Task<bool> IsUpdateDownloadedAsync(UpdateInfo updateInfo)
    {
        var path = GetDownloadedInstallerPath(updateInfo.Version);
        return path is not null && await HashMatchesAsync(path, updateInfo.Sha256).ConfigureAwait(false);
    }

    public string? GetDownloadedInstallerPath(string version)
    {
        var path = InstallerPath(version);
        return path is not null && File.Exists(path) ? path : null;
    }

    /// <summary>
    /// The file name is built from the parsed version only, so a manifest cannot point it outside
    /// the updates folder.
    /// </summary>
    private static string? InstallerPath(string version) =>
        TryParseVersion(version, out var parsed)
            ? Path.Combine(AppConstants.UpdatesDirectory, $"{AppConstants.ProductName}-Setup-{parsed}.exe")
            : null;

    /// <summary>Missing parts count as 0, so 1.2 and 1.2.0 compare equal.</summary>
    private static bool TryParseVersion(string? text, out Version version)
    {
        var ok = Version.TryParse(text?.Trim().TrimStart('v', 'V'), out var parsed);
        version = ok ? new Version(parsed!.Major, parsed.Minor, Math.Max(0, parsed.Build), Math.Max(0, parsed.Revision)) : new Version();
        return ok;
    }

    private static async Task<bool> HashMatchesAsync(string path, string expectedSha256)
    {
        await using var stream = File.OpenRead(path);
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream).ConfigureAwait(false));
        return string.Equals(hash, expectedSha256?.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
