/*
 * Runs one live translation session. Start mints and connects a TranslationSocket, feeds captured
 * PCM into it, plays returned audio through a Speaker, and raises transcript and status events
 * through the dispatcher. Two background loops run until the life token is cancelled: one replaces
 * the socket before its mint expires, and the other reports elapsed seconds to the usage outbox.
 * Socket handlers act only while their socket is still the current one. Dispose settles usage a
 * last time, then cancels the loops and releases capture, socket and speaker.
 */
using System.Diagnostics;
using System.Windows.Threading;

namespace DrataNex;

/// One live conversation: capture, playback, transport, renewal and settlement.
public sealed class ListeningSession : IDisposable
{
    /// <summary>
    /// Number of new sockets a single Reconnect call tries before giving up.
    /// </summary>
    private const int MaxConnectAttempts = 3;
    private readonly DesktopApi api;
    private readonly UsageOutbox outbox;
    private readonly Dispatcher dispatcher;
    /// <summary>
    /// Cancelled only by Dispose; it ends both loops, pending delays and any connect in progress.
    /// </summary>
    private readonly CancellationTokenSource life = new();
    /// <summary>
    /// Single permit taken with zero wait in Reconnect, so a call arriving while another runs
    /// returns at once instead of queuing.
    /// </summary>
    private readonly SemaphoreSlim connectionGate = new(1, 1);
    private readonly Stopwatch clock = new();
    private readonly string sessionRef = Guid.NewGuid().ToString();
    private CaptureHost? capture;
    private Speaker? speaker;
    private TranslationSocket? socket;
    private string token = "", engine = "", source = "", target = "";
    private string sourceText = "", targetText = "";
    /// <summary>
    /// Seconds already handed to the outbox, so each Settle sends only the new difference.
    /// </summary>
    private int reportedSeconds;
    private bool disposed;

    public event Action<string>? Status;
    public event Action<string>? Warning;
    public event Action<Exception>? Failed;
    public event Action<string, string, bool>? Transcript;
    public event Action<Receipt>? Charged;

    public ListeningSession(DesktopApi api, UsageOutbox outbox, Dispatcher dispatcher)
    {
        this.api = api;
        this.outbox = outbox;
        this.dispatcher = dispatcher;
    }

    /// <summary>
    /// Posts to the dispatcher thread and skips the action if the session has been disposed by the
    /// time it runs.
    /// </summary>
    private void UI(Action action) => dispatcher.BeginInvoke(() => { if (!disposed) action(); });

    public float Volume { set { if (speaker != null) speaker.Volume = value; } }

    public async Task Start(string userToken, string selectedEngine, string from, string to, string captureTarget)
    {
        token = userToken; engine = selectedEngine; source = from; target = to;
        try
        {
            Status?.Invoke(L.T("status_starting"));
            speaker = new Speaker();
            var first = await NewSocket(life.Token);
            life.Token.ThrowIfCancellationRequested();
            socket = first;
            capture = new CaptureHost();
            // Reads the socket field on every chunk, so after a swap audio goes to the
            // replacement.
            capture.Audio += pcm => socket?.Send(pcm);
            capture.Warning += text => UI(() => Warning?.Invoke(text));
            capture.Failed += error => UI(() => Failed?.Invoke(error));
            capture.Start(captureTarget, life.Token);
            clock.Start();
            Status?.Invoke(L.T("status_live"));
            _ = HeartbeatLoop();
            _ = RenewalLoop();
        }
        catch { Dispose(); throw; }
    }

    private async Task<TranslationSocket> NewSocket(CancellationToken ct)
    {
        var mint = await api.Create(token, engine, source, target, ct);
        ct.ThrowIfCancellationRequested();
        var next = new TranslationSocket(mint);
        // Each handler compares against the socket field, so late events from a replaced socket
        // are ignored.
        next.Audio += pcm => { if (ReferenceEquals(socket, next)) speaker?.Enqueue(pcm); };
        next.Source += (text, final) => UI(() =>
        {
            if (!ReferenceEquals(socket, next)) return;
            // A final source fragment replaces the accumulated text; a non-final one is appended.
            sourceText = final ? text : sourceText + text;
            Transcript?.Invoke(sourceText, targetText, false);
        });
        next.TargetSnapshot += text => UI(() =>
        {
            if (!ReferenceEquals(socket, next)) return;
            targetText = text;
            Transcript?.Invoke(sourceText, targetText, false);
        });
        next.Target += (text, final) => UI(() =>
        {
            if (!ReferenceEquals(socket, next)) return;
            targetText = final ? text : targetText + text;
            Transcript?.Invoke(sourceText, targetText, final);
            // Clearing after a final target starts the next turn from empty text.
            if (final) { sourceText = ""; targetText = ""; }
        });
        next.GoAway += () => { if (ReferenceEquals(socket, next)) _ = Reconnect(true); };
        next.Failed += error =>
        {
            LocalStore.Log("socket_failed", error.GetType().Name);
            if (ReferenceEquals(socket, next)) _ = Reconnect(false);
        };
        // A socket that fails to connect or is cancelled is disposed here and never handed back.
        try { await next.Connect(ct); ct.ThrowIfCancellationRequested(); return next; }
        catch { next.Dispose(); throw; }
    }

    // Renewal and failure reconnects run one at a time; the current transport is kept until a
    // replacement is connected, and stays in use after failed attempts while it is still ready.
    private async Task Reconnect(bool renewal)
    {
        if (disposed) return;
        try
        {
            if (!await connectionGate.WaitAsync(0, life.Token)) return;
            try
            {
                Exception? last = null;
                for (var attempt = 1; attempt <= MaxConnectAttempts; attempt++)
                {
                    var displayedAttempt = attempt;
                    if (!renewal) UI(() => Status?.Invoke(L.T("status_reconnecting", displayedAttempt)));
                    try
                    {
                        // Renewals try the first attempt at once; later and failure attempts wait
                        // 1.5 s times the attempt number, so 1.5, 3 and 4.5 seconds.
                        if (attempt > 1 || !renewal)
                            await Task.Delay(TimeSpan.FromSeconds(1.5 * attempt), life.Token);
                        var next = await NewSocket(life.Token);
                        life.Token.ThrowIfCancellationRequested();
                        // Queued before the swap so the old socket's partial transcript is sealed
                        // as final.
                        UI(FinishOpenTurn);
                        var old = socket;
                        socket = next;
                        // The old socket is disposed only after the replacement is current, so its
                        // handlers already ignore anything it still raises.
                        old?.Dispose();
                        // Dispose may have run since the check above; the replacement then goes too.
                        if (disposed) { next.Dispose(); return; }
                        UI(() => Status?.Invoke(L.T("status_live")));
                        return;
                    }
                    catch (OperationCanceledException) { return; }
                    catch (Exception error) { last = error; }
                }
                // After every attempt fails, a still-ready socket is kept with a warning;
                // otherwise the session reports Failed with the last error.
                if (socket?.IsReady == true)
                    UI(() => Warning?.Invoke(L.T("renewal_retry")));
                else
                    UI(() => Failed?.Invoke(last ?? new Exception(L.T("capture_failed"))));
            }
            finally { connectionGate.Release(); }
        }
        catch (OperationCanceledException) { }
    }

    private async Task RenewalLoop()
    {
        try
        {
            while (!life.IsCancellationRequested)
            {
                var expires = socket?.Mint.ExpiresAt;
                var remain = expires is { } value ? value - DateTimeOffset.UtcNow : (TimeSpan?)null;
                // Waits until 90 s before expiry, clamped to 15–510 s: 600 s left gives 510, 60 s
                // left gives 15, and an unknown expiry counts as 600.
                await Task.Delay(TimeSpan.FromSeconds(Math.Clamp((remain?.TotalSeconds ?? 600) - 90, 15, 510)), life.Token);
                await Reconnect(true);
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task HeartbeatLoop()
    {
        try
        {
            while (!life.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(15), life.Token);
                // Settle runs on the dispatcher thread every 15 seconds.
                UI(Settle);
            }
        }
        catch (OperationCanceledException) { }
    }

    private void Settle()
    {
        // Nothing is billed without a minted socket or once the clock has stopped.
        var mint = socket?.Mint; if (mint == null || !clock.IsRunning) return;
        var seconds = (int)clock.Elapsed.TotalSeconds;
        // With 47 elapsed seconds and 30 already reported, 17 seconds are enqueued; fractions wait
        // for the next call.
        var delta = seconds - reportedSeconds;
        if (delta <= 0) return;
        reportedSeconds = seconds;
        outbox.Enqueue(token, sessionRef, delta, new LaneUsage(mint.LaneRef, mint.Engine, "inbound"), (receipt, error) =>
        {
            if (disposed) return;
            if (receipt != null) Charged?.Invoke(receipt);
            // Only these two error codes end the session; other errors are left to the outbox.
            if (error is ApiFailure { Code: "points_not_enough" or "login_expired" } failure)
                Failed?.Invoke(failure);
        });
    }

    /// Seal the last uninterrupted target even if its model turn never emitted a finished marker.
    public void FinishOpenTurn()
    {
        if (disposed) return;
        // An empty target emits nothing, yet both buffers are still cleared.
        if (targetText.Length > 0) Transcript?.Invoke(sourceText, targetText, true);
        sourceText = "";
        targetText = "";
    }

    public void Dispose()
    {
        if (disposed) return;
        // Runs before disposed is set and the clock stops, so the final seconds are still
        // enqueued.
        Settle();
        disposed = true;
        clock.Stop();
        life.Cancel();
        capture?.Dispose(); capture = null;
        socket?.Dispose(); socket = null;
        speaker?.Dispose(); speaker = null;
    }
}
