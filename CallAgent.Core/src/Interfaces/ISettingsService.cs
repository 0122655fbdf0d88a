/*
 * Exposes user preferences as read/write properties, with explicit Save and Load calls that move
 * them to and from storage.
 */
using CallAgent.Core.Enums;

namespace CallAgent.Core.Interfaces
{
    public interface ISettingsService
    {
        bool AutoConnect { get; set; }

        bool EnableNotifications { get; set; }
        IncomingCallMode IncomingCallMode { get; set; }
        bool RunInBackground { get; set; }

        string LastPort { get; set; }
        int LastBaudRate { get; set; }

        bool SendSmsAfterCall { get; set; }
        string SmsAfterCallMessage { get; set; }

        void Save();
        void Load();
    }
}
