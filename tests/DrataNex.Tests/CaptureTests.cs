/*
 * Tests CaptureHost against WAV files in DRATANEX_CAPTURE_DIR. Each test instance creates its own
 * temporary folder and points the variable at it before starting a capture, then deletes the
 * folder on dispose. The tests check the listed sources, the first two audio blocks, and the
 * failure for a target that has no file.
 */
using System.IO;
using DrataNex;
using Xunit;

namespace DrataNex.Tests;

/// The capture helper's stand-in plays the WAV files of DRATANEX_CAPTURE_DIR.
public class CaptureTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory().FullName;
    public CaptureTests() => Environment.SetEnvironmentVariable("DRATANEX_CAPTURE_DIR", folder);
    public void Dispose() => Directory.Delete(folder, true);

    // 16-bit mono PCM at 24 kHz.
    void Wav(string name, IEnumerable<short> samples)
    {
        var data = samples.SelectMany(BitConverter.GetBytes).ToArray();
        using var w = new BinaryWriter(File.Create(Path.Combine(folder, name)));
        // This is a 44-byte header. The 16-byte fmt chunk holds PCM format 1, one channel, 24000
        // Hz, 48000 bytes a second, 2-byte frames and 16 bits, so the audio host's chunk walk
        // finds data at offset 36.
        w.Write("RIFF"u8); w.Write(36 + data.Length); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(24000); w.Write(48000); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(data.Length); w.Write(data);
    }

    [Fact]
    public async Task SourcesListEachFileByItsLabel()
    {
        Wav("b.wav", [0]); Wav("a.wav", [0]);
        var sources = await CaptureHost.Sources();
        Assert.Equal(["a", "b"], sources.Select(x => x.ToString()));
        Assert.Equal("a.wav", sources[0].id);
    }

    [Fact]
    public async Task CaptureFoldsThreeSamplesIntoTwoInOrder()
    {
        // Each file is 2400 samples, which is exactly one 4800-byte block of the host. The first
        // block is all of 1.wav, the second all of 2.wav, and later blocks are zero-filled.
        Wav("1.wav", Enumerable.Repeat((short)300, 2400)); Wav("2.wav", Enumerable.Range(0, 2400).Select(x => (short)x));
        var blocks = new List<short[]>(); var two = new TaskCompletionSource();
        using var capture = new CaptureHost();
        // Only the first two blocks are kept, and the early return also stops SetResult from
        // running a second time, which would throw.
        capture.Audio += pcm => { if (blocks.Count == 2) return; blocks.Add(Enumerable.Range(0, pcm.Length / 2).Select(i => BitConverter.ToInt16(pcm, i * 2)).ToArray()); if (blocks.Count == 2) two.SetResult(); };
        capture.Start("system", default);
        await two.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // 2400 samples in, 1600 out is the three-into-two fold: with k = 1, the run 3, 4, 5 yields
        // 3 and 4.
        Assert.All(blocks, x => Assert.Equal(1600, x.Length));
        Assert.All(blocks[0], x => Assert.Equal(300, x));
        // (2a + b) / 3 and (b + 2c) / 3 of each rising run a, b, c = 3k, 3k + 1, 3k + 2.
        Assert.Equal(Enumerable.Range(0, 1600).Select(i => (short)(i / 2 * 3 + i % 2)), blocks[1]);
    }

    [Fact]
    public async Task UnknownTargetFailsWithTheCaptureText()
    {
        var failed = new TaskCompletionSource<Exception>();
        using var capture = new CaptureHost();
        // With the folder empty, missing.wav matches no file. Only a failure carrying that text
        // completes the task, and TrySetResult tolerates repeats.
        capture.Failed += e => { if (e.Message == L.T("capture_failed")) failed.TrySetResult(e); };
        capture.Start("missing.wav", default);
        Assert.IsType<IOException>(await failed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }
}
