namespace CallAgent.Core.Licensing;

/// <summary>
/// An activated licence as stored on this machine; Signature covers Expiry, Hwid and Key.
/// </summary>
public class LicenseData
{
    public string? LicenseKey { get; set; }
    public string? HardwareId { get; set; }
    public long UnixExpiry { get; set; }
    public DateTime ExpirationDate { get; set; }
    public DateTime IssueDate { get; set; }
    public string? Signature { get; set; }
}
