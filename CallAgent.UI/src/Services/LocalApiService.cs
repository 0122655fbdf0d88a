/*
 * Hosts a small HTTP API on the loopback address that lets local programs queue outbound SMS, poll
 * job status and read the modem's state. StartAsync builds a slim Kestrel app with one middleware
 * that adds no-store and nosniff headers and requires a bearer token on every path except health.
 * SMS posts are validated, deduplicated through a hashed Idempotency-Key under a one-permit
 * semaphore, handed to the SMS queue and answered with 202 and a status URL, while job lookups
 * read the database. Start failures are recorded in LastError instead of thrown, and disposal
 * stops the app within two seconds before releasing it.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using CallAgent.Core.Interfaces;
using CallAgent.Core.Models;

namespace CallAgent.UI.Services;

public sealed class LocalApiService : IDisposable, IAsyncDisposable
{
    public const int Port = 17841;
    /// <summary>
    /// The listener binds from Port while this text is used only in log messages, so the two must
    /// be changed together.
    /// </summary>
    public const string BaseUrl = "http://127.0.0.1:17841";

    private readonly IOutboundSmsQueueService _smsQueue;
    private readonly IDatabaseService _database;
    private readonly ISim800LService _simService;
    private readonly LocalApiCredentialService _credentials;
    private readonly ILogger<LocalApiService> _logger;
    private WebApplication? _app;
    private bool _disposed;
    /// <summary>
    /// One permit makes the lookup-then-queue step atomic, so two requests carrying the same key
    /// cannot both miss the stored job and queue twice. It also serializes SMS posts that carry no
    /// key.
    /// </summary>
    private readonly SemaphoreSlim _idempotencyGate = new(1, 1);

    public bool IsRunning { get; private set; }
    public string? LastError { get; private set; }

    public LocalApiService(
        IOutboundSmsQueueService smsQueue,
        IDatabaseService database,
        ISim800LService simService,
        LocalApiCredentialService credentials,
        ILogger<LocalApiService> logger)
    {
        _smsQueue = smsQueue;
        _database = database;
        _simService = simService;
        _credentials = credentials;
        _logger = logger;
    }

    /// <summary>
    /// Returns at once if already running. Errors are caught and stored in LastError with IsRunning
    /// false, so callers must check those instead of catching, and may call again to retry.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (IsRunning)
            return;

        try
        {
            _credentials.GetOrCreateToken();

            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
            {
                ApplicationName = typeof(LocalApiService).Assembly.FullName,
                ContentRootPath = AppContext.BaseDirectory
            });
            builder.Logging.ClearProviders();
            // Binding only to IPAddress.Loopback keeps the API unreachable from other machines.
            builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, Port));

            var app = builder.Build();
            // Headers are set before the auth check, so 401 responses carry them too.
            app.Use(async (context, next) =>
            {
                context.Response.Headers["Cache-Control"] = "no-store";
                context.Response.Headers["X-Content-Type-Options"] = "nosniff";
                if (context.Request.Path == "/api/v1/health")
                {
                    await next().ConfigureAwait(false);
                    return;
                }

                var header = context.Request.Headers.Authorization.ToString();
                // The scheme is matched case-insensitively and the token is everything after the
                // seven-character prefix, so "bearer abc" checks "abc" with no trimming.
                if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                    || !_credentials.Validate(header["Bearer ".Length..]))
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    await context.Response.WriteAsJsonAsync(
                        new ApiError("unauthorized", "Bearer token is missing or invalid."),
                        context.RequestAborted).ConfigureAwait(false);
                    return;
                }

                await next().ConfigureAwait(false);
            });

            app.MapGet("/api/v1/health", () => Results.Ok(new { name = "CallAgent", status = "ok", version = "v1" }));
            app.MapGet("/api/v1/device/status", () => Results.Ok(new
            {
                sim800Connected = _simService.IsConnected,
                callActive = _simService.IsCallActive,
                port = _simService.ConnectedPort,
                baudRate = _simService.ConnectedBaudRate,
                model = _simService.ModelName,
            }));
            // The cast selects MapPost's Delegate overload, so the IResult the handler returns is
            // written as the response.
            app.MapPost("/api/v1/sms", (Delegate)HandleSendSmsAsync);
            app.MapGet("/api/v1/jobs/{jobId}", (string jobId) => HandleGetJobAsync(jobId));

            // Stored before starting, so dispose can still stop and release the app if StartAsync
            // throws; an app left by an earlier failed start is released before it is replaced.
            if (_app is not null) await _app.DisposeAsync().ConfigureAwait(false);
            _app = app;
            await app.StartAsync(cancellationToken).ConfigureAwait(false);
            IsRunning = true;
            LastError = null;
            _logger.LogInformation("Local integration API listening on {BaseUrl}", BaseUrl);
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            IsRunning = false;
            _logger.LogError(ex, "Local integration API could not start on {BaseUrl}", BaseUrl);
        }
    }

    private async Task<IResult> HandleSendSmsAsync(HttpContext context)
    {
        SmsRequest? request;
        try { request = await context.Request.ReadFromJsonAsync<SmsRequest>(context.RequestAborted).ConfigureAwait(false); }
        catch (JsonException) { return Results.BadRequest(new ApiError("invalid_json", "Request body is not valid JSON.")); }

        if (request is null) return Results.BadRequest(new ApiError("invalid_request", "Request body is required."));
        if (string.IsNullOrWhiteSpace(request.PhoneNumber)) return Results.BadRequest(new ApiError("phone_required", "phoneNumber is required."));
        if (string.IsNullOrWhiteSpace(request.Message)) return Results.BadRequest(new ApiError("message_required", "message is required."));
        // Length counts UTF-16 characters, not SMS segments.
        if (request.Message.Length > 2000)
            return Results.BadRequest(new ApiError("message_too_long", "message must be 2000 characters or fewer."));

        var key = context.Request.Headers["Idempotency-Key"].ToString().Trim();
        if (key.Length > 128)
            return Results.BadRequest(new ApiError("idempotency_key_too_long", "Idempotency-Key must be 128 characters or fewer."));
        // The key is trimmed first, so "k" and " k " match. With no key every request shares the
        // source "api" and skips the duplicate lookup. With a key the source is "api:" plus 64
        // lowercase hex characters of its SHA-256, always 68 characters whatever the key's length.
        var sourceId = string.IsNullOrWhiteSpace(key) ? "api" : "api:" + Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key))).ToLowerInvariant();
        // Awaited outside the try, so a client that disconnects while waiting gets a cancellation
        // before any permit is taken and Release is not reached.
        await _idempotencyGate.WaitAsync(context.RequestAborted).ConfigureAwait(false);
        try
        {
            if (!string.IsNullOrWhiteSpace(key))
            {
                var existing = await _database.GetOutboundSmsJobBySourceAsync(sourceId).ConfigureAwait(false);
                // A repeated key returns 200 with the stored job and duplicate true, whatever
                // phone number or message the new request carries.
                if (existing is not null) return Results.Ok(ToJobResponse(existing, duplicate: true));
            }

            string jobId;
            try
            {
                jobId = await _smsQueue.QueueAsync(request.PhoneNumber, request.Message, sourceId).ConfigureAwait(false);
            }
            catch (ArgumentException ex)
            {
                // Argument errors from the queue become 400 invalid_destination carrying the
                // exception's own message.
                return Results.BadRequest(new ApiError("invalid_destination", ex.Message));
            }
            var job = await _database.GetOutboundSmsJobAsync(jobId).ConfigureAwait(false);
            // The job is read back only to report its status; if the read finds nothing, "pending"
            // is sent.
            return Results.Accepted($"/api/v1/jobs/{jobId}", new { jobId, status = job?.Status.ToString().ToLowerInvariant() ?? "pending", statusUrl = $"/api/v1/jobs/{jobId}", duplicate = false });
        }
        finally
        {
            _idempotencyGate.Release();
        }
    }

    private async Task<IResult> HandleGetJobAsync(string jobId)
    {
        // Ids are capped at 64 characters before any database lookup.
        if (string.IsNullOrWhiteSpace(jobId) || jobId.Length > 64)
            return Results.BadRequest(new ApiError("invalid_job_id", "jobId is invalid."));

        var job = await _database.GetOutboundSmsJobAsync(jobId).ConfigureAwait(false);
        return job is null
            ? Results.NotFound(new ApiError("job_not_found", "No job exists with this id."))
            : Results.Ok(ToJobResponse(job, duplicate: false));
    }

    /// <summary>
    /// Status is the enum member name in lowercase, and the timestamps come straight from the
    /// stored job.
    /// </summary>
    private static object ToJobResponse(OutboundSmsJob job, bool duplicate) => new
    {
        jobId = job.Id,
        kind = "sms",
        status = job.Status.ToString().ToLowerInvariant(),
        destination = job.PhoneNumber,
        attemptCount = job.AttemptCount,
        queuedAt = job.CreatedAt,
        startedAt = job.StartedAt,
        completedAt = job.CompletedAt,
        error = job.LastError,
        duplicate,
    };

    /// <summary>
    /// Blocks the calling thread until the asynchronous disposal finishes.
    /// </summary>
    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

    public async ValueTask DisposeAsync()
    {
        // The flag is set before any await, so a second call returns at once instead of stopping
        // the app again.
        if (_disposed) return;
        _disposed = true;
        var app = _app;
        _app = null;
        IsRunning = false;
        if (app is not null)
        {
            try
            {
                // Stopping is limited to two seconds. Any error is logged only at debug level, and
                // the finally block still disposes the app.
                using var stopCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await app.StopAsync(stopCts.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Error while stopping local integration API");
            }
            finally
            {
                await app.DisposeAsync().ConfigureAwait(false);
            }
        }
        _idempotencyGate.Dispose();
    }

    private sealed record SmsRequest(string? PhoneNumber, string? Message);
    private sealed record ApiError(string Code, string Message);
}
