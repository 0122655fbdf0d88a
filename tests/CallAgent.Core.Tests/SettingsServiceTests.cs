/*
 * Settings are kept in settings.json under AppConstants.RoamingDataDirectory, and each new
 * SettingsService reads that file when it is built. The tests write the file, or let Save write
 * it, and then build a second instance, so values are shown to come back from disk rather than
 * from memory.
 */
using CallAgent.Core.Enums;

namespace CallAgent.Core.Tests;

public class SettingsServiceTests
{
    private static string SettingsPath => Path.Combine(AppConstants.RoamingDataDirectory, "settings.json");

    [Fact]
    public void EverySetting_SavesAndLoadsBack()
    {
        TestHome.New();
        var settings = new SettingsService(NullLogger<SettingsService>.Instance)
        {
            AutoConnect = false,
            EnableNotifications = false,
            IncomingCallMode = IncomingCallMode.AutoAnswerWithBulkAudio,
            RunInBackground = true,
            LastPort = "/dev/ttyUSB0",
            LastBaudRate = 115200,
            SendSmsAfterCall = true,
            SmsAfterCallMessage = "ممنون از تماس شما",
        };
        settings.Save();

        // A new instance reads only what Save wrote to disk.
        var loaded = new SettingsService(NullLogger<SettingsService>.Instance);
        Assert.False(loaded.AutoConnect);
        Assert.False(loaded.EnableNotifications);
        Assert.Equal(IncomingCallMode.AutoAnswerWithBulkAudio, loaded.IncomingCallMode);
        Assert.True(loaded.RunInBackground);
        Assert.Equal("/dev/ttyUSB0", loaded.LastPort);
        Assert.Equal(115200, loaded.LastBaudRate);
        Assert.True(loaded.SendSmsAfterCall);
        Assert.Equal("ممنون از تماس شما", loaded.SmsAfterCallMessage);
    }

    [Fact]
    public void OldFileWithAutoRejectCalls_LoadsAsAutoReject()
    {
        TestHome.New();
        // The older file has AutoRejectCalls and no IncomingCallMode, and it must load as
        // AutoReject while keeping LastPort.
        File.WriteAllText(SettingsPath, """{ "AutoRejectCalls": true, "LastPort": "COM3" }""");

        var settings = new SettingsService(NullLogger<SettingsService>.Instance);

        Assert.Equal(IncomingCallMode.AutoReject, settings.IncomingCallMode);
        Assert.Equal("COM3", settings.LastPort);
        settings.Save();
        // After Save, the old key is no longer written as true.
        Assert.DoesNotContain("AutoRejectCalls\": true", File.ReadAllText(SettingsPath));
    }

    [Fact]
    public void MalformedJson_LoadsDefaults()
    {
        TestHome.New();
        // Unparseable JSON does not throw; the defaults are Manual mode, an empty port and
        // notifications on.
        File.WriteAllText(SettingsPath, "{ not json");

        var settings = new SettingsService(NullLogger<SettingsService>.Instance);

        Assert.Equal(IncomingCallMode.Manual, settings.IncomingCallMode);
        Assert.Equal(string.Empty, settings.LastPort);
        Assert.True(settings.EnableNotifications);
    }
}
