using System.Security.Cryptography;
using System.Text;
using CallAgent.Core;

namespace CallAgent.UI.Services;

/// <summary>
/// The bearer token of the local API: made once at random and kept in the local data folder, so it
/// stays the same across starts.
/// </summary>
public sealed class LocalApiCredentialService
{
    private const string TokenFileName = "local-api-token.txt";
    private readonly object _sync = new();
    private string? _token;

    public string GetOrCreateToken()
    {
        lock (_sync)
        {
            if (_token != null)
                return _token;

            var path = Path.Combine(AppConstants.LocalDataDirectory, TokenFileName);
            var stored = File.Exists(path) ? File.ReadAllText(path).Trim() : string.Empty;
            if (stored.Length == 0)
            {
                stored = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                File.WriteAllText(path, stored);
            }
            return _token = stored;
        }
    }

    public bool Validate(string token)
    {
        var expected = Encoding.UTF8.GetBytes(GetOrCreateToken());
        var given = Encoding.UTF8.GetBytes(token ?? string.Empty);
        return CryptographicOperations.FixedTimeEquals(expected, given);
    }
}
