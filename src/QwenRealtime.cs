/*
 * Turns a stream of realtime JSON events into text updates. Input-transcription events build a
 * source snapshot for each item, kept in arrival order, while response events produce target
 * snapshots, deltas or a final target. A final target joins the pending source items up to the
 * assistant item's recorded predecessor, then removes them and marks them settled so later events
 * for them are ignored. The state depends on seeing events in the order they arrive.
 */
using System.Text.Json;

namespace DrataNex;

/// <summary>
/// Only the fields a given event produced are set, so an update with every field null means nothing
/// changed.
/// </summary>
public sealed record QwenTextUpdate(string? SourceSnapshot = null, string? TargetSnapshot = null, string? TargetDelta = null, string? TargetFinal = null);

public sealed class QwenTranscriptState
{
    /// <summary>
    /// Stands in for a missing item_id and is never settled, so a later transcription without an id
    /// can start a new pending item.
    /// </summary>
    private const string Anonymous = "_legacy_source";
    private readonly Dictionary<string, string> sources = new();
    private readonly List<string> order = new();
    private readonly HashSet<string> settled = new();
    /// <summary>
    /// Maps an assistant item id to the input item that preceded it, and serves as the cutoff for
    /// which sources a final target closes.
    /// </summary>
    private readonly Dictionary<string, string> previous = new();

    /// <summary>
    /// Returns "" when the property is absent or not a string.
    /// </summary>
    private static string Text(JsonElement element, string key) =>
        element.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

    /// <summary>
    /// Joins the stored texts with spaces in the given order, so every id passed must still be
    /// present in sources.
    /// </summary>
    private string Joined(IEnumerable<string> ids) => string.Join(" ", ids.Select(id => sources[id]));

    public QwenTextUpdate Accept(JsonElement payload)
    {
        switch (Text(payload, "type"))
        {
            case "conversation.item.created":
            {
                // Keep the optional boundary only when present.
                if (payload.TryGetProperty("item", out var item) && Text(item, "role") == "assistant" &&
                    Text(item, "id") is { Length: > 0 } itemID && Text(payload, "previous_item_id") is { Length: > 0 } input)
                    previous[itemID] = input;
                break;
            }
            case "conversation.item.input_audio_transcription.text":
            case "conversation.item.input_audio_transcription.completed":
            case "conversation.item.input_audio_transcription.delta":
            {
                // Never let a missing item_id become an empty key.
                var id = Text(payload, "item_id");
                if (id.Length == 0) id = Anonymous;
                if (settled.Contains(id)) break;
                // A completed event replaces the stored text with its transcript, a delta appends
                // to it (stored "hel" plus delta "lo" gives "hello"), and a text event combines
                // text with stash.
                var snapshot = payload.GetProperty("type").GetString()!.EndsWith(".completed")
                    ? Text(payload, "transcript")
                    : payload.GetProperty("type").GetString()!.EndsWith(".delta")
                    ? sources.GetValueOrDefault(id, "") + Text(payload, "delta")
                    : Text(payload, "text") + Text(payload, "stash");
                // An empty snapshot is dropped so it neither opens a pending item nor produces an
                // update.
                if (snapshot.Length == 0) break;
                if (!sources.ContainsKey(id)) order.Add(id);
                sources[id] = snapshot;
                // Reports the joined text of all pending items, not just the one that changed.
                return new QwenTextUpdate(SourceSnapshot: Joined(order));
            }
            case "response.audio_transcript.text":
            case "response.text.text":
                return new QwenTextUpdate(TargetSnapshot: Text(payload, "text") + Text(payload, "stash"));
            case "response.audio_transcript.delta":
            case "response.text.delta":
                return new QwenTextUpdate(TargetDelta: Text(payload, "delta"));
            case "response.audio_transcript.done":
            case "response.text.done":
            {
                var target = Text(payload, "transcript");
                if (target.Length == 0) target = Text(payload, "text");
                if (target.Length == 0) break;
                var eventItemID = Text(payload, "item_id");
                // With order [a, b, c] and this item's predecessor b, IndexOf gives 1 and only a
                // and b are finalized, leaving c pending. With no mapping, or a predecessor no
                // longer pending (-1), every pending item is finalized.
                var sourceCutoff = previous.TryGetValue(eventItemID, out var predecessor) ? order.IndexOf(predecessor) : -1;
                var finalized = sourceCutoff < 0 ? order.ToArray() : order.Take(sourceCutoff + 1).ToArray();
                // Null when nothing was pending, so the update carries only the target.
                var source = finalized.Length == 0 ? null : Joined(finalized);
                foreach (var id in finalized)
                {
                    sources.Remove(id);
                    if (id != Anonymous) settled.Add(id);
                    order.Remove(id);
                }
                // The mapping is dropped whether or not it was used, so a repeated done event for
                // the same item finalizes everything pending.
                previous.Remove(eventItemID);
                return new QwenTextUpdate(SourceSnapshot: source, TargetFinal: target);
            }
        }
        return new QwenTextUpdate();
    }
}
