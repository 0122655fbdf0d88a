using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace CallAgent.Tests;

/// <summary>
/// The SIM800L stand-in's control connection (it acts for the network), which
/// stubs/sim800l/with-modem.sh gives as SIM800L_CONTROL_PORT.
/// </summary>
internal static class ModemStandIn
{
    public static async Task<JsonElement> State() => JsonDocument.Parse(await Control("state")).RootElement;

    /// <summary>Sends one line to the stand-in's control connection and returns what follows its "OK".</summary>
    public static async Task<string> Control(string command)
    {
        var port = Environment.GetEnvironmentVariable("SIM800L_CONTROL_PORT")
            ?? throw new InvalidOperationException("No SIM800L stand-in: run the tests under stubs/sim800l/with-modem.sh.");
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, int.Parse(port));
        var stream = client.GetStream();
        await stream.WriteAsync(Encoding.UTF8.GetBytes(command + "\n"));
        var reply = await new StreamReader(stream, Encoding.UTF8).ReadLineAsync() ?? string.Empty;
        Assert.StartsWith("OK", reply);
        // Drops "OK" and the character after it, so "OK x" gives "x", while a bare "OK" gives an
        // empty string.
        return reply.Length > 3 ? reply[3..] : string.Empty;
    }

    public static async Task Until(Func<bool> condition, int timeoutMs = 10000) =>
        await Until(() => Task.FromResult(condition()), timeoutMs);

    public static async Task Until(Func<Task<bool>> condition, int timeoutMs = 10000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!await condition())
        {
            // Checked only after the condition is false, so a condition already true returns at
            // once, even with a zero timeout.
            Assert.True(DateTime.UtcNow < until, "timed out");
            await Task.Delay(50);
        }
    }
}
