using SQLite;

namespace CallAgent.Core.Models;

/// <summary>
/// A stored text message. ModuleIndex is the message's slot on the SIM while it is still there.
/// </summary>
public class SmsMessage
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }
    public int ModuleIndex { get; set; }
    public string Sender { get; set; } = string.Empty;
    public string PhoneNumber { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
    public bool IsIncoming { get; set; }
    public bool IsRead { get; set; }
}
