/*
 * Three independent helpers. UsageOutbox splits usage time into reports, keeps them in a queue
 * that is persisted locally, and sends them one at a time through api.Heartbeat, calling back per
 * report. MeetingRecord writes a meeting transcript to a text file under Documents.
 * TranslationSocket connects to a streaming translation WebSocket for either the "qwen" engine or
 * the Gemini-style protocol. It pumps microphone audio out through a bounded channel and turns
 * incoming JSON into audio and transcript events. Connect must finish before Send forwards
 * anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace DrataNex;

public sealed class UsageOutbox
{
    DesktopApi api;
    readonly List<UsageReport> pending;
    readonly Dictionary<string, Action<Receipt, Exception>> callbacks = new();
    bool draining;
    /// <summary>
    /// Reloads persisted reports on start and starts empty when nothing was read. Callbacks are not
    /// persisted, so reloaded reports are still sent but trigger no callback.
    /// </summary>
    public UsageOutbox(DesktopApi api) { this.api = api; pending = LocalStore.Read<List<UsageReport>>("usage.dpapi", true) ?? []; }
    public event Action<Exception>? StorageFailed;
    void Save()
    {
        // Only Reliable reports survive a restart. A write failure is logged and raised through
        // StorageFailed rather than thrown to the caller.
        try { LocalStore.Write("usage.dpapi", pending.Where(x => x.Reliable).ToList(), true); }
        catch (Exception e) { LocalStore.Log("usage_save_failed", e.GetType().Name); StorageFailed?.Invoke(e); }
    }
    public void Enqueue(string token, string session, int seconds, LaneUsage lane, Action<Receipt, Exception> callback)
    {
        // With seconds at zero or below, no report is added, the callback never runs, and the
        // queue is still saved and resumed.
        while (seconds > 0)
        {
            // 300 seconds becomes chunks of 120, 120 and 60. Each chunk gets its own Id and shares
            // the same callback, so the callback fires once per chunk.
            int chunk = Math.Min(120, seconds); seconds -= chunk;
            var report = new UsageReport(Guid.NewGuid().ToString(), token, session, chunk, [lane], api.SupportsReceipts);
            pending.Add(report); callbacks[report.Id] = callback;
        }
        Save(); Resume();
    }
    public async void Resume()
    {
        // The draining flag keeps a single loop running; calls made while it awaits a heartbeat
        // return at once and their reports are picked up by that loop.
        if (draining) return;
        draining = true;
        try
        {
            while (pending.Count > 0)
            {
                var report = pending[0];
                // A Reliable report at the head blocks the entire queue while receipts are
                // unsupported, and it waits there until a later Resume.
                if (report.Reliable && !api.SupportsReceipts) break;
                Receipt? receipt = null; Exception? terminal = null;
                try { receipt = await api.Heartbeat(report); }
                catch (Exception e) when (e is ApiFailure { Code: "points_not_enough" or "login_expired" }) { terminal = e; }
                catch (Exception) when (report.Reliable) { LocalStore.Log("heartbeat_retry_pending", report.Id); await Task.Delay(5000); continue; }
                catch (Exception e) { terminal = e; }
                // Reached only after success or a terminal error, so retried reports are never
                // removed here.
                pending.RemoveAt(0);
                if (terminal is ApiFailure)
                {
                    // After an ApiFailure, the session's remaining reports are dropped along with
                    // their callbacks, so they are never sent or answered.
                    foreach (var dependent in pending.Where(x => x.SessionRef == report.SessionRef).ToList()) callbacks.Remove(dependent.Id);
                    pending.RemoveAll(x => x.SessionRef == report.SessionRef);
                }
                // Save runs before the callback, so the queue on disk already reflects the
                // removal. The callback gets either a receipt with a null error or an error with a
                // null receipt.
                Save(); if (callbacks.Remove(report.Id, out var callback)) callback(receipt!, terminal!);
            }
        }
        finally { draining = false; }
    }
}

public sealed class MeetingRecord : IDisposable
{
    StreamWriter? writer;
    readonly string header;
    readonly string name;
    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DrataNex");
    /// <summary>
    /// The file name is fixed here to the millisecond, so one record maps to one file.
    /// </summary>
    public MeetingRecord(string mine, string theirs, string lane) { header = $"DrataNex — {mine} ⇄ {theirs} · {lane}\n{DateTime.Now:f}\n"; name = $"{DateTime.Now:yyyy-MM-dd HH-mm-ss-fff} {mine}-{theirs}.txt"; }
    public void Append(string source, string target)
    {
        // Skips the entry only when both texts are empty or whitespace together.
        if (string.IsNullOrWhiteSpace(source + target)) return;
        Directory.CreateDirectory(Folder);
        // The file is created on the first real entry, overwriting any same-named file. It uses
        // UTF-8 without a BOM, and AutoFlush puts each entry on disk immediately.
        if (writer is null) { writer = new(Path.Combine(Folder, name), false, new UTF8Encoding(false)) { AutoFlush = true }; writer.WriteLine(header); }
        // The target text is written before the source text in each entry.
        writer.WriteLine($"[{DateTime.Now:T}] {L.T("them")}\n{target}\n{source}\n");
    }
    public void Dispose() { writer?.Dispose(); writer = null; }
}

public sealed class TranslationSocket : IDisposable
{
    readonly ClientWebSocket ws = new();
    readonly CancellationTokenSource life = new();
    readonly TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly Channel<byte[]> audio;
    bool closed;
    readonly QwenTranscriptState qwenText = new();
    readonly GeminiTranscriptState geminiText = new();
    public event Action<byte[]>? Audio;
    public event Action<string, bool>? Source, Target;
    public event Action<string>? TargetSnapshot;
    public event Action? GoAway;
    public event Action<Exception>? Failed;
    public Mint Mint { get; }
    public bool IsReady { get; private set; }
    /// <summary>
    /// At most 100 chunks are buffered; once full, the oldest chunks are discarded, so a slow
    /// socket loses audio instead of building delay.
    /// </summary>
    public TranslationSocket(Mint mint) { Mint = mint; audio = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(100) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true }); }
    public async Task Connect(CancellationToken ct)
    {
        using var opened = CancellationTokenSource.CreateLinkedTokenSource(ct, life.Token);
        // Headers must be set before ConnectAsync; only the qwen engine sends the bearer token
        // this way.
        if (Mint.Engine == "qwen") ws.Options.SetRequestHeader("Authorization", "Bearer " + Mint.AccessToken);
        await ws.ConnectAsync(Mint.WsUrl, opened.Token);
        await SendJson(Mint.Setup, opened.Token);
        // Qwen counts as ready once setup is sent, while the other engine waits for setupComplete
        // in HandleGemini.
        if (Mint.Engine == "qwen") { IsReady = true; ready.TrySetResult(); }
        // Both loops run unawaited and report errors only through Fail.
        _ = Receive(); _ = SendAudio();
        // Throws a TimeoutException after 25 seconds, or rethrows the error Fail stored in ready.
        await ready.Task.WaitAsync(TimeSpan.FromSeconds(25), ct);
        // Catches a failure that landed after readiness was already signalled.
        if (!IsReady) throw new WebSocketException("Connection closed during setup");
    }
    /// <summary>
    /// Audio sent before readiness or after close is silently dropped.
    /// </summary>
    public void Send(byte[] pcm) { if (IsReady && !closed) audio.Writer.TryWrite(pcm); }
    async Task SendJson(object value, CancellationToken ct) => await ws.SendAsync(new ArraySegment<byte>(JsonSerializer.SerializeToUtf8Bytes(value)), WebSocketMessageType.Text, true, ct);
    async Task SendAudio()
    {
        // The single reader base64-encodes each chunk and wraps it in the envelope of the active
        // engine.
        try { await foreach (var pcm in audio.Reader.ReadAllAsync(life.Token)) { string encoded = Convert.ToBase64String(pcm); if (Mint.Engine == "qwen") await SendJson(new { event_id = Guid.NewGuid().ToString(), type = "input_audio_buffer.append", audio = encoded }, life.Token); else await SendJson(new { realtimeInput = new { audio = new { data = encoded, mimeType = "audio/pcm;rate=16000" } } }, life.Token); } }
        catch (Exception e) { Fail(e); }
    }
    async Task Receive()
    {
        try
        {
            var bytes = new byte[64 * 1024];
            while (!life.IsCancellationRequested)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult result;
                // Frames are accumulated until EndOfMessage. A Close frame is turned into an
                // exception so the session fails through Fail.
                do { result = await ws.ReceiveAsync(new ArraySegment<byte>(bytes), life.Token); if (result.MessageType == WebSocketMessageType.Close) throw new WebSocketException($"Translation connection closed ({ws.CloseStatus})"); message.Write(bytes, 0, result.Count); }
                while (!result.EndOfMessage);
                // A message that is not valid JSON also ends the session through Fail.
                using var document = JsonDocument.Parse(message.ToArray());
                if (Mint.Engine == "qwen") HandleQwen(document.RootElement); else HandleGemini(document.RootElement);
            }
        }
        catch (Exception e) { Fail(e); }
    }
    void HandleGemini(JsonElement root)
    {
        if (root.TryGetProperty("goAway", out _)) { GoAway?.Invoke(); return; }
        if (root.TryGetProperty("setupComplete", out _)) { IsReady = true; ready.TrySetResult(); return; }
        // The throw leaves Receive and reaches Fail.
        if (root.TryGetProperty("error", out _)) throw new WebSocketException("Gemini rejected the translation session");
        double now = Environment.TickCount64 / 1000.0;
        // A message without serverContent still goes through Accept with null content and the
        // current time, and any resulting update is delivered.
        if (!root.TryGetProperty("serverContent", out var content)) { Deliver(geminiText.Accept(null, now)); return; }
        Deliver(geminiText.Accept(content, now));
        if (content.TryGetProperty("modelTurn", out var turn) && turn.TryGetProperty("parts", out var parts)) foreach (var part in parts.EnumerateArray()) if (part.TryGetProperty("inlineData", out var inline) && inline.TryGetProperty("data", out var data)) Audio?.Invoke(Convert.FromBase64String(data.GetString()!));
    }
    void Deliver(GeminiTextUpdate update)
    {
        // A final target first emits its final source, or an empty string when there is none.
        if (update.FinalTarget is not null) { Source?.Invoke(update.FinalSource ?? "", true); Target?.Invoke(update.FinalTarget, true); }
        if (update.SourceSnapshot is not null) Source?.Invoke(update.SourceSnapshot, true);
        if (update.TargetSnapshot is not null) TargetSnapshot?.Invoke(update.TargetSnapshot);
    }
    void HandleQwen(JsonElement root)
    {
        switch (Text(root, "type"))
        {
            // Audio deltas bypass the transcript state entirely.
            case "response.audio.delta": Audio?.Invoke(Convert.FromBase64String(Text(root, "delta"))); return;
            case "error": throw new WebSocketException("Qwen rejected the translation session");
        }
        var update = qwenText.Accept(root);
        if (update.SourceSnapshot is not null) Source?.Invoke(update.SourceSnapshot, true);
        if (update.TargetSnapshot is not null) TargetSnapshot?.Invoke(update.TargetSnapshot);
        if (update.TargetDelta is not null) Target?.Invoke(update.TargetDelta, false);
        if (update.TargetFinal is not null) Target?.Invoke(update.TargetFinal, true);
    }
    /// <summary>
    /// Returns an empty string when the key is missing or null.
    /// </summary>
    static string Text(JsonElement element, string key) => element.TryGetProperty(key, out var value) ? value.GetString() ?? "" : "";
    /// <summary>
    /// Runs once. It fails any Connect still waiting, raises Failed, then tears the socket down.
    /// </summary>
    void Fail(Exception e) { if (closed) return; IsReady = false; ready.TrySetException(e); Failed?.Invoke(e); Dispose(); }
    /// <summary>
    /// Idempotent. Cancelling life ends both loops, and completing the writer makes later TryWrite
    /// calls fail.
    /// </summary>
    public void Dispose() { if (closed) return; closed = true; IsReady = false; life.Cancel(); audio.Writer.TryComplete(); ws.Abort(); ws.Dispose(); }
}
