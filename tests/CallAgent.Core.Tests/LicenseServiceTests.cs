/*
 * LicenseService is tested with a real SecurityService and a hardware-id provider that counts its
 * calls, with no licence file in place and with a blank key.
 */
using CallAgent.Core.Interfaces;
using CallAgent.Core.Licensing;

namespace CallAgent.Core.Tests;

public class LicenseServiceTests
{
    /// <summary>
    /// Returns a fixed id and counts the calls, so a test can prove the hardware id was never read.
    /// </summary>
    private sealed class CountingHardwareId : IHardwareIdProvider
    {
        public int Calls;
        public string GetHardwareId() { Calls++; return "HWID-TEST"; }
    }

    private static LicenseService Create(CountingHardwareId hwid) =>
        new(NullLogger<LicenseService>.Instance, hwid, new SecurityService(NullLogger<SecurityService>.Instance));

    [Fact]
    public async Task NoLicenceFile_GivesNoLicense()
    {
        TestHome.New();
        using var service = Create(new CountingHardwareId());

        var (status, license) = await service.ValidateLicenseAsync();

        Assert.Equal(LicenseStatus.NoLicense, status);
        Assert.Null(license);
    }

    [Fact]
    public async Task EmptyKey_IsRefusedBeforeAnyRequest()
    {
        TestHome.New();
        var hwid = new CountingHardwareId();
        using var service = Create(hwid);

        var (ok, message) = await service.ActivateLicenseAsync("   ");

        Assert.False(ok);
        Assert.Equal("License key is required.", message);
        // Zero calls shows that a whitespace-only key is refused before the hardware id is read.
        Assert.Equal(0, hwid.Calls);
    }
}
