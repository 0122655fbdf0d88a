namespace CallAgent.UI.Services;

/// <summary>Finds the ffmpeg executable shipped beside the program.</summary>
public static class FfmpegLocator
{
    /// <summary>The bundled ffmpeg's full path, or null when none is shipped.</summary>
    public static string? TryGetBundledPath()
    {
        var path = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg");
        return File.Exists(path) ? path : null;
    }
}
