using CallAgent.Core.Enums;
using CallAgent.Core.Models;

namespace CallAgent.UI.Services;

/// <summary>The outbound SMS queue the local API and bulk SMS campaigns send through.</summary>
public interface IOutboundSmsQueueService
{
    /// <summary>Queues a message and returns its job id; a bad destination throws ArgumentException.</summary>
    Task<string> QueueAsync(string phoneNumber, string message, string source);

    /// <summary>Queues a message and waits until it is sent; throws when sending fails or is uncertain.</summary>
    Task QueueAndWaitAsync(
        string phoneNumber,
        string message,
        string source,
        OutboundSmsJobPriority priority,
        CancellationToken cancellationToken,
        string? campaignId = null,
        string? campaignRecipientId = null);

    /// <summary>Raised when a sent message has been stored (IsIncoming false).</summary>
    event Action<SmsMessage>? OnSmsSent;

    /// <summary>Run once at start: marks jobs left Running as DeliveryUncertain and sends the pending ones.</summary>
    Task ResumePendingJobsAsync();
}
