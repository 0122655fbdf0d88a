using CallAgent.Core.Enums;

namespace CallAgent.Core.Models;

/// <summary>
/// The settings kept in settings.json.
/// </summary>
public class AppSettings
{
    public bool AutoConnect { get; set; } = true;
    public bool EnableNotifications { get; set; } = true;
    public IncomingCallMode IncomingCallMode { get; set; } = IncomingCallMode.Manual;
    public bool RunInBackground { get; set; }
    public string LastPort { get; set; } = string.Empty;
    public int LastBaudRate { get; set; } = 9600;
    public bool SendSmsAfterCall { get; set; }
    public string SmsAfterCallMessage { get; set; } = string.Empty;

    /// <summary>
    /// Older files only: true becomes IncomingCallMode.AutoReject on load.
    /// </summary>
    public bool? AutoRejectCalls { get; set; }
}
