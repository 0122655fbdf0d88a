/*
 * Verifies the RSA signature on license data and encrypts local files with Windows DPAPI, scoped
 * to the current user. Every blob in the current format starts with a fixed ASCII header.
 * Decryption sends data carrying that header to DPAPI and anything else to the older AES path, and
 * LoadEncrypted rewrites such older license files in the current format. Files are written to a
 * temporary sibling that is then moved over the target.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CallAgent.Core.Interfaces;

namespace CallAgent.Core.Licensing;

public class SecurityService : ISecurityService
{
    /// <summary>
    /// The trailing NUL is part of the 18-byte marker, and HasCurrentHeader compares against all of
    /// it.
    /// </summary>
    private static readonly byte[] FormatHeader = Encoding.ASCII.GetBytes("CALLAGENT-DPAPI-1\0");
    /// <summary>
    /// Protect and Unprotect must receive the same entropy, so changing this string makes every
    /// existing protected file unreadable.
    /// </summary>
    private static readonly byte[] OptionalEntropy = SHA256.HashData(
        Encoding.UTF8.GetBytes("CallAgent.LocalProtection.v1"));

    // Legacy values retained only to decrypt files written by previous builds.
    private static readonly byte[] LegacyAesKey = SHA256.HashData(Encoding.UTF8.GetBytes("<LEGACY_AES_KEY_PASSPHRASE>"));
    /// <summary>
    /// MD5 yields 16 bytes, which is the AES block size this IV requires.
    /// </summary>
    private static readonly byte[] LegacyAesIv = MD5.HashData(Encoding.UTF8.GetBytes("CallAgent_IV"));
    private readonly ILogger<SecurityService> _logger;

    public SecurityService(ILogger<SecurityService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Rebuilds the signed payload from the license and checks it against the Base64 signature. An
    /// empty or malformed signature, or any exception, yields false.
    /// </summary>
    public bool VerifySignature(LicenseData license)
    {
        if (string.IsNullOrWhiteSpace(license.Signature))
        {
            _logger.LogWarning("License signature is empty");
            return false;
        }

        try
        {
            // Canonical server contract: exactly these fields, sorted alphabetically,
            // separated by comma and colon without whitespace.
            var signedFields = new SortedDictionary<string, object?>
            {
                ["Expiry"] = license.UnixExpiry,
                ["Hwid"] = license.HardwareId ?? string.Empty,
                ["Key"] = license.LicenseKey ?? string.Empty
            };

            var jsonOptions = new JsonSerializerOptions
            {
                WriteIndented = false,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never
            };
            // Compact output already has no spaces. The two Replace calls act on the whole string,
            // including inside string values.
            var payload = JsonSerializer.Serialize(signedFields, jsonOptions)
                                        .Replace(": ", ":", StringComparison.Ordinal)
                                        .Replace(", ", ",", StringComparison.Ordinal);

            byte[] signatureBytes = Convert.FromBase64String(license.Signature);

            // Only the embedded public key is loaded; verification is PKCS#1 v1.5 with SHA-256
            // over the UTF-8 payload.
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String("MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAr9HGe0cfyUx07fUG2trvsJMll6NQk3oNDrR3s68UWou1XBW+mEUizEnq0yRjDwe2Sh6bfFfusdqEUs1FW4gcAUjEwLytsMcC/k0ajDHhjrxy1R5gb+RO/s22IC89NegQMOw8THRknNIsZtXOEKUR6wcbrXC6joTrYbFENAkcFuXJuXc1VAfJb2Gd2tyHiiXL4XF2SmOG5rtW55kI9Elrhg2mrlYKsphPuRKwTjJfteJ36PJn+uiPxXHu7l47RYFBaaQwSVihJGSMGVci2izssfPjbzbePBWOU7ulZSOmtTOLej7oe6PVP3yXgwLVRUI4qDBLcfOqhNWlBDyeR+YuQQIDAQAB"), out _);

            bool valid = rsa.VerifyData(
                Encoding.UTF8.GetBytes(payload),
                signatureBytes,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);

            if (!valid)
                _logger.LogWarning("RSA license signature verification failed");

            return valid;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error verifying license signature");
            return false;
        }
    }

    /// <summary>
    /// Unlike LoadEncrypted, this method rethrows failures after logging them.
    /// </summary>
    public void SaveEncrypted(string filePath, LicenseData license)
    {
        try
        {
            var json = JsonSerializer.Serialize(license);
            WriteProtectedFile(filePath, Encrypt(json));
            _logger.LogDebug("Protected license data saved");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save protected license data");
            throw;
        }
    }

    /// <summary>
    /// Returns null for a missing file or for any read, decrypt or parse failure. A license in the
    /// older format is rewritten in the current one; if that rewrite throws, the catch returns null
    /// even though decryption succeeded.
    /// </summary>
    public LicenseData? LoadEncrypted(string filePath)
    {
        if (!File.Exists(filePath))
            return null;

        try
        {
            var encryptedBytes = File.ReadAllBytes(filePath);
            // The format is decided before decryption so that the rewrite below happens only for
            // files that lacked the header.
            bool usedLegacyFormat = !HasCurrentHeader(encryptedBytes);
            var json = Decrypt(encryptedBytes);
            var license = JsonSerializer.Deserialize<LicenseData>(json);

            // Transparently re-protect files created by previous builds.
            if (license is not null && usedLegacyFormat)
            {
                SaveEncrypted(filePath, license);
                _logger.LogInformation("Migrated local license protection to Windows DPAPI");
            }

            return license;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load protected license data");
            return null;
        }
    }

    public byte[] SaveEncrypted_Bytes(string text)
    {
        return Encrypt(text);
    }

    public string LoadEncrypted_Bytes(byte[] data)
    {
        return Decrypt(data);
    }

    /// <summary>
    /// DPAPI with CurrentUser scope ties the data to this Windows user account, so another account
    /// cannot Unprotect it. The UTF-8 byte copy is zeroed after use; the input string itself cannot
    /// be.
    /// </summary>
    private byte[] Encrypt(string plainText)
    {
        byte[] plain = Encoding.UTF8.GetBytes(plainText);
        byte[] protectedBytes = ProtectedData.Protect(plain, OptionalEntropy,
                                                      DataProtectionScope.CurrentUser);
        byte[] file = new byte[FormatHeader.Length + protectedBytes.Length];
        Buffer.BlockCopy(FormatHeader, 0, file, 0, FormatHeader.Length);
        Buffer.BlockCopy(protectedBytes, 0, file, FormatHeader.Length, protectedBytes.Length);
        CryptographicOperations.ZeroMemory(plain);
        return file;
    }

    /// <summary>
    /// Data without the header is treated as the older AES format. An Unprotect failure on headed
    /// data throws instead of falling back.
    /// </summary>
    private string Decrypt(byte[] cipherText)
    {
        if (HasCurrentHeader(cipherText))
        {
            var protectedBytes = ((ReadOnlySpan<byte>)cipherText).Slice(FormatHeader.Length);
            byte[] plainBytes = ProtectedData.Unprotect(protectedBytes.ToArray(),
                                                        OptionalEntropy,
                                                        DataProtectionScope.CurrentUser);
            try { return Encoding.UTF8.GetString(plainBytes); }
            finally { CryptographicOperations.ZeroMemory(plainBytes); }
        }

        return DecryptLegacy(cipherText);
    }

    /// <summary>
    /// A blob no longer than the header counts as not current and goes to the AES path.
    /// </summary>
    private static bool HasCurrentHeader(byte[] data) =>
        data.Length > FormatHeader.Length &&
        data.AsSpan(0, FormatHeader.Length).SequenceEqual(FormatHeader);

    /// <summary>
    /// Aes.Create defaults to CBC mode with PKCS7 padding; a wrong key or corrupt data throws a
    /// CryptographicException.
    /// </summary>
    private static string DecryptLegacy(byte[] cipherText)
    {
        using var aes = Aes.Create();
        aes.Key = LegacyAesKey;
        aes.IV = LegacyAesIv;

        using var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
        using var ms = new MemoryStream(cipherText);
        using var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);
        using var sr = new StreamReader(cs, Encoding.UTF8);
        return sr.ReadToEnd();
    }

    /// <summary>
    /// Creates the directory if needed, then writes a .tmp sibling and moves it over the target, so
    /// an interrupted write leaves the previous file intact.
    /// </summary>
    private static void WriteProtectedFile(string filePath, byte[] data)
    {
        string? directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        string temporaryPath = filePath + ".tmp";
        File.WriteAllBytes(temporaryPath, data);
        File.Move(temporaryPath, filePath, overwrite: true);
    }
}
