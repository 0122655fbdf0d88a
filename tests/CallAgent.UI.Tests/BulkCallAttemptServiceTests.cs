using CallAgent.Core.Enums;
using CallAgent.UI.Services;
using static CallAgent.UI.Tests.TestApp;

namespace CallAgent.UI.Tests;

public class BulkCallAttemptServiceTests
{
    /// <summary>
    /// Ring seconds, the follow-up text and its minimum talk time vary; every call uses hello.amr
    /// on the module with 1 second of playback, a follow-up SMS, and the ids "campaign" and
    /// "recipient".
    /// </summary>
    private static BulkCallAttemptOptions Options(int ringSeconds, string followUp, int minimumForSms) => new(
        ringSeconds, UseInternalModuleAudio: true, null, "hello.amr", InternalPlaybackSeconds: 1, "", 1f, false,
        SendFollowUpSms: true, followUp, minimumForSms, "campaign", "recipient");

    [Fact]
    public async Task Plays_module_audio_when_answered_then_sends_the_follow_up_and_reports_busy_and_no_answer()
    {
        await using var app = await new TestApp().StartAsync();
        var amr = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".amr");
        // The AMR file header followed by 64 zero bytes.
        File.WriteAllBytes(amr, "#!AMR\n"u8.ToArray().Concat(new byte[64]).ToArray());
        Assert.True(await app.Modem.UploadAmrFileAsync(amr, "hello.amr"));
        // A unique text lets SentTo find only this run's follow-ups.
        var followUp = "thanks " + Guid.NewGuid().ToString("N")[..8];

        async Task<BulkCallAttemptResult> Call(string number, int ringSeconds, string? network, int minimumForSms = 1)
        {
            var attempt = app.BulkCalls.ExecuteAsync(number, "Contact", Options(ringSeconds, followUp, minimumForSms), CancellationToken.None);
            await Until(async () => (await State()).GetProperty("call").GetString() == "dialing");
            if (network is not null) await Control(network);
            if (network == "answer")
                await Until(async () => (await State()).GetProperty("playing").GetString()?.EndsWith("hello.amr") == true);
            return await attempt;
        }

        var answered = await Call("09121110001", 30, "answer");
        Assert.Equal((BulkCallRecipientStatus.Connected, true, null), (answered.Status, answered.WasConnected, answered.Error));
        // With 1 second of playback the call lasts 1 to 3 seconds.
        Assert.InRange(answered.DurationSeconds, 1, 3);
        Assert.NotNull(answered.ConnectedAtUtc);
        Assert.Equal("idle", (await State()).GetProperty("call").GetString());
        Assert.Equal(new[] { followUp }, await SentTo("09121110001"));
        // The follow-up is queued as an outbound SMS job for the campaign with FollowUp priority.
        var job = Assert.Single(await app.Database.GetOutboundSmsJobsForCampaignAsync("campaign"));
        Assert.Equal(OutboundSmsJobPriority.FollowUp, job.Priority);
        await Until(async () => (await app.Database.GetCallLogsAsync()).Any(l => l.CallType == CallType.Bulk));

        Assert.Equal(BulkCallRecipientStatus.Busy, (await Call("09121110002", 30, "busy")).Status);
        // One second of ringing with no network event ends as NoAnswer without a connection.
        var unanswered = await Call("09121110003", 1, null);
        Assert.Equal((BulkCallRecipientStatus.NoAnswer, false), (unanswered.Status, unanswered.WasConnected));
        // Talk time under the campaign's minimum sends no follow-up.
        Assert.Equal(BulkCallRecipientStatus.Connected, (await Call("09121110004", 30, "answer", minimumForSms: 60)).Status);
        // Only 09121110001 receives the follow-up.
        Assert.Empty(await SentTo("09121110002"));
        Assert.Empty(await SentTo("09121110003"));
        Assert.Empty(await SentTo("09121110004"));
    }
}
