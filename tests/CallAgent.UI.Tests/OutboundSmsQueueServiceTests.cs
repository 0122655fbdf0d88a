/*
 * Tests OutboundSmsQueueService over a TestApp's database and modem. A send the modem rejects
 * throws to the caller, and its job is stored as Failed with that same error. At start,
 * ResumePendingJobsAsync marks a job found Running as DeliveryUncertain without resending it. A
 * Pending job is sent and also kept as an outgoing SMS message.
 */
using CallAgent.Core.Enums;
using CallAgent.Core.Models;
using static CallAgent.UI.Tests.TestApp;

namespace CallAgent.UI.Tests;

public class OutboundSmsQueueServiceTests
{
    [Fact]
    public async Task A_send_the_modem_rejects_ends_failed_with_its_error()
    {
        await using var app = await new TestApp().StartAsync();
        // Tells the modem side to reject SMS sends, so the queued send below fails.
        await Control("reject-sms");

        // QueueAndWaitAsync waits for the job's outcome, so the rejection reaches the caller as an
        // InvalidOperationException. "c1" and "r1" are the campaign and recipient ids stored on
        // the job.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => app.Queue.QueueAndWaitAsync(
            "09121234567", "rejected", "bulk-campaign", OutboundSmsJobPriority.Normal, CancellationToken.None, "c1", "r1"));

        var job = Assert.Single(await app.Database.GetOutboundSmsJobsForCampaignAsync("c1"));
        // A single attempt is recorded and the recipient id is kept on the failed job.
        Assert.Equal((OutboundSmsJobStatus.Failed, 1, "r1"), (job.Status, job.AttemptCount, job.CampaignRecipientId));
        Assert.Equal(error.Message, job.LastError);
        Assert.Contains("rejected", job.LastError);
        Assert.True(job.StartedAt <= job.CompletedAt);
    }

    [Fact]
    public async Task At_start_a_job_left_running_is_uncertain_and_a_pending_one_is_sent()
    {
        // The app is built but not started, so jobs can be written straight to the database before
        // the queue resumes.
        await using var app = new TestApp();
        var text = "resumed " + Guid.NewGuid().ToString("N")[..8];
        OutboundSmsJob Job(OutboundSmsJobStatus status) => new()
        {
            Id = Guid.NewGuid().ToString("N"), PhoneNumber = "+989121230000", Message = text, Source = "api",
            Status = status, CreatedAt = DateTime.UtcNow,
        };
        var running = Job(OutboundSmsJobStatus.Running);
        var pending = Job(OutboundSmsJobStatus.Pending);
        await app.Database.AddOutboundSmsJobAsync(running);
        await app.Database.AddOutboundSmsJobAsync(pending);

        await app.StartAsync();

        // This is checked as soon as StartAsync returns. The assertion on the next sent text
        // expects exactly one copy of the text, which shows the Running job was not sent again.
        Assert.Equal(OutboundSmsJobStatus.DeliveryUncertain, (await app.Database.GetOutboundSmsJobAsync(running.Id))!.Status);
        await Until(async () => (await app.Database.GetOutboundSmsJobAsync(pending.Id))!.Status == OutboundSmsJobStatus.Succeeded);
        Assert.Equal(new[] { text }, await SentTo("+989121230000"));
        // The sent message is stored for the SMS screen and report.
        await Until(async () => (await app.Database.GetSmsMessagesAsync()).Any(m => m.Content == text));
        var stored = Assert.Single(await app.Database.GetSmsMessagesAsync(), m => m.Content == text);
        Assert.Equal(("+989121230000", false), (stored.PhoneNumber, stored.IsIncoming));
    }
}
