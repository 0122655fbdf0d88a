using System.Security.Cryptography;
using System.Text;
using CallAgent.Core.Interfaces;
using Microsoft.Win32;

namespace CallAgent.UI.Services;

/// <summary>
/// The id a licence is bound to: a SHA-256 of facts that stay the same across starts of this
/// machine (the Windows MachineGuid, or /etc/machine-id elsewhere, and the machine name).
/// </summary>
public sealed class HardwareIdProvider : IHardwareIdProvider
{
    private readonly Lazy<string> _hardwareId = new(Compute);

    public string GetHardwareId() => _hardwareId.Value;

    private static string Compute()
    {
        var facts = $"{ReadMachineGuid()}|{Environment.MachineName.ToUpperInvariant()}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(facts)));
    }

    private static string ReadMachineGuid()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                return key?.GetValue("MachineGuid") as string ?? string.Empty;
            }
            foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                if (File.Exists(path))
                    return File.ReadAllText(path).Trim();
            }
        }
        catch (Exception)
        {
            // No readable machine id: the machine name alone is hashed.
        }
        return string.Empty;
    }
}
