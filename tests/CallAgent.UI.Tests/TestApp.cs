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
}
