/*
 * Tests UpdateService against an UpdateServer that serves a random 200,000-byte installer under a
 * given version. A newer version is found and downloaded into AppConstants.UpdatesDirectory with
 * identical bytes, and progress ends at 100. The download is then reported as present. A server
 * offering the current version yields no update. If the installer changes after the check, the
 * download is refused and nothing is kept for that version.
 */
using System.Security.Cryptography;
using CallAgent.Core;
using CallAgent.Stubs;
using CallAgent.UI.Services;

namespace CallAgent.UI.Tests;

public class UpdateServiceTests
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own home folder and its own
    /// random installer.
    /// </summary>
    private readonly string _installer = Path.Combine(TestHome.New(), "setup.exe");

    public UpdateServiceTests() => File.WriteAllBytes(_installer, RandomNumberGenerator.GetBytes(200_000));

    [Fact]
    public async Task Finds_downloads_and_verifies_a_newer_version_only()
    {
        using var server = new UpdateServer(_installer, "99.1.0");
        var service = new UpdateService(server.ManifestUrl, NullLogger<UpdateService>.Instance);
        var info = await service.CheckForUpdatesAsync();
        Assert.Equal("99.1.0", info?.Version);

        var progress = new Recorder();
        var path = await service.DownloadUpdateAsync(info!, progress);
        Assert.Equal(Path.GetDirectoryName(path), AppConstants.UpdatesDirectory);
        Assert.Equal(File.ReadAllBytes(_installer), File.ReadAllBytes(path!));
        Assert.Equal(100, progress.Values.Last());
        Assert.True(await service.IsUpdateDownloadedAsync(info!));
        Assert.Equal(path, service.GetDownloadedInstallerPath("99.1.0"));

        // A server advertising exactly GetCurrentVersion() must yield null, since only newer
        // versions count.
        using var same = new UpdateServer(_installer, service.GetCurrentVersion());
        Assert.Null(await new UpdateService(same.ManifestUrl, NullLogger<UpdateService>.Instance).CheckForUpdatesAsync());
    }

    [Fact]
    public async Task Refuses_a_download_whose_hash_differs()
    {
        using var server = new UpdateServer(_installer, "99.2.0");
        var service = new UpdateService(server.ManifestUrl, NullLogger<UpdateService>.Instance);
        var info = await service.CheckForUpdatesAsync();
        // Rewriting the installer after the check makes the served bytes differ from what the
        // manifest described when info was read.
        File.WriteAllBytes(_installer, RandomNumberGenerator.GetBytes(200_000));

        // The mismatch makes DownloadUpdateAsync return null. The file is then neither listed for
        // 99.2.0 nor reported as downloaded.
        Assert.Null(await service.DownloadUpdateAsync(info!, new Recorder()));
        Assert.Null(service.GetDownloadedInstallerPath("99.2.0"));
        Assert.False(await service.IsUpdateDownloadedAsync(info!));
    }

    private sealed class Recorder : IProgress<double>
    {
        public List<double> Values { get; } = new();
        public void Report(double value) => Values.Add(value);
    }
}
