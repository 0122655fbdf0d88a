/*
 * Moves incoming SMS messages from the device module into the database and then removes them from
 * the module. Two paths feed it: the ISmsService received event, handled in the background, and an
 * explicit sync that reads every message stored on the module. Both paths share a set of in-flight
 * module indexes, so one index is never handled by both at once. Each stored message is announced
 * to OnSmsStored subscribers before the module copy is deleted.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using CallAgent.Core.Interfaces;
using CallAgent.Core.Models;
using Microsoft.Extensions.Logging;

namespace CallAgent.Core;

/// <summary>
/// Decouple service: Listens to SMS events from ISmsService (passthrough service),
/// stores received messages in DbService database, and deletes them from the SIM/module.
/// </summary>
public class SmsStorageService : ISmsStorageService, IDisposable
{
    private readonly IDatabaseService _dbService;
    private readonly ISmsService _smsService;
    private readonly ILogger<SmsStorageService> _logger;
    /// <summary>
    /// Set by Dispose so that a second call does not unsubscribe again.
    /// </summary>
    private bool _disposed;

    public event Action<SmsMessage>? OnSmsStored;

    /// <summary>
    /// Module indexes currently being processed. Guards against the same
    /// module message being stored twice when it is handled concurrently;
    /// the index is released once processing has finished.
    /// </summary>
    private readonly ConcurrentDictionary<int, byte> _inFlightModuleIndexes = new();

    public SmsStorageService(IDatabaseService dbService, ISmsService smsService, ILogger<SmsStorageService> logger)
    {
        _dbService = dbService;
        _smsService = smsService;
        _logger = logger;
        
        // Subscribe to incoming SMS event
        _smsService.OnSmsReceived += HandleSmsReceived;
    }

    private void HandleSmsReceived(int moduleIndex, string phoneNumber, string content)
    {
        // Index zero or below is ignored. TryAdd claims the index; if the sync loop or an earlier
        // event already holds it, this event is dropped.
        if (moduleIndex <= 0 || !_inFlightModuleIndexes.TryAdd(moduleIndex, 0))
        {
            return;
        }

        // The task is not awaited; SaveIncomingSmsAsync catches its own exceptions and releases
        // the claimed index in its finally block.
        _ = SaveIncomingSmsAsync(moduleIndex, phoneNumber, content);
    }

    private async Task SaveIncomingSmsAsync(int moduleIndex, string phoneNumber, string content)
    {
        try
        {
            // A non-standard sender returns early without deleting, so the message stays on the
            // module and a later sync skips it the same way.
            if (!PhoneHelper.IsStandardPhoneNumber(phoneNumber))
            {
                _logger.LogInformation(
                    "Ignoring non-standard SMS sender {PhoneNumber}",
                    PhoneHelper.MaskForLog(phoneNumber));
                return;
            }

            string normalizedPhone = PhoneHelper.NormalizePhoneNumber(phoneNumber);
            var message = new SmsMessage
            {
                Sender = normalizedPhone,
                PhoneNumber = normalizedPhone,
                Content = content,
                // The module's own time stamp, as the module sync stores it, so a sync that reads
                // this message again matches the stored row.
                Timestamp = (await _smsService.GetMessagesAsync().ConfigureAwait(false))
                    .FirstOrDefault(m => m.ModuleIndex == moduleIndex)?.Timestamp ?? DateTime.Now,
                IsIncoming = true,
                IsRead = false
            };

            // The insert comes before the delete: if it throws, control jumps to the catch and the
            // module copy survives for a later sync.
            await _dbService.AddSmsMessageAsync(message).ConfigureAwait(false);
            _logger.LogInformation(
                "Incoming SMS from {PhoneNumber} saved to database",
                PhoneHelper.MaskForLog(normalizedPhone));

            PublishStoredMessage(message);

            if (!await _smsService.DeleteMessageFromModuleAsync(moduleIndex).ConfigureAwait(false))
            {
                _logger.LogWarning(
                    "SMS {MessageId} is persisted but module index {Index} could not be deleted",
                    message.Id,
                    moduleIndex);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving incoming SMS from {PhoneNumber}", PhoneHelper.MaskForLog(phoneNumber));
        }
        finally
        {
            // Releasing the index here, even after a failure, lets a later event or sync handle
            // the same slot again.
            _inFlightModuleIndexes.TryRemove(moduleIndex, out _);
        }
    }

    public async Task<int> ReceiveMessagesFromModuleAsync()
    {
        // Read all messages from the device
        var moduleMessages = await _smsService.GetMessagesAsync().ConfigureAwait(false);

        if (moduleMessages.Count == 0)
            return 0;

        // The database rows are loaded once and then extended in memory, so a repeat inside the
        // same batch is also caught as a duplicate.
        var existingMessages = await _dbService.GetSmsMessagesAsync().ConfigureAwait(false);
        int storedCount = 0;

        // Sorting by timestamp stores and publishes the oldest messages first.
        foreach (var moduleMessage in moduleMessages.OrderBy(static m => m.Timestamp))
        {
            int moduleIndex = moduleMessage.ModuleIndex;
            if (moduleIndex <= 0 || !_inFlightModuleIndexes.TryAdd(moduleIndex, 0))
            {
                continue;
            }

            try
            {
                if (!PhoneHelper.IsStandardPhoneNumber(moduleMessage.PhoneNumber))
                {
                    // The continue still runs the finally block, so the index is released while
                    // the message itself stays on the module.
                    continue;
                }

                var normalizedPhone = PhoneHelper.NormalizePhoneNumber(moduleMessage.PhoneNumber);
                moduleMessage.PhoneNumber = normalizedPhone;
                moduleMessage.Sender = normalizedPhone;
                moduleMessage.IsIncoming = true;
                moduleMessage.IsRead = false;

                // Match legacy phone rows saved with formatting or '+'.
                bool alreadyExists = existingMessages.Any(existing =>
                    existing.IsIncoming &&
                    PhoneHelper.IsSamePhoneNumber(existing.PhoneNumber, normalizedPhone) &&
                    string.Equals(existing.Content, moduleMessage.Content, StringComparison.Ordinal) &&
                    Math.Abs((existing.Timestamp - moduleMessage.Timestamp).TotalSeconds) <= 2);

                if (!alreadyExists)
                {
                    await _dbService.AddSmsMessageAsync(moduleMessage).ConfigureAwait(false);
                    existingMessages.Add(moduleMessage);
                    storedCount++;
                    PublishStoredMessage(moduleMessage);
                }

                // The module copy is deleted even when a matching row already exists, so a message
                // seen before is cleared without a second insert.
                if (!await _smsService.DeleteMessageFromModuleAsync(moduleIndex).ConfigureAwait(false))
                {
                    _logger.LogWarning(
                        "Persisted SMS at module index {Index} could not be deleted",
                        moduleIndex);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to synchronize SMS at module index {Index}", moduleIndex);
            }
            finally
            {
                _inFlightModuleIndexes.TryRemove(moduleIndex, out _);
            }
        }

        // Only newly inserted messages are counted; duplicates and failed entries are not.
        return storedCount;
    }

    private void PublishStoredMessage(SmsMessage message)
    {
        // Copying the event to a local keeps the null check and the calls on the same delegate,
        // even if a handler is removed meanwhile.
        var subscribers = OnSmsStored;
        if (subscribers is null)
        {
            return;
        }

        // Each handler is called on its own, so one that throws is logged and the rest still
        // receive the message.
        foreach (Action<SmsMessage> subscriber in subscribers.GetInvocationList())
        {
            try
            {
                subscriber(message);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "SMS stored subscriber failed for message {MessageId}", message.Id);
            }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Unsubscribing stops new events; a save already running in the background still
        // completes.
        _smsService.OnSmsReceived -= HandleSmsReceived;
        GC.SuppressFinalize(this);
    }
}
