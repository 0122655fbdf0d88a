using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using CallAgent.Core;
using CallAgent.Core.Sim800L;
using CallAgent.UI.Services;

namespace CallAgent.UI.Tests;

/// <summary>
/// The services joined as the program joins them, over a fresh home and the SIM800L stand-in.
/// Run under stubs/sim800l/with-modem.sh, which gives SIM800L_CONTROL_PORT, the stand-in's
/// control connection (it acts for the network).
/// </summary>
internal sealed class TestApp : IAsyncDisposable
{
    public readonly DatabaseService Database;
    public readonly Sim800LService Modem;
    public readonly ModemJobScheduler Scheduler = new(NullLogger<ModemJobScheduler>.Instance);
    public readonly OutboundSmsQueueService Queue;
    public readonly CallLogService CallLog;
    public readonly BulkCallAttemptService BulkCalls;
    public readonly LocalApiCredentialService Credentials = new();
    public readonly LocalApiService Api;

    public TestApp()
    {
        TestHome.New();
        Database = new DatabaseService(NullLogger<DatabaseService>.Instance);
        Modem = new Sim800LService(new SettingsService(NullLogger<SettingsService>.Instance), NullLogger<Sim800LService>.Instance);
        Queue = new OutboundSmsQueueService(Database, Modem, Scheduler, NullLogger<OutboundSmsQueueService>.Instance);
        CallLog = new CallLogService(Database, Modem, NullLogger<CallLogService>.Instance);
        BulkCalls = new BulkCallAttemptService(Modem, new AudioService(NullLogger<AudioService>.Instance), CallLog,
            Scheduler, Queue, NullLogger<BulkCallAttemptService>.Instance);
        Api = new LocalApiService(Queue, Database, Modem, Credentials, NullLogger<LocalApiService>.Instance);
    }

    /// <summary>What the program's start does: the modem connects, the queue resumes, the API listens.</summary>
    public async Task<TestApp> StartAsync(bool api = false)
    {
        Assert.True(await Modem.InitializeAsync(), "no modem found: run under stubs/sim800l/with-modem.sh");
        await Queue.ResumePendingJobsAsync();
        if (api)
        {
            await Api.StartAsync();
            Assert.True(Api.IsRunning, Api.LastError);
        }
        return this;
    }

    public async ValueTask DisposeAsync()
    {
        await Api.DisposeAsync();
        CallLog.Dispose();
        Modem.Dispose();
    }

    /// <summary>The texts the stand-in received as SMS to a number.</summary>
    public static async Task<List<string>> SentTo(string number) =>
        JsonDocument.Parse(await Control("sent")).RootElement.EnumerateArray()
            .Where(m => m.GetProperty("number").GetString() == PhoneHelper.NormalizePhoneNumber(number))
            .Select(m => m.GetProperty("text").GetString()!).ToList();

    public static async Task<JsonElement> State() => JsonDocument.Parse(await Control("state")).RootElement;

    /// <summary>Sends one line to the stand-in's control connection and returns what follows its "OK".</summary>
    public static async Task<string> Control(string command)
    {
        var port = Environment.GetEnvironmentVariable("SIM800L_CONTROL_PORT")
            ?? throw new InvalidOperationException("No SIM800L stand-in: run the tests under stubs/sim800l/with-modem.sh.");
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, int.Parse(port));
        var stream = client.GetStream();
        await stream.WriteAsync(Encoding.UTF8.GetBytes(command + "\n"));
        var reply = await new StreamReader(stream, Encoding.UTF8).ReadLineAsync() ?? string.Empty;
        Assert.StartsWith("OK", reply);
        return reply.Length > 3 ? reply[3..] : string.Empty;
    }

    public static async Task Until(Func<Task<bool>> condition, int timeoutMs = 10000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            await Task.Delay(50);
        }
    }
}
