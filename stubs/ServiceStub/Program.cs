// Stand-in for the vendor's desktop API and its realtime translation service, for tries and tests on
// this machine. It signs in by e-mail code (the code is printed on standard output in place of mail),
// mints translation lanes and bills usage in hero points. Billing answers unpaid: every account starts
// with 0 points, and only POST /stub/credit, which only the tests call, sets a balance. It can't
// translate speech, so its realtime socket cuts the sound it hears into turns by loudness and answers
// each turn with a text that describes it and the turn's own audio.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;

const int UnitSeconds = 30;
string[] spoken = ["zh", "zh_tw", "ja", "en", "ko", "vi", "ne", "si", "id", "ur", "hi", "th", "fr", "es", "de", "it", "pt", "ru", "tr"];
// The fast lane lacks a few languages, so that the program falls back to the expressive lane.
var lanes = new Dictionary<string, (int Tenths, string[] Languages)> { ["qwen"] = (10, spoken.Except(["ne", "si", "ur"]).ToArray()), ["gemini"] = (15, spoken) };
var codes = new ConcurrentDictionary<string, string>();
var tokens = new ConcurrentDictionary<string, string>();
var balances = new ConcurrentDictionary<string, int>();
var minted = new ConcurrentDictionary<string, Lane>();
var receipts = new Dictionary<string, object>();
var billing = new object();

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();
var api = app.MapGroup("/desktop-api");
api.MapPost("/config", () => new { heartbeat_receipts = true, unit_seconds = UnitSeconds, lanes = lanes.ToDictionary(x => x.Key, x => new { tenths_per_unit = x.Value.Tenths, languages = x.Value.Languages }) });
api.MapPost("/auth_send_code", (JsonElement body) =>
{
    var email = Text(body, "email");
    if (!email.Contains('@')) return Fail("email_invalid");
    var code = codes[email] = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
    Console.WriteLine($"mail to {email}: sign-in code {code}");
    return Results.Json(new { });
});
api.MapPost("/auth_login", (JsonElement body) =>
{
    var email = Text(body, "email");
    // A code works once.
    if (!codes.TryRemove(KeyValuePair.Create(email, Text(body, "code")))) return Fail("code_invalid");
    var token = NewToken();
    tokens[token] = email; balances.TryAdd(email, 0);
    return Results.Json(new { access_token = token });
});
api.MapPost("/auth_logout", (HttpContext c) => tokens.TryRemove(Bearer(c) ?? "", out _) ? Results.Json(new { }) : Fail("login_expired", 401));
api.MapPost("/user_get_profile", (HttpContext c) => Account(c) is { } email ? Results.Json(new { hero_points = balances[email] }) : Fail("login_expired", 401));
api.MapPost("/session/create", (HttpContext c, JsonElement body) =>
{
    if (Account(c) is not { } email) return Fail("login_expired", 401);
    string engine = Text(body, "engine"), source = Text(body, "source_lang"), target = Text(body, "target_lang");
    if (!lanes.TryGetValue(engine, out var lane) || !lane.Languages.Contains(source) || !lane.Languages.Contains(target)) return Fail("lane_unsupported");
    if (balances[email] <= 0) return Fail("points_not_enough");
    var minting = new Lane(engine, Guid.NewGuid().ToString(), source, target, DateTimeOffset.UtcNow.AddMinutes(10));
    var token = NewToken(); minted[token] = minting;
    object setup = engine == "qwen" ? new { type = "session.update", session = new { source_lang = source, target_lang = target } } : new { setup = new { source_lang = source, target_lang = target } };
    // Qwen sends its token as a bearer header, Gemini in the socket's query.
    var url = $"ws://{c.Request.Host}/realtime/{engine}" + (engine == "qwen" ? "" : "?access_token=" + token);
    return Results.Json(new { engine, lane_ref = minting.Ref, access_token = token, ws_url = url, setup_payload = setup, expires_at = minting.ExpiresAt.ToUnixTimeMilliseconds() });
});
api.MapPost("/session/heartbeat", (HttpContext c, JsonElement body) => Charge(c, body));
api.MapPost("/session/heartbeat/receipt", (HttpContext c, JsonElement body) => Charge(c, body, Text(body, "report_id")));
// Test-only: nothing in the program calls it.
app.MapPost("/stub/credit", (JsonElement body) => Results.Json(new { hero_points = balances[Text(body, "email")] = body.GetProperty("hero_points").GetInt32() }));
app.Map("/realtime/{engine}", async (HttpContext c, string engine) =>
{
    var token = engine == "qwen" ? Bearer(c) : c.Request.Query["access_token"].ToString();
    if (!c.WebSockets.IsWebSocketRequest || token is null || !minted.TryGetValue(token, out var lane) || lane.Engine != engine || lane.ExpiresAt < DateTimeOffset.UtcNow) { c.Response.StatusCode = 401; return; }
    using var ws = await c.WebSockets.AcceptWebSocketAsync();
    // The program ends a lane by aborting its socket.
    try { await Interpret(ws, lane, c.RequestAborted); } catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
});
app.Run();

string? Bearer(HttpContext c) => c.Request.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") ? h[7..] : null;
string? Account(HttpContext c) => Bearer(c) is { } token && tokens.TryGetValue(token, out var email) ? email : null;
static string Text(JsonElement body, string key) => body.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
static IResult Fail(string code, int status = 400) => Results.Json(new { error = code }, statusCode: status);

// Each lane costs ceil(seconds / unit) units at its tenths of a point a unit; the sum is rounded up to
// whole points. A report with an id is charged once, and a repeat gets its first receipt.
IResult Charge(HttpContext c, JsonElement body, string? reportId = null)
{
    if (Account(c) is not { } email) return Fail("login_expired", 401);
    lock (billing)
    {
        if (reportId is not null && receipts.TryGetValue(reportId, out var first)) return Results.Json(first);
        var units = (body.GetProperty("seconds").GetInt32() + UnitSeconds - 1) / UnitSeconds;
        var tenths = 0;
        foreach (var used in body.GetProperty("lanes").EnumerateArray())
            if (lanes.TryGetValue(Text(used, "engine"), out var lane)) tenths += units * lane.Tenths; else return Fail("lane_unsupported");
        var points = (tenths + 9) / 10;
        if (balances[email] < points) return Fail("points_not_enough");
        object receipt = new { hp_charged = points, hero_points = balances[email] -= points };
        if (reportId is not null) receipts[reportId] = receipt;
        return Results.Json(receipt);
    }
}

// Turns are runs of loud 100 ms stretches (peak of at least 1000), closed by the first quiet one.
async Task Interpret(WebSocket ws, Lane lane, CancellationToken ct)
{
    var qwen = lane.Engine == "qwen";
    var pending = new List<short>(); var turn = new List<short>(); short peak = 0;
    var setup = await Receive(ws, ct);
    if (setup is not { } first || (qwen ? Text(first, "type") != "session.update" : !first.TryGetProperty("setup", out _))) { await ws.CloseAsync(WebSocketCloseStatus.PolicyViolation, "setup expected", ct); return; }
    if (!qwen) await Send(ws, new { setupComplete = new { } }, ct);
    while (await Receive(ws, ct) is { } message)
    {
        var audio = qwen ? Text(message, "type") == "input_audio_buffer.append" ? Text(message, "audio") : ""
            : message.TryGetProperty("realtimeInput", out var input) && input.TryGetProperty("audio", out var a) ? Text(a, "data") : "";
        var bytes = Convert.FromBase64String(audio);
        for (var i = 0; i + 1 < bytes.Length; i += 2) pending.Add(BitConverter.ToInt16(bytes, i));
        // 1600 samples are 100 ms at 16 kHz.
        while (pending.Count >= 1600)
        {
            var stretch = pending.GetRange(0, 1600); pending.RemoveRange(0, 1600);
            var loudest = stretch.Max(s => Math.Abs((int)s));
            if (loudest >= 1000) { turn.AddRange(stretch); peak = (short)Math.Max(peak, Math.Min(loudest, short.MaxValue)); continue; }
            if (turn.Count == 0) continue;
            var words = string.Create(CultureInfo.InvariantCulture, $"{turn.Count / 16000.0:0.0} s, peak {peak}");
            string heard = $"[{lane.Source}] {words}", said = $"[{lane.Target}] {words}", spoken24k = Convert.ToBase64String(Resample(turn));
            turn.Clear(); peak = 0;
            if (qwen)
            {
                string item = Guid.NewGuid().ToString(), answer = Guid.NewGuid().ToString();
                await Send(ws, new { type = "conversation.item.input_audio_transcription.completed", item_id = item, transcript = heard }, ct);
                await Send(ws, new { type = "conversation.item.created", previous_item_id = item, item = new { id = answer, role = "assistant" } }, ct);
                await Send(ws, new { type = "response.audio_transcript.delta", delta = said }, ct);
                await Send(ws, new { type = "response.audio.delta", delta = spoken24k }, ct);
                await Send(ws, new { type = "response.audio_transcript.done", item_id = answer, transcript = said }, ct);
            }
            else
            {
                await Send(ws, new { serverContent = new { inputTranscription = new { text = heard } } }, ct);
                await Send(ws, new { serverContent = new { outputTranscription = new { text = said }, modelTurn = new { parts = new[] { new { inlineData = new { mimeType = "audio/pcm;rate=24000", data = spoken24k } } } } } }, ct);
                await Send(ws, new { serverContent = new { outputTranscription = new { text = "", finished = true } } }, ct);
            }
        }
    }
}

// 16 kHz to 24 kHz by linear interpolation: three samples out for every two in.
static byte[] Resample(List<short> s)
{
    var output = new byte[s.Count * 3];
    for (var j = 0; j < s.Count * 3 / 2; j++)
    {
        int i = j * 2 / 3, next = Math.Min(i + 1, s.Count - 1);
        BitConverter.TryWriteBytes(output.AsSpan(j * 2), (short)(s[i] + (s[next] - s[i]) * (j * 2 % 3) / 3));
    }
    return output;
}

static async Task<JsonElement?> Receive(WebSocket ws, CancellationToken ct)
{
    using var message = new MemoryStream(); var buffer = new byte[64 * 1024];
    WebSocketReceiveResult result;
    do { result = await ws.ReceiveAsync(buffer, ct); if (result.MessageType == WebSocketMessageType.Close) return null; message.Write(buffer, 0, result.Count); }
    while (!result.EndOfMessage);
    return JsonDocument.Parse(message.ToArray()).RootElement;
}

static Task Send(WebSocket ws, object value, CancellationToken ct) => ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(value), WebSocketMessageType.Text, true, ct);

record Lane(string Engine, string Ref, string Source, string Target, DateTimeOffset ExpiresAt);
