namespace CallAgent.UI.Services;

/// <summary>Finds the ffmpeg executable shipped beside the program.</summary>
public static class FfmpegLocator
{
    /// <summary>The bundled ffmpeg's full path, or null when none is shipped.</summary>
    public static string? TryGetBundledPath()
    {
        var fileName = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";
        var baseDir = AppContext.BaseDirectory;
        foreach (var path in new[]
                 {
                     Path.Combine(baseDir, fileName),
                     Path.Combine(baseDir, "tools", "ffmpeg", fileName),
                 })
        {
            if (File.Exists(path))
                return path;
        }
        return null;
    }
}
