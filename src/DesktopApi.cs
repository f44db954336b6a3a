/*
 * Client for a JSON HTTP service. Post sends a JSON body, with an optional bearer token, to the
 * desktop base or the phone base, and returns a cloned root element. Error responses become
 * ApiFailure carrying a short code. LoadConfig, Create and Heartbeat are built on Post. An
 * environment variable can override the desktop base.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DrataNex;
/// <summary>
/// Code holds the error string that Post derived from the response.
/// </summary>
public sealed class ApiFailure(string code) : Exception(code) { public string Code { get; } = code; }
public sealed record LaneUsage([property: JsonPropertyName("lane_ref")] string LaneRef, [property: JsonPropertyName("engine")] string Engine, [property: JsonPropertyName("direction")] string Direction = "inbound");
public sealed record Mint(string Engine, string LaneRef, string AccessToken, Uri WsUrl, JsonElement Setup, DateTimeOffset ExpiresAt);
public sealed record Receipt(int Charged, int Balance);

public sealed class DesktopApi
{
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(25) };
    /// <summary>
    /// The trailing slash is trimmed so that Post's "/" + path yields a single slash.
    /// </summary>
    private readonly string desktop = (Environment.GetEnvironmentVariable("DRATANEX_DESKTOP_API") ?? "https://api.vendor.example/desktop-api").TrimEnd('/');
    public bool SupportsReceipts { get; private set; }
    public JsonElement Config { get; private set; }

    public async Task<JsonElement> Post(string path, object body, string? token = null, CancellationToken ct = default, bool phone = false)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, (phone ? "https://api.vendor.example/api" : desktop) + "/" + path);
        request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        if (!string.IsNullOrEmpty(token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await http.SendAsync(request, ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            // Status codes 401 and 403 always map to login_expired, whatever the body says.
            if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden) throw new ApiFailure("login_expired");
            // The fallback code is the body's first word, so "quota_exceeded for user" gives
            // "quota_exceeded". A JSON object with a string "error" property replaces it, and an
            // empty body gives an empty code.
            var code = text.Trim().Split(' ')[0];
            try { var parsed = JsonDocument.Parse(text).RootElement; if (parsed.ValueKind == JsonValueKind.Object && parsed.TryGetProperty("error", out parsed) && parsed.ValueKind == JsonValueKind.String) code = parsed.GetString()!; } catch (JsonException) { }
            throw new ApiFailure(code);
        }
        // An empty success body is treated as an empty object.
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
        // Clone lets the element outlive the disposed document.
        return doc.RootElement.Clone();
    }

    public async Task LoadConfig(CancellationToken ct = default)
    {
        Config = await Post("config", new { }, null, ct);
        // The flag defaults to false when it is absent. A value that is not a boolean throws.
        SupportsReceipts = Config.TryGetProperty("heartbeat_receipts", out var v) && v.GetBoolean();
    }

    public async Task<Mint> Create(string token, string engine, string source, string target, CancellationToken ct)
    {
        var j = await Post("session/create", new { engine, source_lang = source, target_lang = target, direction = "inbound" }, token, ct);
        // The expires_at value is read as milliseconds since the Unix epoch.
        return new(j.GetProperty("engine").GetString()!, j.GetProperty("lane_ref").GetString()!, j.GetProperty("access_token").GetString()!, new Uri(j.GetProperty("ws_url").GetString()!), j.GetProperty("setup_payload").Clone(), DateTimeOffset.FromUnixTimeMilliseconds(j.GetProperty("expires_at").GetInt64()));
    }

    public async Task<Receipt> Heartbeat(UsageReport report)
    {
        var body = new Dictionary<string, object?> { ["session_ref"] = report.SessionRef, ["seconds"] = report.Seconds, ["platform"] = "windows", ["lanes"] = report.Lanes };
        // report_id is sent only on the receipt endpoint, with Reliable choosing both the path and
        // this field.
        if (report.Reliable) body["report_id"] = report.Id;
        var j = await Post(report.Reliable ? "session/heartbeat/receipt" : "session/heartbeat", body, report.Token);
        // Both hp_charged and hero_points must be present as integers, or this throws. No
        // cancellation token is passed, so only the 25 s timeout limits the call.
        return new(j.GetProperty("hp_charged").GetInt32(), j.GetProperty("hero_points").GetInt32());
    }
}
