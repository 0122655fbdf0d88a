using CallAgent.Core.Enums;
using CallAgent.Core.Interfaces;
using CallAgent.Core.Models;
using Microsoft.Extensions.Logging;
using SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace CallAgent.Core;

/// <summary>
/// سرویس دیتابیس SQLite
/// </summary>
public class DatabaseService : IDatabaseService
{
    private const int CurrentSchemaVersion = 5;

    private readonly SQLiteAsyncConnection _database;
    private readonly string _dbPath;
    private readonly ILogger<DatabaseService> _logger;
    /// <summary>
    /// Started once in the constructor and never restarted. If it faults, each await of it
    /// rethrows, so the service stays unusable for the rest of its lifetime.
    /// </summary>
    private readonly Task _initializationTask;

    /// <summary>
    /// سازنده با تزریق وابستگی
    /// </summary>
    public DatabaseService(ILogger<DatabaseService> logger)
    {
        _logger = logger;
        _dbPath = Path.Combine(AppConstants.RoamingDataDirectory, "callagent.db3");
        _logger.LogInformation("Database service initialized");

        // DateTime columns are stored as tick integers, so OrderBy on Timestamp or CreatedAt
        // compares plain numbers. Rows written under this setting must be read back with the same
        // setting.
        _database = new SQLiteAsyncConnection(_dbPath, storeDateTimeAsTicks: true);
        // Not awaited here, so construction never blocks. The first public call waits for it
        // through EnsureInitializedAsync.
        _initializationTask = InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        try
        {
            // When another connection holds a lock, statements wait up to 5 seconds before failing
            // instead of failing at once.
            await _database.SetBusyTimeoutAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);

            // A brand-new or never-stamped file reports 0, so it enters every version-gated branch
            // below. Each branch checks the actual table layout first, so it does nothing on a
            // freshly created schema.
            var schemaVersion = await _database.ExecuteScalarAsync<int>("PRAGMA user_version;").ConfigureAwait(false);
            // The length check skips backing up an empty file just created by opening the
            // connection. Example: stored version 3 with data present gives a backup tagged v3,
            // while stored version 5 gives no backup.
            if (schemaVersion < CurrentSchemaVersion && File.Exists(_dbPath) && new FileInfo(_dbPath).Length > 0)
            {
                // Runs before WAL is enabled and before any table is created or altered, so the
                // copy holds the old layout. If it throws, initialization stops and nothing is
                // migrated.
                await BackupDatabaseAsync(schemaVersion).ConfigureAwait(false);
            }

            await _database.EnableWriteAheadLoggingAsync().ConfigureAwait(false);

            // Tables missing from the file are created with the current model layout. On a new
            // file this means CallLog already has its key and OutboundSmsJob already has the
            // campaign columns, so the later checks return early.
            await _database.CreateTableAsync<Contact>().ConfigureAwait(false);
            await _database.CreateTableAsync<CallLog>().ConfigureAwait(false);
            await _database.CreateTableAsync<SmsMessage>().ConfigureAwait(false);
            await _database.CreateTableAsync<OutboundSmsJob>().ConfigureAwait(false);
            await _database.CreateTableAsync<BulkSmsCampaign>().ConfigureAwait(false);
            await _database.CreateTableAsync<BulkSmsRecipient>().ConfigureAwait(false);
            await _database.CreateTableAsync<BulkCallCampaign>().ConfigureAwait(false);
            await _database.CreateTableAsync<BulkCallRecipient>().ConfigureAwait(false);
            await _database.CreateTableAsync<AppSetting>().ConfigureAwait(false);

            // Reached for both new and old files. The method itself checks whether Id is already a
            // key column, so repeating it does no harm.
            if (schemaVersion < 2)
            {
                await MigrateCallLogPrimaryKeyAsync().ConfigureAwait(false);
            }

            // CreateTableAsync does not add columns to tables that already exist after an application update.
            // These additions are required for bulk SMS operation history across application restarts.
            if (schemaVersion < 4)
            {
                // Each call adds the column only if it is absent, so a restart after a partial
                // upgrade repeats nothing.
                await EnsureColumnAsync("OutboundSmsJob", "CampaignId", "TEXT NULL").ConfigureAwait(false);
                await EnsureColumnAsync("OutboundSmsJob", "CampaignRecipientId", "TEXT NULL").ConfigureAwait(false);
            }

            // Stamped only after every step above has succeeded. If any step throws, the old
            // version remains, and the next start retries the migration and takes another backup.
            if (schemaVersion < CurrentSchemaVersion)
            {
                await _database.ExecuteAsync($"PRAGMA user_version = {CurrentSchemaVersion};").ConfigureAwait(false);
            }

            _logger.LogInformation("Database initialized. Schema version: {SchemaVersion}", CurrentSchemaVersion);
        }
        catch (Exception ex)
        {
            _logger.LogCritical(ex, "Database initialization failed. Existing database was preserved");
            // The original failure stays available as InnerException. Callers of any public method
            // receive this exception through the awaited initialization task.
            throw new InvalidOperationException("Database initialization failed. Existing user data was preserved.", ex);
        }
    }

    private async Task BackupDatabaseAsync(int sourceSchemaVersion)
    {
        try
        {
            // Directory.CreateDirectory does nothing if the folder already exists.
            var backupDirectory = Path.Combine(AppConstants.RoamingDataDirectory, "Backups");
            Directory.CreateDirectory(backupDirectory);

            // The name records the source version and the UTC time to the second, for example
            // callagent-pre-migration-v3-<date>-<time>.db3.
            var backupPath = Path.Combine(
                backupDirectory,
                $"callagent-pre-migration-v{sourceSchemaVersion}-{DateTime.UtcNow:yyyyMMdd-HHmmss}.db3");

            // A failing checkpoint is only logged at debug level, and the file copy still
            // proceeds.
            try
            {
                // If WAL mode is active, checkpoint first so the main file contains the latest committed rows.
                await _database.ExecuteAsync("PRAGMA wal_checkpoint(FULL);").ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Database is not using WAL mode or WAL checkpoint was not required");
            }

            // With overwrite disabled, a second backup with the same version in the same second
            // throws, and that aborts initialization.
            File.Copy(_dbPath, backupPath, overwrite: false);
            _logger.LogInformation("Database backup created before migration: {BackupFile}", Path.GetFileName(backupPath));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not create a pre-migration database backup. Migration aborted to protect user data.");
            // Rethrown so the catch in InitializeAsync wraps it and stops the migration.
            throw;
        }
    }

    private async Task MigrateCallLogPrimaryKeyAsync()
    {
        var columns = await _database.QueryAsync<TableInfoRow>("PRAGMA table_info('CallLog');").ConfigureAwait(false);
        var idColumn = columns.Find(c => string.Equals(c.Name, nameof(CallLog.Id), StringComparison.OrdinalIgnoreCase));
        if (idColumn?.PrimaryKeyOrder > 0)
        {
            return;
        }

        _logger.LogInformation("Migrating CallLog table to add an auto-increment primary key");

        // The whole rebuild runs in one transaction. If any statement fails, the rename is rolled
        // back and the original CallLog table remains.
        await _database.RunInTransactionAsync(connection =>
        {
            connection.Execute("ALTER TABLE CallLog RENAME TO CallLog_Legacy;");
            connection.CreateTable<CallLog>();
            // Id is left out of both column lists, so every copied row gets a fresh auto-increment
            // Id from the new table. Columns not listed here are not carried over.
            connection.Execute("""
                INSERT INTO CallLog (PhoneNumber, CallerName, Timestamp, Duration, IsIncoming, IsMissed, CallType)
                SELECT PhoneNumber, CallerName, Timestamp, Duration, IsIncoming, IsMissed, CallType
                FROM CallLog_Legacy;
                """);
            connection.Execute("DROP TABLE CallLog_Legacy;");
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// The table name, column name and type are spliced into SQL text unquoted, so they must be
    /// fixed identifiers, like the constants passed from InitializeAsync.
    /// </summary>
    private async Task EnsureColumnAsync(string tableName, string columnName, string sqlType)
    {
        var columns = await _database.QueryAsync<TableInfoRow>($"PRAGMA table_info('{tableName}');").ConfigureAwait(false);
        // Case-insensitive to match how SQLite treats column names.
        if (columns.Exists(c => string.Equals(c.Name, columnName, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        await _database.ExecuteAsync($"ALTER TABLE {tableName} ADD COLUMN {columnName} {sqlType};").ConfigureAwait(false);
        _logger.LogInformation("Added database column {Table}.{Column}", tableName, columnName);
    }

    /// <summary>
    /// Shared gate for every public method. Awaiting the same completed task again returns at once.
    /// </summary>
    private async Task EnsureInitializedAsync() => await _initializationTask.ConfigureAwait(false);

    /// <summary>
    /// Newest contacts first, by descending Id.
    /// </summary>
    public async Task<List<Contact>> GetContactsAsync()
    {
        await EnsureInitializedAsync();
        return await _database
            .Table<Contact>()
            .OrderByDescending(c => c.Id)
            .ToListAsync()
            .ConfigureAwait(false);
    }

    public async Task AddContactAsync(Contact contact)
    {
        await EnsureInitializedAsync();
        await _database.InsertAsync(contact).ConfigureAwait(false);
    }

    public async Task DeleteContactAsync(Contact contact)
    {
        await EnsureInitializedAsync();

        // A persisted contact is deleted by its primary key.
        if (contact.Id > 0)
        {
            await _database.DeleteAsync(contact).ConfigureAwait(false);
            return;
        }

        // The current UI can create an in-memory contact with Id = 0. In that case,
        // look up the persisted contact by PhoneNumber before deleting.
        var persistedContact = await _database
            .Table<Contact>()
            .Where(c => c.PhoneNumber == contact.PhoneNumber)
            .FirstOrDefaultAsync()
            .ConfigureAwait(false);

        // The phone number is matched as an exact string, not normalized. Only the first match is
        // deleted even if several rows share the number, and no match deletes nothing.
        if (persistedContact is not null)
        {
            await _database.DeleteAsync(persistedContact).ConfigureAwait(false);
        }
    }

    public async Task<List<CallLog>> GetCallLogsAsync()
    {
        await EnsureInitializedAsync();
        return await _database
            .Table<CallLog>()
            .OrderByDescending(x => x.Timestamp)
            .ToListAsync()
            .ConfigureAwait(false);
    }

    public async Task AddCallLogAsync(CallLog log)
    {
        await EnsureInitializedAsync();
        await _database.InsertAsync(log).ConfigureAwait(false);
    }

    public async Task ClearCallLogsAsync()
    {
        await EnsureInitializedAsync();
        // Removes every call log row with no filter.
        await _database.DeleteAllAsync<CallLog>().ConfigureAwait(false);
    }

    public async Task<List<SmsMessage>> GetSmsMessagesAsync()
    {
        await EnsureInitializedAsync();
        return await _database.Table<SmsMessage>().OrderByDescending(x => x.Timestamp).ToListAsync()
            .ConfigureAwait(false);
    }

    public async Task AddSmsMessageAsync(SmsMessage message)
    {
        await EnsureInitializedAsync();
        await _database.InsertAsync(message).ConfigureAwait(false);
    }

    public async Task DeleteSmsMessageAsync(SmsMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        await EnsureInitializedAsync();

        // Unlike contacts, there is no lookup by other fields here. A message with no positive Id
        // is logged and left alone.
        if (message.Id <= 0)
        {
            _logger.LogWarning("Refusing to delete an SMS record without a persisted database ID");
            return;
        }

        await _database.DeleteAsync(message).ConfigureAwait(false);
    }

    public async Task ClearSmsMessagesAsync()
    {
        await EnsureInitializedAsync();
        await _database.DeleteAllAsync<SmsMessage>().ConfigureAwait(false);
    }


    public async Task AddOutboundSmsJobAsync(OutboundSmsJob job)
    {
        ArgumentNullException.ThrowIfNull(job);
        await EnsureInitializedAsync();
        await _database.InsertAsync(job).ConfigureAwait(false);
    }

    public async Task UpdateOutboundSmsJobAsync(OutboundSmsJob job)
    {
        ArgumentNullException.ThrowIfNull(job);
        await EnsureInitializedAsync();
        // UpdateAsync matches the row by primary key, so the job must come from an earlier insert
        // or read.
        await _database.UpdateAsync(job).ConfigureAwait(false);
    }

    /// <summary>
    /// Only Pending jobs that belong to no campaign, oldest first. Campaign jobs are read through
    /// GetOutboundSmsJobsForCampaignAsync instead.
    /// </summary>
    public async Task<List<OutboundSmsJob>> GetRecoverableOutboundSmsJobsAsync()
    {
        await EnsureInitializedAsync();
        return await _database
            .Table<OutboundSmsJob>()
            .Where(job => job.Status == OutboundSmsJobStatus.Pending && job.CampaignId == null)
            .OrderBy(job => job.CreatedAt)
            .ToListAsync()
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Includes campaign jobs, since CampaignId is not filtered here.
    /// </summary>
    public async Task<List<OutboundSmsJob>> GetRunningOutboundSmsJobsAsync()
    {
        await EnsureInitializedAsync();
        return await _database
            .Table<OutboundSmsJob>()
            .Where(job => job.Status == OutboundSmsJobStatus.Running)
            .OrderBy(job => job.CreatedAt)
            .ToListAsync()
            .ConfigureAwait(false);
    }

    public async Task<OutboundSmsJob?> GetOutboundSmsJobAsync(string jobId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(jobId);
        await EnsureInitializedAsync();
        return await _database
            .Table<OutboundSmsJob>()
            .Where(job => job.Id == jobId)
            .FirstOrDefaultAsync()
            .ConfigureAwait(false);
    }

    public async Task<OutboundSmsJob?> GetOutboundSmsJobBySourceAsync(string source)
    {
        // Returns null when no job without a campaign matches the source.
        ArgumentException.ThrowIfNullOrWhiteSpace(source);
        await EnsureInitializedAsync();

        // Prefer the newest job for this source that does not belong to a campaign.
        return await _database
            .Table<OutboundSmsJob>()
            .Where(job => job.Source == source && job.CampaignId == null)
            .OrderByDescending(job => job.CreatedAt)
            .FirstOrDefaultAsync()
            .ConfigureAwait(false);
    }

    public async Task<List<OutboundSmsJob>> GetOutboundSmsJobsForCampaignAsync(string campaignId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(campaignId);
        await EnsureInitializedAsync();
        return await _database
            .Table<OutboundSmsJob>()
            .Where(job => job.CampaignId == campaignId)
            .OrderBy(job => job.CreatedAt)
            .ToListAsync()
            .ConfigureAwait(false);
    }

    public async Task AddBulkSmsCampaignAsync(BulkSmsCampaign campaign)
    {
        ArgumentNullException.ThrowIfNull(campaign);
        await EnsureInitializedAsync();
        await _database.InsertAsync(campaign).ConfigureAwait(false);
    }

    public async Task UpdateBulkSmsCampaignAsync(BulkSmsCampaign campaign)
    {
        ArgumentNullException.ThrowIfNull(campaign);
        await EnsureInitializedAsync();
        await _database.UpdateAsync(campaign).ConfigureAwait(false);
    }

    public async Task<List<BulkSmsCampaign>> GetBulkSmsCampaignsAsync(int limit = 20)
    {
        await EnsureInitializedAsync();
        // Bounds the row count to 1..100. For example, 0 becomes 1, 500 becomes 100, and the
        // default of 20 is unchanged.
        var take = Math.Clamp(limit, 1, 100);
        return await _database
            .Table<BulkSmsCampaign>()
            .OrderByDescending(c => c.CreatedAt)
            .Take(take)
            .ToListAsync()
            .ConfigureAwait(false);
    }

    public async Task<BulkSmsCampaign?> GetBulkSmsCampaignAsync(string campaignId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(campaignId);
        await EnsureInitializedAsync();
        return await _database
            .Table<BulkSmsCampaign>()
            .Where(c => c.Id == campaignId)
            .FirstOrDefaultAsync()
            .ConfigureAwait(false);
    }

    public async Task AddBulkSmsRecipientsAsync(IEnumerable<BulkSmsRecipient> recipients)
    {
        ArgumentNullException.ThrowIfNull(recipients);
        await EnsureInitializedAsync();

        // The sequence is enumerated exactly once. An empty input returns without opening a
        // transaction.
        var items = new List<BulkSmsRecipient>(recipients);
        if (items.Count == 0)
        {
            return;
        }

        // All rows go in one transaction, so a failure partway inserts none of them.
        await _database.InsertAllAsync(items, runInTransaction: true)
            .ConfigureAwait(false);
    }

    public async Task UpdateBulkSmsRecipientAsync(BulkSmsRecipient recipient)
    {
        ArgumentNullException.ThrowIfNull(recipient);
        await EnsureInitializedAsync();
        await _database.UpdateAsync(recipient).ConfigureAwait(false);
    }

    public async Task<List<BulkSmsRecipient>> GetBulkSmsRecipientsAsync(string campaignId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(campaignId);
        await EnsureInitializedAsync();
        return await _database
            .Table<BulkSmsRecipient>()
            .Where(r => r.CampaignId == campaignId)
            .OrderBy(r => r.CreatedAt)
            .ToListAsync()
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Paused counts as incomplete along with Running. When several qualify, the most recently
    /// created one wins.
    /// </summary>
    public async Task<BulkSmsCampaign?> GetLatestIncompleteBulkSmsCampaignAsync()
    {
        await EnsureInitializedAsync();
        return await _database
            .Table<BulkSmsCampaign>()
            .Where(c => c.Status == BulkSmsCampaignStatus.Running || c.Status == BulkSmsCampaignStatus.Paused)
            .OrderByDescending(c => c.CreatedAt)
            .FirstOrDefaultAsync()
            .ConfigureAwait(false);
    }

    public async Task AddBulkCallCampaignAsync(BulkCallCampaign campaign)
    {
        ArgumentNullException.ThrowIfNull(campaign);
        await EnsureInitializedAsync();
        await _database.InsertAsync(campaign).ConfigureAwait(false);
    }

    public async Task UpdateBulkCallCampaignAsync(BulkCallCampaign campaign)
    {
        ArgumentNullException.ThrowIfNull(campaign);
        await EnsureInitializedAsync();
        await _database.UpdateAsync(campaign).ConfigureAwait(false);
    }

    public async Task<List<BulkCallCampaign>> GetBulkCallCampaignsAsync(int limit = 20)
    {
        await EnsureInitializedAsync();
        // Same 1..100 bounds as GetBulkSmsCampaignsAsync.
        var take = Math.Clamp(limit, 1, 100);
        return await _database
            .Table<BulkCallCampaign>()
            .OrderByDescending(c => c.CreatedAt)
            .Take(take)
            .ToListAsync()
            .ConfigureAwait(false);
    }

    public async Task<BulkCallCampaign?> GetBulkCallCampaignAsync(string campaignId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(campaignId);
        await EnsureInitializedAsync();
        return await _database
            .Table<BulkCallCampaign>()
            .Where(c => c.Id == campaignId)
            .FirstOrDefaultAsync()
            .ConfigureAwait(false);
    }

    public async Task AddBulkCallRecipientsAsync(IEnumerable<BulkCallRecipient> recipients)
    {
        ArgumentNullException.ThrowIfNull(recipients);
        await EnsureInitializedAsync();

        var items = new List<BulkCallRecipient>(recipients);
        if (items.Count == 0)
        {
            return;
        }

        // One transaction for the whole batch, as with bulk SMS recipients.
        await _database.InsertAllAsync(items, runInTransaction: true)
            .ConfigureAwait(false);
    }

    public async Task UpdateBulkCallRecipientAsync(BulkCallRecipient recipient)
    {
        ArgumentNullException.ThrowIfNull(recipient);
        await EnsureInitializedAsync();
        await _database.UpdateAsync(recipient).ConfigureAwait(false);
    }

    public async Task<List<BulkCallRecipient>> GetBulkCallRecipientsAsync(string campaignId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(campaignId);
        await EnsureInitializedAsync();
        return await _database
            .Table<BulkCallRecipient>()
            .Where(r => r.CampaignId == campaignId)
            .OrderBy(r => r.CreatedAt)
            .ToListAsync()
            .ConfigureAwait(false);
    }

    public async Task<BulkCallCampaign?> GetLatestIncompleteBulkCallCampaignAsync()
    {
        await EnsureInitializedAsync();
        // Running or Paused, newest by CreatedAt, or null when none exist.
        return await _database
            .Table<BulkCallCampaign>()
            .Where(c => c.Status == BulkCallCampaignStatus.Running || c.Status == BulkCallCampaignStatus.Paused)
            .OrderByDescending(c => c.CreatedAt)
            .FirstOrDefaultAsync()
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The key is not validated here, unlike in SaveSettingAsync.
    /// </summary>
    public async Task<string?> GetSettingAsync(string key)
    {
        await EnsureInitializedAsync();
        var setting = await _database
            .Table<AppSetting>()
            .Where(x => x.Key == key)
            .FirstOrDefaultAsync()
            .ConfigureAwait(false);

        // Returns null both when no row exists and when the stored value is null.
        return setting?.Value;
    }

    public async Task SaveSettingAsync(string key, string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        await EnsureInitializedAsync();

        var setting = new AppSetting
        {
            Key = key,
            Value = value
        };

        // InsertOrReplace replaces any row that conflicts on a primary or unique key. A second
        // save for the same key overwrites only if Key carries such a constraint in AppSetting.
        await _database.InsertOrReplaceAsync(setting).ConfigureAwait(false);
    }

    private sealed class TableInfoRow
    {
        [Column("name")]
        public string Name { get; set; } = string.Empty;

        [Column("pk")]
        public int PrimaryKeyOrder { get; set; }
    }
}
