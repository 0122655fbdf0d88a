// Stand-in for the product's update feed (not part of the program): a tiny loopback HTTP server
// that serves /latest.json, an update manifest computed from a real file on every request
// (version, size, SHA-256), and the file itself under /files/. Tests compile it in and point
// UpdateService at ManifestUrl.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace CallAgent.Stubs;

public sealed class UpdateServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _filePath;
    private readonly string _version;

    public UpdateServer(string filePath, string version)
    {
        _filePath = filePath;
        _version = version;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = ServeAsync();
    }

    public string BaseUrl { get; }
    public string ManifestUrl => BaseUrl + "latest.json";

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            using var response = context.Response;
            var name = Path.GetFileName(_filePath);
            var path = context.Request.Url!.AbsolutePath;
            byte[] body;
            if (path == "/latest.json")
            {
                var bytes = await File.ReadAllBytesAsync(_filePath);
                body = JsonSerializer.SerializeToUtf8Bytes(new
                {
                    version = _version,
                    downloadUrl = "files/" + Uri.EscapeDataString(name),
                    sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
                    fileSize = bytes.LongLength,
                    releaseNotes = "Update " + _version,
                    createdAt = File.GetLastWriteTimeUtc(_filePath),
                });
                response.ContentType = "application/json";
            }
            else if (path == "/files/" + Uri.EscapeDataString(name))
            {
                body = await File.ReadAllBytesAsync(_filePath);
                response.ContentType = "application/octet-stream";
            }
            else
            {
                response.StatusCode = 404;
                continue;
            }
            response.ContentLength64 = body.Length;
            await response.OutputStream.WriteAsync(body);
        }
    }

    public void Dispose() => _listener.Close();
}
