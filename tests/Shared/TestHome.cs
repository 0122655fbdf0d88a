using System.Runtime.CompilerServices;

// Every test points HOME at its own folder, HOME is process-wide, and the modem stand-in and the
// local API's port are one each, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CallAgent.Tests;

/// <summary>
/// Gives each test a fresh temporary home, under which AppConstants' data folders are made.
/// </summary>
internal static class TestHome
{
    [ModuleInitializer]
    internal static void Init() => New();

    internal static string New()
    {
        var home = Path.Combine(Path.GetTempPath(), "callagent-tests", Guid.NewGuid().ToString("N"));
        // GetFolderPath gives an empty path for a folder that does not exist.
        Directory.CreateDirectory(Path.Combine(home, ".config"));
        Directory.CreateDirectory(Path.Combine(home, ".local", "share"));
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        return home;
    }
}
