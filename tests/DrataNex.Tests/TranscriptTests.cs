/*
 * Feeds hand-written JSON events to GeminiTranscriptState and QwenTranscriptState and checks what
 * each Accept call hands back. Gemini calls pass a clock value with each event, or null for a tick
 * with no event. Qwen calls take the raw event alone. The assembly attribute turns off parallel
 * runs for every test in this assembly.
 */
using System.Text.Json;
using DrataNex;
using Xunit;

// L.Current is shared by every test, so none run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DrataNex.Tests;

public class TranscriptTests
{
    static JsonElement J(string json) => JsonDocument.Parse(json).RootElement;
    /// <summary>
    /// With $$$, single braces stay literal JSON, and only the {{{...}}} parts are filled in.
    /// </summary>
    static JsonElement Input(string text) => J($$$"""{"inputTranscription":{"text":"{{{text}}}"}}""");
    static JsonElement Output(string text, bool finished = false) => J($$$"""{"outputTranscription":{"text":"{{{text}}}","finished":{{{(finished ? "true" : "false")}}}}}""");

    [Fact]
    public void GeminiTurnClosesOnFinishedOnCatchUpAndWhenStale()
    {
        var state = new GeminiTranscriptState();
        Assert.Equal("A.", state.Accept(Input("A."), 0).SourceSnapshot);
        Assert.Equal("X.", state.Accept(Output("X."), 0).TargetSnapshot);
        var finished = state.Accept(Output("", true), 1);
        Assert.Equal(("A.", "X."), (finished.FinalSource, finished.FinalTarget));

        state.Accept(Input("B"), 2); state.Accept(Output("Y"), 2);
        // An empty input does not close the turn, but the empty output that follows does, handing
        // back B and Y.
        Assert.Null(state.Accept(Input(""), 3).FinalTarget);
        var caughtUp = state.Accept(Output(""), 3);
        Assert.Equal(("B", "Y"), (caughtUp.FinalSource, caughtUp.FinalTarget));

        state.Accept(Input("C"), 10); state.Accept(Output("Z"), 10);
        // The turn's last events came at 10, so at 13.9 it stays open and at 14 it closes as
        // stale.
        Assert.Null(state.Accept(null, 13.9).FinalTarget);
        Assert.Equal("Z", state.Accept(null, 14).FinalTarget);
    }

    [Fact]
    public void GeminiClearsSourceThatNeverGotATranslation()
    {
        var state = new GeminiTranscriptState();
        state.Accept(Input("lost"), 0);
        // Four after the lone input, with no translation yet, the source is dropped rather than
        // closed.
        Assert.Equal("", state.Accept(null, 4).SourceSnapshot);
        state.Accept(Input("idle"), 5); state.Accept(Input(""), 5); state.Accept(Output(""), 5);
        Assert.Equal("", state.Accept(Output(""), 5).SourceSnapshot);
        // Nothing of either is left to close with the next translation.
        state.Accept(Output("T"), 6);
        Assert.Equal("", state.Accept(Output("", true), 6).FinalSource);
    }

    [Fact]
    public void GeminiSplitsALongTurnAtASentenceEnd()
    {
        var state = new GeminiTranscriptState();
        state.Accept(Input("A. B"), 0);
        // Neither output closes the turn, though it began 11 and 12 earlier. The sentence end "."
        // does close it, keeping " B" as the open source.
        Assert.Null(state.Accept(Output("X"), 11).FinalTarget);
        Assert.Null(state.Accept(Output(" Y"), 12).FinalTarget);
        var split = state.Accept(Output("."), 12);
        Assert.Equal(("A.", "X Y.", " B"), (split.FinalSource, split.FinalTarget, split.SourceSnapshot));
        state.Accept(Output("Z"), 13);
        Assert.Equal(" B", state.Accept(Output("", true), 13).FinalSource);
    }

    [Fact]
    public void QwenBuildsSourcePerItemAndReleasesUpToTheAnswersPredecessor()
    {
        var state = new QwenTranscriptState();
        Assert.Equal("one", state.Accept(J("""{"type":"conversation.item.input_audio_transcription.completed","item_id":"a","transcript":"one"}""")).SourceSnapshot);
        state.Accept(J("""{"type":"conversation.item.input_audio_transcription.delta","item_id":"b","delta":"tw"}"""));
        Assert.Equal("one two", state.Accept(J("""{"type":"conversation.item.input_audio_transcription.delta","item_id":"b","delta":"o"}""")).SourceSnapshot);
        // A text event shows text plus stash. The next event for the same item without a stash
        // replaces it, so "three" turns back to "thr".
        Assert.Equal("one two three", state.Accept(J("""{"type":"conversation.item.input_audio_transcription.text","item_id":"c","text":"thr","stash":"ee"}""")).SourceSnapshot);
        Assert.Equal("one two thr", state.Accept(J("""{"type":"conversation.item.input_audio_transcription.text","item_id":"c","text":"thr"}""")).SourceSnapshot);

        // The answer r1 follows b, so its done event releases a and b as "one two" and leaves c
        // waiting.
        state.Accept(J("""{"type":"conversation.item.created","previous_item_id":"b","item":{"id":"r1","role":"assistant"}}"""));
        Assert.Equal("T", state.Accept(J("""{"type":"response.audio_transcript.delta","delta":"T"}""")).TargetDelta);
        var done = state.Accept(J("""{"type":"response.audio_transcript.done","item_id":"r1","transcript":"T1"}"""));
        Assert.Equal(("one two", "T1"), (done.SourceSnapshot, done.TargetFinal));

        // Released ids are ignored; an answer with no known predecessor releases all that waits.
        Assert.Null(state.Accept(J("""{"type":"conversation.item.input_audio_transcription.completed","item_id":"a","transcript":"again"}""")).SourceSnapshot);
        // r2 has no created event, so its predecessor is unknown and the waiting "thr" is
        // released. After that, nothing is left for r3.
        Assert.Equal("thr", state.Accept(J("""{"type":"response.audio_transcript.done","item_id":"r2","transcript":"T2"}""")).SourceSnapshot);
        Assert.Null(state.Accept(J("""{"type":"response.audio_transcript.done","item_id":"r3","transcript":"T3"}""")).SourceSnapshot);
    }
}
