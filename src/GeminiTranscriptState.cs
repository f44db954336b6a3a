/*
 * Collects streamed input and output transcription fragments from JSON messages into one source
 * string and one target string per turn, and decides when that turn closes. Accept is called for
 * each message with the current time in seconds. It appends any text, tracks idle signals and
 * timestamps, and returns a GeminiTextUpdate that holds either running snapshots or a closed
 * source/target pair. Close and Reset clear the shared fields between turns.
 */
using System.Text.Json;

namespace DrataNex;

public sealed record GeminiTextUpdate(string? SourceSnapshot = null, string? TargetSnapshot = null, string? FinalSource = null, string? FinalTarget = null);

/// Per-turn source/target transcript alignment.
public sealed class GeminiTranscriptState
{
    public const double LongTurnSeconds = 12.0;
    public const double StaleSeconds = 4.0;
    private static readonly char[] SentenceEnds = ['。', '．', '.', '!', '?', '！', '？', '…'];
    /// <summary>
    /// Yields "" when "text" is missing or is not a JSON string, so such fragments count as empty.
    /// </summary>
    private static string Text(JsonElement o) => o.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() ?? "" : "";
    private string source = "";
    private string target = "";
    private bool sourceIdle;
    /// <summary>
    /// Counts consecutive output messages with empty text; any new input or output text sets it
    /// back to zero.
    /// </summary>
    private int targetIdleCount;
    /// <summary>
    /// Time of the first text in the current turn, kept by ??= until Reset; lastTextAt moves on
    /// every fragment.
    /// </summary>
    private double? openedAt;
    private double lastTextAt;

    public GeminiTextUpdate Accept(JsonElement? content, double now)
    {
        string? sourceSnapshot = null, targetSnapshot = null;
        var finished = false;
        if (content is { } message && message.ValueKind == JsonValueKind.Object)
        {
            if (message.TryGetProperty("inputTranscription", out var input))
            {
                var inputText = Text(input);
                if (inputText.Length > 0)
                {
                    source += inputText;
                    sourceIdle = false;
                    targetIdleCount = 0;
                    Opened(now);
                    sourceSnapshot = source;
                }
                else sourceIdle = true;
            }
            if (message.TryGetProperty("outputTranscription", out var output))
            {
                var outputText = Text(output);
                if (outputText.Length > 0)
                {
                    target += outputText;
                    targetIdleCount = 0;
                    Opened(now);
                    targetSnapshot = target;
                }
                else targetIdleCount++;
                finished = output.TryGetProperty("finished", out var done) && done.ValueKind == JsonValueKind.True;
            }
        }
        // The turn counts as caught up once the input side has sent an empty fragment and at least
        // one empty output fragment has followed.
        var sourceCaughtUp = sourceIdle && targetIdleCount > 0;
        var stale = now - lastTextAt >= StaleSeconds;
        if (target.Length == 0)
        {
            // Source text with no translation is dropped after two empty output fragments while
            // the input is idle, or once no text has arrived for StaleSeconds; the empty
            // SourceSnapshot tells the caller to clear it.
            if (source.Length > 0 && ((sourceIdle && targetIdleCount >= 2) | stale))
            {
                Reset();
                return new GeminiTextUpdate(SourceSnapshot: "");
            }
            return new GeminiTextUpdate(sourceSnapshot, targetSnapshot);
        }
        if (finished || sourceCaughtUp || stale) return Close(source, "", now);
        // A turn running past LongTurnSeconds is split once the target ends in sentence
        // punctuation: source "Hi. How are" closes as "Hi." and carries " How are" into the next
        // turn.
        if (openedAt is { } opened && now - opened >= LongTurnSeconds && Array.IndexOf(SentenceEnds, target[^1]) >= 0)
        {
            var cut = source.LastIndexOfAny(SentenceEnds);
            if (cut < 0) return Close(source, "", now);
            return Close(source[..(cut + 1)], source[(cut + 1)..], now);
        }
        return new GeminiTextUpdate(sourceSnapshot, targetSnapshot);
    }

    private void Opened(double now)
    {
        openedAt ??= now;
        lastTextAt = now;
    }

    private GeminiTextUpdate Close(string closing, string carry, double now)
    {
        var target = this.target;
        Reset();
        if (carry.Length == 0) return new GeminiTextUpdate(FinalSource: closing, FinalTarget: target);
        // Carried text opens a new turn at once, with both timers restarted from now.
        source = carry;
        openedAt = now;
        lastTextAt = now;
        return new GeminiTextUpdate(SourceSnapshot: carry, FinalSource: closing, FinalTarget: target);
    }

    private void Reset()
    {
        source = "";
        target = "";
        sourceIdle = false;
        targetIdleCount = 0;
        openedAt = null;
    }
}
