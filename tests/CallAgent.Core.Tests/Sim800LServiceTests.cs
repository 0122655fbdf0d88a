using System.Text.Json;
using CallAgent.Core.Interfaces;
using CallAgent.Core.Sim800L;

namespace CallAgent.Core.Tests;

/// <summary>
/// The modem driver on the SIM800L stand-in, with the call log and SMS storage joined to it as the
/// program joins them. Run under stubs/sim800l/with-modem.sh, which provides the port and
/// SIM800L_CONTROL_PORT, the stand-in's control connection (it acts for the network).
/// </summary>
public sealed class Sim800LServiceTests : IDisposable
{
    /// <summary>
    /// Dialled and sent in local form; the call log stores it as +989121234567.
    /// </summary>
    private const string Number = "09121234567";
    private readonly DatabaseService _db;
    private readonly SettingsService _settings;
    private readonly Sim800LService _modem;
    private readonly CallLogService _callLog;
    private readonly SmsStorageService _smsStorage;
    private readonly List<CallState> _states = new();
    private readonly List<string> _lines = new();

    public Sim800LServiceTests()
    {
        TestHome.New();
        _db = new DatabaseService(NullLogger<DatabaseService>.Instance);
        _settings = new SettingsService(NullLogger<SettingsService>.Instance);
        _modem = new Sim800LService(_settings, NullLogger<Sim800LService>.Instance);
        _callLog = new CallLogService(_db, _modem, NullLogger<CallLogService>.Instance);
        _smsStorage = new SmsStorageService(_db, _modem, NullLogger<SmsStorageService>.Instance);
        // Each handler locks its list before adding to it.
        _modem.OnCallStateChanged += s => { lock (_states) _states.Add(s); };
        _modem.OnRawDataReceived += l => { lock (_lines) _lines.Add(l); };
    }

    public void Dispose()
    {
        _callLog.Dispose();
        _smsStorage.Dispose();
        _modem.Dispose();
    }

    [Fact]
    public async Task ConnectsByScanning_ReadsTheModuleState_AndRunsRawCommands()
    {
        await Control("signal 17");
        await Control("temp 36.25");
        var signals = new List<int>();
        var temperatures = new List<double>();
        var connection = new List<bool>();
        _modem.OnSignalStrengthChanged += signals.Add;
        _modem.OnTemperatureChanged += temperatures.Add;
        _modem.OnConnectionStatusChanged += connection.Add;

        // No port is given, so the driver has to find one; it must match SIM800L_PORT and be saved
        // as LastPort, which a fresh SettingsService reads back from disk.
        Assert.True(await _modem.InitializeAsync());

        // The connected event fires exactly once, and with true.
        Assert.Equal(new[] { true }, connection);
        Assert.Equal(Environment.GetEnvironmentVariable("SIM800L_PORT"), _modem.ConnectedPort);
        Assert.Equal(_modem.ConnectedPort, new SettingsService(NullLogger<SettingsService>.Instance).LastPort);
        Assert.Contains("SIM800", _modem.ModelName);
        Assert.DoesNotContain("SIM800L", _modem.ModelName);
        Assert.Equal(17, await _modem.GetSignalStrengthAsync());
        Assert.Equal("Registered (Home) | Operator: IR-MCI", await _modem.GetNetworkStatusAsync());
        Assert.True(await _modem.CheckSimCardStatusAsync());
        Assert.Equal(36.25, await _modem.GetTemperatureAsync());
        // The signal and temperature events arrive separately from the Get calls above, so the
        // test waits for them.
        await Until(() => signals.Contains(17) && temperatures.Contains(36.25));
        // The reply includes the final OK, and the same line also comes through OnRawDataReceived.
        Assert.Equal(new[] { "+CMGF: 1", "OK" }, await _modem.ExecuteRawCommandAsync("AT+CMGF?"));
        Assert.Contains("+CMGF: 1", _lines);
        await Control("signal 20");
    }

    [Fact]
    public async Task DialledCall_AnsweredAndHungUp_LogsOneOutgoingCallWithTalkTime()
    {
        await Connect();
        _callLog.SetOutgoingNumber(Number);
        await _modem.DialAsync(Number);
        Assert.True(_modem.IsCallActive);
        Assert.Equal(Number, (await State()).GetProperty("number").GetString());

        await Control("answer");
        await Until(() => _states.Contains(CallState.Connected));
        // Holding the call for 1.1 s gives the talk time the lower bound of one second checked
        // below.
        await Task.Delay(1100);
        await _modem.HangupAsync();

        // The states must be exactly these three, in this order.
        Assert.Equal(new[] { CallState.Dialing, CallState.Connected, CallState.Disconnected }, _states);
        Assert.Equal("idle", (await State()).GetProperty("call").GetString());
        // The log row is written after the hang-up, so the test polls until one appears.
        var log = Assert.Single(await UntilAny(_db.GetCallLogsAsync));
        Assert.Equal("+989121234567", log.PhoneNumber);
        Assert.False(log.IsIncoming || log.IsMissed);
        Assert.InRange(log.Duration, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task DialledCall_EndsBusy_OrNoAnswerAfterTheTimeout()
    {
        await Connect();
        await _modem.DialAsync(Number);
        await Control("busy");
        await Until(() => _states.Contains(CallState.Busy));

        // The second call gets a 1000 ms timeout and no network event, so it ends as NoAnswer.
        await _modem.DialAsync(Number, 1000);
        await Until(() => _states.Contains(CallState.NoAnswer));

        Assert.Equal(new[] { CallState.Dialing, CallState.Busy, CallState.Dialing, CallState.NoAnswer }, _states);
        Assert.Equal("idle", (await State()).GetProperty("call").GetString());
        Assert.False(_modem.IsCallActive);
    }

    [Fact]
    public async Task IncomingCall_IsAnnouncedOnce_AndUnansweredIsLoggedAsMissed()
    {
        var callers = new List<string>();
        _modem.OnIncomingCall += callers.Add;
        await Connect();

        await Control("ring +989351112233");
        await Until(() => _lines.Count(l => l == "RING") >= 2, 10000);
        await Control("hangup");
        await Until(() => _states.Contains(CallState.Disconnected));

        Assert.Equal(new[] { "+989351112233" }, callers);
        Assert.Equal(new[] { CallState.Ringing, CallState.Disconnected }, _states);
        var log = Assert.Single(await UntilAny(_db.GetCallLogsAsync));
        Assert.True(log.IsIncoming && log.IsMissed);
        // A missed call is logged with zero duration.
        Assert.Equal(TimeSpan.Zero, log.Duration);
    }

    [Fact]
    public async Task LongSms_PersianOrWithGsmExtensionCharacters_ReachesTheModemWhole()
    {
        // Each repeat is 31 characters, 124 in all, which is more than the 70 of one UCS-2
        // segment, hence two segments.
        var persian = string.Concat(Enumerable.Repeat("سلام، این یک پیام آزمایشی است. ", 4));
        // Each repeat has 20 characters, of which €, [, ], { and } take two septets each, so 25
        // septets make 225 in all and need two segments.
        var latin = string.Concat(Enumerable.Repeat("Price: 10€ [ok] {x} ", 9));
        Assert.Equal(2, PduHelper.GetSegmentCount(persian));
        Assert.Equal(2, PduHelper.GetSegmentCount(latin));
        await Connect();

        await _modem.SendSmsAsync("+989121234567", persian);
        await _modem.SendSmsAsync(Number, latin);

        var sent = JsonDocument.Parse(await Control("sent")).RootElement.EnumerateArray().TakeLast(2).ToList();
        Assert.Equal(("+989121234567", persian, 2), Sent(sent[0]));
        Assert.Equal((Number, latin, 2), Sent(sent[1]));
        static (string?, string?, int) Sent(JsonElement e) =>
            (e.GetProperty("number").GetString(), e.GetProperty("text").GetString(), e.GetProperty("parts").GetInt32());
    }

    [Fact]
    public async Task SmsTheModemRejects_Throws()
    {
        await Connect();
        await Control("reject-sms");
        await Assert.ThrowsAsync<InvalidOperationException>(() => _modem.SendSmsAsync(Number, "Hello"));
    }

    [Fact]
    public async Task ReceivedSms_IsStoredOnceUnderTheNormalisedNumber_AndDeletedFromTheSim()
    {
        await Connect();
        // Without new-message indications the message waits on the SIM for a sync.
        await _modem.ExecuteRawCommandAsync("AT+CNMI=2,0,0,0,0");
        await Control("sms 09121234567 پیام اول");
        // The sync reads the waiting message from the SIM and reports one stored.
        Assert.Equal(1, await _smsStorage.ReceiveMessagesFromModuleAsync());

        // With indications turned back on, the second message is stored without a sync and removed
        // from the SIM, whose list must become empty.
        await _modem.ExecuteRawCommandAsync("AT+CNMI=2,1,0,0,0");
        await Control("sms +989351112233 Second message");
        await Until(async () => (await _db.GetSmsMessagesAsync()).Count == 2 && (await State()).GetProperty("sim").GetArrayLength() == 0);
        // The extra half second lets any duplicate store land before the count is checked.
        await Task.Delay(500);

        // Ordering by Id gives arrival order; the first sender, given in local form, is stored as
        // +98.
        var messages = (await _db.GetSmsMessagesAsync()).OrderBy(m => m.Id).Select(m => (m.PhoneNumber, m.Content, m.IsIncoming));
        Assert.Equal(new[] { ("+989121234567", "پیام اول", true), ("+989351112233", "Second message", true) }, messages);
    }

    [Fact]
    public async Task ModuleFile_IsUploadedListedPlayed_AndErasedByFormat()
    {
        var local = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".amr");
        var data = new byte[15000];
        new Random(1).NextBytes(data);
        await File.WriteAllBytesAsync(local, data);
        await Connect();

        Assert.True(await _modem.UploadAmrFileAsync(local, "greeting.amr"));
        Assert.Equal(new[] { "greeting.amr" }, await _modem.GetModuleFilesAsync());
        // The module keeps the file under C:\User\ at its full 15000 bytes.
        Assert.Equal(15000, (await State()).GetProperty("files").GetProperty(@"C:\User\greeting.amr").GetInt32());
        Assert.True(await _modem.PlayInternalAmrAsync("greeting.amr"));
        Assert.Equal(@"C:\User\greeting.amr", (await State()).GetProperty("playing").GetString());
        Assert.True(await _modem.StopInternalAmrAsync());
        Assert.True(await _modem.FormatModuleMemoryAsync());

        Assert.Empty(await _modem.GetModuleFilesAsync());
        // After the format the file is gone, so playing it fails.
        Assert.False(await _modem.PlayInternalAmrAsync("greeting.amr"));
    }

    [Fact]
    public async Task PortGoingAway_ReportsDisconnected()
    {
        var connection = new List<bool>();
        _modem.OnConnectionStatusChanged += connection.Add;
        await Connect();
        try
        {
            await Control("unplug");
            // The driver has to notice the missing port by itself, then report false and clear
            // ConnectedPort.
            await Until(() => connection.Contains(false), 15000);
            Assert.False(_modem.IsConnected);
            Assert.Null(_modem.ConnectedPort);
        }
        finally
        {
            // The port is plugged back and awaited in finally, so the modem is there for later
            // tests even when an assertion above fails.
            await Control("plug");
            await Until(() => File.Exists(Environment.GetEnvironmentVariable("SIM800L_PORT")));
        }
    }

    private async Task Connect()
    {
        await Control("state");
        // A false result fails the test with the message "no modem found".
        Assert.True(await _modem.InitializeAsync(), "no modem found");
    }

    /// <summary>
    /// Polls read until it returns a non-empty list and returns that last result, which the lambda
    /// stores in items.
    /// </summary>
    private static async Task<List<T>> UntilAny<T>(Func<Task<List<T>>> read)
    {
        List<T> items = new();
        await Until(async () => (items = await read()).Count > 0);
        return items;
    }
}
