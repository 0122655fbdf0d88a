/*
 * Each test runs on a fresh DatabaseService opened right after TestHome.New(), and xUnit builds a
 * new instance of this class for every test, so no rows carry over between tests. The tests cover
 * listing order, delete rules that differ between contacts and SMS, filters on outbound SMS jobs,
 * the choice of the latest incomplete campaign, the clamping of a list limit, upsert of settings
 * by key, and the rebuild of an older CallLog table with a backup taken first.
 */
using CallAgent.Core.Enums;
using CallAgent.Core.Models;
using SQLite;

namespace CallAgent.Core.Tests;

public class DatabaseServiceTests
{
    private readonly DatabaseService _db;

    public DatabaseServiceTests()
    {
        TestHome.New();
        _db = new DatabaseService(NullLogger<DatabaseService>.Instance);
    }

    [Fact]
    public async Task Contacts_AreAddedListedAndDeleted_AlsoByNumberWhenUnsaved()
    {
        await _db.AddContactAsync(new Contact { Name = "Ali", PhoneNumber = "09121111111" });
        await _db.AddContactAsync(new Contact { Name = "Sara", PhoneNumber = "09122222222" });

        var contacts = await _db.GetContactsAsync();
        // Sara was added second but is expected first, so this pins the order that
        // GetContactsAsync returns.
        Assert.Equal(new[] { "Sara", "Ali" }, contacts.Select(c => c.Name));

        // contacts[0] is Sara as read back, with her stored Id.
        await _db.DeleteContactAsync(contacts[0]);
        // This contact has Id 0 and only Ali's number, yet the list is empty afterwards, so an
        // unsaved contact is deleted by matching phone number.
        await _db.DeleteContactAsync(new Contact { Id = 0, PhoneNumber = "09121111111" });

        Assert.Empty(await _db.GetContactsAsync());
    }

    [Fact]
    public async Task CallLogs_AreNewestFirst_AndCleared()
    {
        var now = DateTime.Now;
        await _db.AddCallLogAsync(new CallLog { PhoneNumber = "+989121111111", Timestamp = now.AddMinutes(-5) });
        await _db.AddCallLogAsync(new CallLog
        {
            PhoneNumber = "+989122222222", Timestamp = now, Duration = TimeSpan.FromSeconds(42), CallType = CallType.Bulk
        });

        var logs = await _db.GetCallLogsAsync();
        Assert.Equal("+989122222222", logs[0].PhoneNumber);
        // Duration and CallType have to survive the round trip through storage, not only the
        // number.
        Assert.Equal(TimeSpan.FromSeconds(42), logs[0].Duration);
        Assert.Equal(CallType.Bulk, logs[0].CallType);

        await _db.ClearCallLogsAsync();
        Assert.Empty(await _db.GetCallLogsAsync());
    }

    [Fact]
    public async Task SmsWithoutSavedId_IsNotDeleted()
    {
        await _db.AddSmsMessageAsync(new SmsMessage { PhoneNumber = "+989121111111", Content = "salam", Timestamp = DateTime.Now });

        // Unlike contacts, an SMS with Id 0 is not deleted even when its number and content match
        // a stored row.
        await _db.DeleteSmsMessageAsync(new SmsMessage { Id = 0, PhoneNumber = "+989121111111", Content = "salam" });
        // Assert.Single also hands back the stored copy with its real Id, which the next delete
        // uses.
        var stored = Assert.Single(await _db.GetSmsMessagesAsync());

        await _db.DeleteSmsMessageAsync(stored);
        Assert.Empty(await _db.GetSmsMessagesAsync());
    }

    [Fact]
    public async Task OutboundJobs_BySourceAndRecoverable_LeaveCampaignJobsOut()
    {
        var t = DateTime.UtcNow;
        // Four jobs are added: a has succeeded, b is pending, c is pending but belongs to a
        // campaign, and d is running under another source.
        await _db.AddOutboundSmsJobAsync(Job("a", "api:1", t.AddMinutes(-2), OutboundSmsJobStatus.Succeeded));
        await _db.AddOutboundSmsJobAsync(Job("b", "api:1", t.AddMinutes(-1), OutboundSmsJobStatus.Pending));
        await _db.AddOutboundSmsJobAsync(Job("c", "api:1", t, OutboundSmsJobStatus.Pending, campaignId: "camp"));
        await _db.AddOutboundSmsJobAsync(Job("d", "api:2", t, OutboundSmsJobStatus.Running));

        // Of api:1's three jobs only b is returned, so neither the newer campaign job c nor the
        // older succeeded job a is chosen.
        Assert.Equal("b", (await _db.GetOutboundSmsJobBySourceAsync("api:1"))!.Id);
        // d is Running and c is in a campaign, so b is the only recoverable job.
        Assert.Equal(new[] { "b" }, (await _db.GetRecoverableOutboundSmsJobsAsync()).Select(j => j.Id));
        Assert.Equal(new[] { "d" }, (await _db.GetRunningOutboundSmsJobsAsync()).Select(j => j.Id));

        var job = (await _db.GetOutboundSmsJobAsync("b"))!;
        job.Status = OutboundSmsJobStatus.Failed;
        await _db.UpdateOutboundSmsJobAsync(job);
        // Once b is saved as Failed it drops out of the recoverable list, so no job is left there.
        Assert.Empty(await _db.GetRecoverableOutboundSmsJobsAsync());
    }

    [Fact]
    public async Task BulkCampaigns_LatestIncompleteIsRunningOrPaused_AndLimitIsClamped()
    {
        var t = DateTime.UtcNow;
        await _db.AddBulkSmsCampaignAsync(new BulkSmsCampaign { Id = "old", Status = BulkSmsCampaignStatus.Paused, CreatedAt = t.AddHours(-1) });
        await _db.AddBulkSmsCampaignAsync(new BulkSmsCampaign { Id = "new", Status = BulkSmsCampaignStatus.Completed, CreatedAt = t });
        await _db.AddBulkCallCampaignAsync(new BulkCallCampaign { Id = "call", Status = BulkCallCampaignStatus.Running, CreatedAt = t });

        // The newer campaign "new" is Completed, so "old", which is Paused, counts as the latest
        // incomplete one.
        Assert.Equal("old", (await _db.GetLatestIncompleteBulkSmsCampaignAsync())!.Id);
        // Call campaigns are looked up apart from SMS campaigns, so the Running "call" is found
        // although it was never added as an SMS campaign.
        Assert.Equal("call", (await _db.GetLatestIncompleteBulkCallCampaignAsync())!.Id);
        // A limit of 0 still gives one row rather than none, so the limit is raised to at least 1.
        Assert.Single(await _db.GetBulkSmsCampaignsAsync(0));
        // A limit of 500 returns both stored campaigns.
        Assert.Equal(2, (await _db.GetBulkSmsCampaignsAsync(500)).Count);

        await _db.AddBulkSmsRecipientsAsync(new[]
        {
            new BulkSmsRecipient { Id = "r1", CampaignId = "old", PhoneNumber = "09121111111", CreatedAt = t },
            new BulkSmsRecipient { Id = "r2", CampaignId = "old", PhoneNumber = "09122222222", CreatedAt = t.AddTicks(1) },
        });
        // r2 is one tick newer than r1, and the recipients are expected back in that order.
        Assert.Equal(new[] { "r1", "r2" }, (await _db.GetBulkSmsRecipientsAsync("old")).Select(r => r.Id));
    }

    [Fact]
    public async Task Settings_UpsertByKey()
    {
        // A key that was never saved gives null.
        Assert.Null(await _db.GetSettingAsync("BulkCall2_Audio"));
        await _db.SaveSettingAsync("BulkCall2_Audio", "a.amr");
        // Saving the same key again replaces the value rather than adding a second row.
        await _db.SaveSettingAsync("BulkCall2_Audio", "b.amr");
        Assert.Equal("b.amr", await _db.GetSettingAsync("BulkCall2_Audio"));
    }

    [Fact]
    public async Task OlderStore_CallLogWithoutKey_IsRebuiltKeepingRows_AfterABackup()
    {
        TestHome.New();
        var dbPath = Path.Combine(AppConstants.RoamingDataDirectory, "callagent.db3");
        var old = new SQLiteConnection(dbPath);
        // The older layout declares Id as a plain integer with no primary key, so both rows below
        // go in with Id 0.
        old.Execute("CREATE TABLE CallLog (Id integer, PhoneNumber varchar, CallerName varchar, Timestamp bigint, " +
                    "Duration bigint, IsIncoming integer, IsMissed integer, CallType integer)");
        // Duration is fixed at 0; the parameters fill PhoneNumber, CallerName, Timestamp as ticks,
        // IsIncoming, IsMissed and CallType in that order.
        const string insert = "INSERT INTO CallLog VALUES (0, ?, ?, ?, 0, ?, ?, ?)";
        old.Execute(insert, "+989121111111", "Ali", DateTime.Now.Ticks, 1, 1, 0);
        old.Execute(insert, "+989122222222", null, DateTime.Now.Ticks, 0, 0, 1);
        // The raw connection is closed before DatabaseService opens the same file and migrates it.
        old.Close();

        var db = new DatabaseService(NullLogger<DatabaseService>.Instance);
        var logs = await db.GetCallLogsAsync();

        Assert.Equal(2, logs.Count);
        // Both rows survive the rebuild, and each now has its own positive Id in place of the
        // shared 0.
        Assert.Equal(2, logs.Select(l => l.Id).Distinct().Count(l => l > 0));
        Assert.Single(Directory.GetFiles(Path.Combine(AppConstants.RoamingDataDirectory, "Backups"), "callagent-pre-migration-v0-*.db3"));
        var check = new SQLiteConnection(dbPath);
        // After migration the file reports schema version 5.
        Assert.Equal(5, check.ExecuteScalar<int>("PRAGMA user_version;"));
        check.Close();
    }

    /// <summary>
    /// Every job gets the same number and message, and campaignId stays null unless a test passes
    /// one, as job c does.
    /// </summary>
    private static OutboundSmsJob Job(string id, string source, DateTime createdAt, OutboundSmsJobStatus status, string? campaignId = null) =>
        new() { Id = id, Source = source, PhoneNumber = "+989121111111", Message = "m", CreatedAt = createdAt, Status = status, CampaignId = campaignId };
}
