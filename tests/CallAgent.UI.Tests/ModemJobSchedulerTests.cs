/*
 * Checks that ModemJobScheduler runs queued calls and SMS one at a time, with follow-up SMS ahead
 * of normal SMS and of calls queued earlier.
 */
using CallAgent.Core.Enums;
using CallAgent.UI.Services;

namespace CallAgent.UI.Tests;

public class ModemJobSchedulerTests
{
    [Fact]
    public async Task Runs_one_job_at_a_time_with_follow_up_sms_first()
    {
        var scheduler = new ModemJobScheduler(NullLogger<ModemJobScheduler>.Instance);
        var gate = new TaskCompletionSource();
        var order = new List<string>();
        int running = 0, most = 0;
        async Task Job(string name)
        {
            most = Math.Max(most, Interlocked.Increment(ref running));
            lock (order) order.Add(name);
            await Task.Delay(20);
            Interlocked.Decrement(ref running);
        }

        // The first call waits on the gate, so the other three jobs queue behind it while the
        // scheduler stays busy.
        var jobs = new List<Task>
        {
            scheduler.RunCallAsync(async () => { await gate.Task; await Job("call 1"); return 1; }),
            scheduler.RunSmsAsync(() => Job("sms"), OutboundSmsJobPriority.Normal),
            scheduler.RunCallAsync(async () => { await Job("call 2"); return 2; }),
            scheduler.RunSmsAsync(() => Job("follow-up"), OutboundSmsJobPriority.FollowUp),
        };
        Assert.True(scheduler.IsBusy);
        // The running call is not counted, leaving one call and two SMS pending.
        Assert.Equal((1, 2), (scheduler.PendingCallCount, scheduler.PendingSmsCount));

        gate.SetResult();
        await Task.WhenAll(jobs);
        // most stays 1 only if no two jobs overlapped. The order shows that both SMS ran before
        // call 2 even though it was queued before the follow-up.
        Assert.Equal(1, most);
        Assert.Equal(new[] { "call 1", "follow-up", "sms", "call 2" }, order);
        Assert.False(scheduler.IsBusy);
    }
}
