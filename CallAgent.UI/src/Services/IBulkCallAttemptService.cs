namespace CallAgent.UI.Services;

/// <summary>Places one bulk-campaign call and reports how it ended.</summary>
public interface IBulkCallAttemptService
{
    Task<BulkCallAttemptResult> ExecuteAsync(
        string phoneNumber,
        string? contactName,
        BulkCallAttemptOptions options,
        CancellationToken cancellationToken);
}
