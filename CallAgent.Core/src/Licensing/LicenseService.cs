/*
 * Manages a machine-bound license kept in an encrypted local file, plus a separate encrypted
 * timestamp file that is used to detect a clock set backwards. ActivateLicenseAsync exchanges a
 * key for a server-signed token, checks it against this machine's hardware ID and saves it.
 * ValidateLicenseAsync then checks the saved copy entirely offline. CheckAndRevokeLicenseAsync
 * asks the server whether the saved key is still good and deletes both files only when the server
 * explicitly rejects it. Server replies carrying a Date header, and each successful offline
 * validation, refresh the timestamp file; encryption and signature checks are delegated to
 * ISecurityService.
 */
using System.Net.Http.Json;
using System.Text.Json;
using CallAgent.Core.Interfaces;

namespace CallAgent.Core.Licensing;

/// <summary>
/// Offline-first licensing service with atomic local persistence and a short server reassessment timeout.
/// </summary>
public sealed class LicenseService : IDisposable
{
    /// <summary>
    /// Both endpoints receive a JSON body with license_key and hwid fields.
    /// </summary>
    private static readonly Uri ValidateEndpoint = new("https://licensing.example/api/license/validate/");
    private static readonly Uri ActivateEndpoint = new("https://licensing.example/api/license/activate/");

    /// <summary>
    /// Both files live in AppConstants.LocalDataDirectory; the second one holds only the last
    /// trusted run time, encrypted.
    /// </summary>
    private const string LicenseFileName = "license.dat";
    private const string TimeCheckFileName = "sys_info.dat";

    private readonly string _licensePath;
    private readonly string _timeCheckPath;
    private readonly HttpClient _httpClient;
    private readonly ILogger<LicenseService> _logger;
    private readonly IHardwareIdProvider _hwidProvider;
    private readonly ISecurityService _securityService;

    public LicenseService(ILogger<LicenseService> logger,
                          IHardwareIdProvider hwidProvider,
                          ISecurityService securityService)
    {
        _logger = logger;
        _hwidProvider = hwidProvider;
        _securityService = securityService;
        _licensePath = Path.Combine(AppConstants.LocalDataDirectory, LicenseFileName);
        _timeCheckPath = Path.Combine(AppConstants.LocalDataDirectory, TimeCheckFileName);
        // One client is shared by both server calls. Its 15-second timeout bounds activation,
        // while validation adds its own shorter 5-second token. The service owns the client and
        // Dispose releases it.
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    }

    /// <summary>
    /// Returns false only when the server explicitly rejects the saved license, after deleting the
    /// local data. A missing or unreadable license file, a timeout, a network error, a non-success
    /// status other than 403/404, an unparsable body or any unexpected exception all return true,
    /// so offline use continues.
    /// </summary>
    public async Task<bool> CheckAndRevokeLicenseAsync()
    {
        try
        {
            if (!File.Exists(_licensePath))
                return true;

            var license = _securityService.LoadEncrypted(_licensePath);
            // LoadEncrypted returns null when the file cannot be decrypted or parsed, which leaves
            // nothing to check remotely.
            if (license is null) return true;

            var hardwareId = _hwidProvider.GetHardwareId();
            var requestBody = new
            {
                license_key = license.LicenseKey,
                hwid = hardwareId
            };

            using var requestContent = JsonContent.Create(requestBody);
            _logger.LogInformation("Verifying license status with server for key ending {LicenseKeySuffix}", SecretSuffix(license.LicenseKey));
            // The 5-second token covers both sending the request and reading the body; when it
            // fires, the OperationCanceledException handler below keeps the license.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            try
            {
                using var response = await _httpClient
                    .PostAsync(ValidateEndpoint, requestContent, cts.Token)
                    .ConfigureAwait(false);

                // Protect the local clock with the timestamp from the server response.
                if (response.Headers.Date is { } serverDate)
                    UpdateLastRunTime(serverDate.UtcDateTime);

                if (response.StatusCode is System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.NotFound)
                {
                    // These statuses remotely revoke a previously issued local license.
                    _logger.LogWarning("Server rejected the local license with status {StatusCode}", response.StatusCode);
                    RevokeLocalLicense();
                    return false;
                }

                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning("License verification returned {StatusCode}; keeping locally signed license as fail-safe",
                                       response.StatusCode);
                    return true;
                }

                // A body that is not valid JSON throws a JsonException, which the inner handlers
                // do not catch; it reaches the outer handler and still returns true.
                var result = await response.Content
                    .ReadFromJsonAsync<ValidateResponse>(cts.Token)
                    .ConfigureAwait(false);

                if (result is null)
                {
                    _logger.LogWarning("License verification returned an empty response; keeping locally signed license as fail-safe");
                    return true;
                }

                // A different product name is only logged and never changes the result.
                if (!string.IsNullOrWhiteSpace(result.Product) &&
                    !string.Equals(result.Product.Trim(), "CallAgent", StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogInformation("License API returned product display name {Product}; local product id is {ExpectedProduct}",
                                           result.Product, "CallAgent");
                }

                // valid takes precedence and success is consulted only when valid is absent. For
                // example, valid true with success false counts as valid, success false alone
                // revokes, and when neither is present the null branch below runs.
                bool? isValid = result.Valid ?? result.Success;
                if (isValid is false)
                {
                    _logger.LogWarning("Server explicitly declared the license invalid. Reason: {Message}", result.Message);
                    RevokeLocalLicense();
                    return false;
                }

                if (isValid is null)
                {
                    _logger.LogWarning("License verification response omitted both 'valid' and 'success'; keeping the locally signed license as fail-safe. Message: {Message}",
                                       result.Message);
                    return true;
                }

                _logger.LogInformation("Server confirmed license validity until {Expiry}", result.ExpiryDate);
                return true;
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning("License verification timed out; keeping locally signed license as fail-safe");
                return true;
            }
            catch (HttpRequestException ex)
            {
                _logger.LogWarning("License verification network error: {Message}; keeping locally signed license as fail-safe",
                                   ex.Message);
                return true;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during remote license verification; keeping locally signed license as fail-safe");
            return true;
        }
    }

    /// <summary>
    /// Deletes the license file and the clock-check file so that the next ValidateLicenseAsync
    /// reports NoLicense. Failures are logged rather than thrown, so the caller still returns
    /// false.
    /// </summary>
    private void RevokeLocalLicense()
    {
        try
        {
            if (File.Exists(_licensePath))
                File.Delete(_licensePath);
            if (File.Exists(_timeCheckPath))
                File.Delete(_timeCheckPath);
            _logger.LogInformation("Local license data revoked");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to remove revoked local license data");
        }
    }

    /// <summary>
    /// Runs the checks on a thread-pool thread in a fixed order and returns the first failure: no
    /// readable license, hardware mismatch, bad signature, expiry, then clock rollback. Every
    /// result except NoLicense also returns the loaded license, so callers can show its details.
    /// </summary>
    public async Task<(LicenseStatus Status, LicenseData? License)> ValidateLicenseAsync()
    {
        return await Task.Run(() =>
        {
            var license = _securityService.LoadEncrypted(_licensePath);
            if (license is null) return (LicenseStatus.NoLicense, null);

            var hwid = _hwidProvider.GetHardwareId();
            // Hardware IDs are compared case-sensitively.
            if (!string.Equals(license.HardwareId, hwid, StringComparison.Ordinal))
            { _logger.LogWarning("License hardware ID mismatch"); return (LicenseStatus.HardwareMismatch, license); }

            if (!_securityService.VerifySignature(license))
                return (LicenseStatus.Invalid, license);

            var expiryUtc = license.ExpirationDate.ToUniversalTime();
            if (DateTime.UtcNow > expiryUtc)
            { _logger.LogWarning("License expired on {ExpiryDate}", license.ExpirationDate); return (LicenseStatus.Expired, license); }

            if (IsTimeTampered(license))
            { _logger.LogError("System clock rollback detected"); return (LicenseStatus.TimeTampered, license); }

            // The baseline advances only after every check passes and after IsTimeTampered has
            // read the previous value; writing it first would compare the clock against itself.
            UpdateLastRunTime();
            _logger.LogInformation("Local license validation succeeded for key ending {LicenseKeySuffix}", SecretSuffix(license.LicenseKey));
            return (LicenseStatus.Valid, license);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns true only after the server token decodes, names this key and this machine, passes
    /// signature verification, is unexpired and has been saved. Every failure returns false with a
    /// user-facing message instead of throwing.
    /// </summary>
    public async Task<(bool Ok, string Message)> ActivateLicenseAsync(string licenseKey)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
            return (false, "License key is required.");

        try
        {
            // The trimmed key is used both in the request and when matching the returned token.
            var normalizedKey = licenseKey.Trim();
            var hwid = _hwidProvider.GetHardwareId();
            _logger.LogInformation("Starting license activation for key ending {LicenseKeySuffix}", SecretSuffix(normalizedKey));

            // A timeout from the client's 15-second limit surfaces as a cancellation exception,
            // not an HttpRequestException, so it ends in the general handler with the
            // unexpected-error message.
            using var response = await _httpClient.PostAsJsonAsync(
                ActivateEndpoint, new { license_key = normalizedKey, hwid = hwid }).ConfigureAwait(false);

            ActivationResponse? resBody;
            try
            {
                // The body is parsed before the status is checked, so a server message sent with
                // an error status can still reach the user. ReadFromJsonAsync uses web defaults,
                // which match property names case-insensitively.
                resBody = await response.Content.ReadFromJsonAsync<ActivationResponse>().ConfigureAwait(false);
            }
            catch (JsonException ex)
            {
                _logger.LogWarning(ex, "Activation server returned malformed JSON");
                return (false, "Invalid response from server.");
            }

            if (resBody is null)
                return (false, "Invalid response from server.");

            if (!response.IsSuccessStatusCode || !resBody.Success || string.IsNullOrWhiteSpace(resBody.Token))
            {
                _logger.LogWarning("License activation failed: {StatusCode}, {Message}", response.StatusCode, resBody.Message);
                return (false, resBody.Message ?? "Activation failed.");
            }

            TokenData? data;
            try
            {
                // The token is Base64 of UTF-8 JSON. Deserialize here uses default options, which
                // match property names case-sensitively, so the JSON must use Key, Hwid, Expiry
                // and Signature exactly.
                var tokenBytes = Convert.FromBase64String(resBody.Token);
                var json = System.Text.Encoding.UTF8.GetString(tokenBytes);
                data = JsonSerializer.Deserialize<TokenData>(json);
            }
            catch (Exception ex) when (ex is FormatException or JsonException)
            {
                _logger.LogWarning(ex, "Activation token could not be decoded");
                return (false, "Invalid token received from server.");
            }

            // Expiry is not checked here; a missing Expiry deserializes as 0, the Unix epoch, and
            // the expiry test further down rejects it.
            if (data is null || string.IsNullOrWhiteSpace(data.Key) ||
                string.IsNullOrWhiteSpace(data.Hwid) || string.IsNullOrWhiteSpace(data.Signature))
                return (false, "Invalid token received from server.");

            // The server-signed payload must bind this license to the current machine and requested key.
            if (!string.Equals(data.Hwid, hwid, StringComparison.Ordinal) ||
                !string.Equals(data.Key, normalizedKey, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("Activation token did not match the requested key or current hardware");
                return (false, "Activation token does not match this computer or license key.");
            }

            // Anchor the local clock to the server response so the rollback guard
            // has a reference from the very first save.
            var issueDateUtc = response.Headers.Date?.UtcDateTime ?? DateTime.UtcNow;

            // ExpirationDate is derived from the Unix-second Expiry, so 86400 would mean one day
            // after the epoch. Both values are stored, and the signature covers UnixExpiry.
            var licenseData = new LicenseData
            {
                LicenseKey     = data.Key,
                HardwareId     = data.Hwid,
                UnixExpiry     = data.Expiry,
                ExpirationDate = DateTimeOffset.FromUnixTimeSeconds(data.Expiry).UtcDateTime,
                IssueDate      = issueDateUtc,
                Signature      = data.Signature
            };

            // The signature is checked against the values as stored, so every field that
            // VerifySignature reads must be set above.
            if (!_securityService.VerifySignature(licenseData))
            {
                return (false, "License signature verification failed.");
            }

            if (licenseData.ExpirationDate <= DateTime.UtcNow)
            {
                return (false, "The received license is already expired.");
            }

            // SaveEncrypted rethrows on failure, which lands in the general handler. It must run
            // before UpdateLastRunTime because WriteProtectedFile creates the data directory, and
            // UpdateLastRunTime does not.
            _securityService.SaveEncrypted(_licensePath, licenseData);
            // Seeds the clock-check file. If this write fails it is only logged, and the next
            // ValidateLicenseAsync reports TimeTampered because the file is missing.
            UpdateLastRunTime(issueDateUtc);
            _logger.LogInformation("License activated and saved successfully");
            return (true, resBody.Message ?? "License activated successfully.");
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning("License activation network error: {Message}", ex.Message);
            return (false, "Connection error. Please check your network and try again.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected license activation error");
            return (false, "Unexpected activation error.");
        }
    }

    // --- Server response models ---

    public sealed class ValidateResponse
    {
        /// <summary>
        /// Both flags are nullable so that an absent field stays null and
        /// CheckAndRevokeLicenseAsync can tell it apart from an explicit false.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("valid")]
        public bool? Valid { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("success")]
        public bool? Success { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("message")]
        public string? Message { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("product")]
        public string? Product { get; set; }

        /// <summary>
        /// expiry_date is only logged and never changes the result.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("expiry_date")]
        public DateTime? ExpiryDate { get; set; }
    }

    /// <summary>
    /// Bound through ReadFromJsonAsync web defaults, so lower-case JSON names such as success match
    /// without attributes.
    /// </summary>
    public sealed class ActivationResponse
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public string? Token { get; set; }
    }

    /// <summary>
    /// Decoded from the activation token with default, case-sensitive serializer options.
    /// </summary>
    public sealed class TokenData
    {
        public string? Key { get; set; }
        public string? Hwid { get; set; }
        /// <summary>
        /// Unix seconds; this exact value is what the signature covers.
        /// </summary>
        public long Expiry { get; set; }
        public string? Signature { get; set; }
    }

    /// <summary>
    /// Returns true (tampered) whenever there is doubt: the clock is more than five minutes behind
    /// the issue date or the last recorded run, the clock-check file is missing or unparsable, or
    /// reading it throws.
    /// </summary>
    private bool IsTimeTampered(LicenseData license)
    {
        try
        {
            var now = DateTime.UtcNow;

            // A clock older than the protected license issue timestamp is definitive rollback.
            var issueDateUtc = license.IssueDate == default ? default : license.IssueDate.ToUniversalTime();
            // The five-minute tolerance absorbs small clock corrections. With an issue time of
            // 12:00 UTC, a clock at 11:56 passes because 12:01 is not earlier, while 11:54 fails
            // because 11:59 is. A default IssueDate stays DateTime.MinValue and never triggers
            // this check.
            if (now.AddMinutes(5) < issueDateUtc)
                return true;

            // An active license must also carry its protected clock-check state. Deleting that
            // state must not silently disable rollback protection.
            if (!File.Exists(_timeCheckPath))
            {
                _logger.LogWarning("Protected clock-check state is missing for an existing license");
                return true;
            }

            // LoadEncrypted_Bytes throws when the bytes cannot be decrypted, and the catch below
            // treats that as tampering.
            var checkBytes = File.ReadAllBytes(_timeCheckPath);
            // The round-trip "O" string written by UpdateLastRunTime is parsed with RoundtripKind
            // so that its UTC kind survives.
            if (!DateTime.TryParse(_securityService.LoadEncrypted_Bytes(checkBytes), null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var lastRun))
            {
                _logger.LogWarning("Protected clock-check state could not be parsed");
                return true;
            }

            var lastRunUtc = lastRun.ToUniversalTime();
            return now.AddMinutes(5) < lastRunUtc;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read the protected clock-check state; treating it as tampered");
            return true;
        }
    }

    /// <summary>
    /// Stores the server time when one is given and otherwise the local clock, as an encrypted
    /// round-trip string. Errors are logged and swallowed, so callers never fail because of this
    /// method.
    /// </summary>
    private void UpdateLastRunTime(DateTime? trustedUtc = null)
    {
        try
        {
            var timestamp = trustedUtc?.ToUniversalTime() ?? DateTime.UtcNow;
            var encryptedBytes = _securityService.SaveEncrypted_Bytes(timestamp.ToString("O"));

            // Write to a temporary sibling then atomically replace, so a power cut during the
            // write cannot destroy the rolled-back-clock detection baseline.
            var tempPath = _timeCheckPath + ".tmp";
            File.WriteAllBytes(tempPath, encryptedBytes);
            File.Move(tempPath, _timeCheckPath, overwrite: true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not update the protected clock-check state");
        }
    }

    /// <summary>
    /// Masks a key for logging. "ABCD-1234-WXYZ" becomes "****WXYZ", while a key of four characters
    /// or fewer becomes just "****".
    /// </summary>
    private static string SecretSuffix(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "(none)";
        var trimmed = value.Trim();
        return trimmed.Length > 4 ? "****" + trimmed[^4..] : "****";
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }
}
