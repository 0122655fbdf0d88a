/*
 * Holds the app's fixed names and builds its per-user data folders under the roaming and local
 * application-data roots. Each folder property rebuilds its path and creates the directory on
 * every read, so callers always get a folder that exists.
 */
using System.IO;

namespace CallAgent.Core;

/// <summary>أسماء و مسیرهای ثابت اپلیکیشن.</summary>
public static class AppConstants
{
    public const string ProductName = "CallAgent";
    public const string ExecutableName = "CallAgent.exe";

    public const string DataFolderName = "CallAgent";

    /// <summary>
    /// The Local\ prefix scopes this named mutex to the current logon session rather than the whole
    /// machine.
    /// </summary>
    public const string MutexName = "Local\\CallAgent_Unique_Mutex_v1";

    /// <summary>%APPDATA%\CallAgent</summary>
    public static string RoamingDataDirectory =>
        EnsureDirectory(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            DataFolderName));

    /// <summary>%LOCALAPPDATA%\CallAgent</summary>
    public static string LocalDataDirectory =>
        EnsureDirectory(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            DataFolderName));

    /// <summary>%LOCALAPPDATA%\CallAgent\Logs</summary>
    public static string LogsDirectory => EnsureDirectory(Path.Combine(LocalDataDirectory, "Logs"));

    /// <summary>%LOCALAPPDATA%\CallAgent\Updates</summary>
    public static string UpdatesDirectory => EnsureDirectory(Path.Combine(LocalDataDirectory, "Updates"));

    /// <summary>%APPDATA%\CallAgent\Recordings</summary>
    public static string RecordingsDirectory => EnsureDirectory(Path.Combine(RoamingDataDirectory, "Recordings"));

    /// <summary>
    /// Subfolder properties pass through their parent's property first, so the parent is created
    /// before the child.
    /// </summary>
    private static string EnsureDirectory(string path)
    {
        // CreateDirectory does nothing when the folder already exists, so repeated property reads
        // are harmless.
        Directory.CreateDirectory(path);
        return path;
    }
}
