/*
 * Tests of the local HTTP API, which TestApp starts with api: true over the real queue, database
 * and modem. Each request goes through a fresh HttpClient that sends a bearer token only when one
 * is given. The token comes from app.Credentials.GetOrCreateToken(). An SMS post is answered at
 * once with a job id. The test then polls until the modem has received the text and the job
 * reports succeeded. A second post with the same Idempotency-Key returns that first job and does
 * not queue another.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using CallAgent.UI.Services;
using static CallAgent.UI.Tests.TestApp;

namespace CallAgent.UI.Tests;

/// <summary>The local API on 127.0.0.1:17841 over the real queue, store and modem driver.</summary>
public class LocalApiServiceTests
{
    /// <summary>
    /// With a null token the Authorization header stays unset, so the request is anonymous. Any
    /// other string is sent as "Bearer &lt;token&gt;".
    /// </summary>
    private static HttpClient Client(string? token) => new()
    {
        BaseAddress = new Uri(LocalApiService.BaseUrl),
        DefaultRequestHeaders = { Authorization = token is null ? null : new AuthenticationHeaderValue("Bearer", token) },
    };

    /// <summary>
    /// Reads the whole body as a string and returns the root element; it throws if the body is not
    /// JSON.
    /// </summary>
    private static async Task<JsonElement> Json(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    [Fact]
    public async Task Health_is_open_other_paths_need_the_token_and_the_device_is_reported()
    {
        await using var app = await new TestApp().StartAsync(api: true);
        // The health path answers 200 without a token. Device status answers 401 both with no
        // token and with a wrong one.
        Assert.Equal(HttpStatusCode.OK, (await Client(null).GetAsync("/api/v1/health")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Client(null).GetAsync("/api/v1/device/status")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Client("wrong").GetAsync("/api/v1/device/status")).StatusCode);

        var status = await Json(await Client(app.Credentials.GetOrCreateToken()).GetAsync("/api/v1/device/status"));
        // The reported port must equal the SIM800L_PORT environment variable of the run.
        Assert.Equal(Environment.GetEnvironmentVariable("SIM800L_PORT"), status.GetProperty("port").GetString());
        Assert.Equal("SIMCOM_SIM800C", status.GetProperty("model").GetString());
        Assert.True(status.GetProperty("sim800Connected").GetBoolean());
    }

    [Fact]
    public async Task Sms_is_queued_sent_reported_and_kept_once_per_idempotency_key()
    {
        await using var app = await new TestApp().StartAsync(api: true);
        var client = Client(app.Credentials.GetOrCreateToken());
        // The random 8-character suffix makes the text unique, so the SentTo checks find only this
        // test's message.
        var text = "api " + Guid.NewGuid().ToString("N")[..8];
        // Builds a new request per send, because an HttpRequestMessage cannot be sent twice. Every
        // request built here carries the same Idempotency-Key, "key-1".
        HttpRequestMessage Post(object body) => new(HttpMethod.Post, "/api/v1/sms")
        {
            Content = JsonContent.Create(body), Headers = { { "Idempotency-Key", "key-1" } },
        };

        var first = await client.SendAsync(Post(new { phoneNumber = "0912 111 2233", message = text }));
        Assert.Equal(HttpStatusCode.Accepted, first.StatusCode);
        var jobId = (await Json(first)).GetProperty("jobId").GetString();
        // The number was posted with a space. SentTo normalizes both sides through PhoneHelper, so
        // "09121112233" still matches it.
        await Until(async () => (await SentTo("09121112233")).Contains(text));
        await Until(async () => (await Json(await client.GetAsync($"/api/v1/jobs/{jobId}"))).GetProperty("status").GetString() == "succeeded");

        // This body differs from the first, but the key is the same. The API must return 200 with
        // the first jobId and duplicate set to true, and the destination "+989121112233" is
        // "09121112233" with its leading 0 replaced by +98.
        var again = await client.SendAsync(Post(new { phoneNumber = "09121112233", message = "other" }));
        var repeat = await Json(again);
        Assert.Equal((HttpStatusCode.OK, jobId, true), (again.StatusCode, repeat.GetProperty("jobId").GetString(), repeat.GetProperty("duplicate").GetBoolean()));
        Assert.Equal("+989121112233", repeat.GetProperty("destination").GetString());

        // These posts carry no Idempotency-Key. Each must fail with 400 and a code naming the
        // problem: phone missing, message missing, or the two-digit number "12".
        foreach (var (body, code) in new (object, string)[]
        {
            (new { message = text }, "phone_required"),
            (new { phoneNumber = "09121112233" }, "message_required"),
            (new { phoneNumber = "12", message = text }, "invalid_destination"),
        })
        {
            var response = await client.PostAsJsonAsync("/api/v1/sms", body);
            Assert.Equal((HttpStatusCode.BadRequest, code), (response.StatusCode, (await Json(response)).GetProperty("code").GetString()));
        }
        var unknown = await client.GetAsync("/api/v1/jobs/unknown");
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
    }
}
