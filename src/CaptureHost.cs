/*
 * Runs an external helper program that captures sound for a chosen target, and plays 24 kHz mono
 * 16-bit sound through the Windows waveOut API. CaptureHost lists sources by running the helper
 * with --list and parsing the JSON it prints. Start launches the helper and runs two background
 * readers: one takes raw PCM from standard output and resamples it to 16 kHz before raising Audio,
 * and the other turns JSON lines on standard error into Warning or Failed. Speaker copies each
 * block into unmanaged memory and queues it, and a 50 ms timer frees blocks the device has
 * finished. Dispose on either class ends its work.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace DrataNex;
/// <summary>
/// ToString returns the label, so a source appears by its label wherever it is turned into text.
/// </summary>
public sealed record CaptureSource(string id, string label, bool active = false) { public override string ToString() => label; }

public sealed class CaptureHost : IDisposable
{
    private Process? process;
    /// <summary>
    /// Set by Dispose, so exceptions caused by killing the helper or closing its streams are not
    /// reported through Failed.
    /// </summary>
    private bool stopped;
    public event Action<byte[]>? Audio;
    public event Action<string>? Warning;
    public event Action<Exception>? Failed;
    /// <summary>
    /// The helper must sit in the application's base directory.
    /// </summary>
    public static string Helper => Path.Combine(AppContext.BaseDirectory, "dratanex-audio-host.exe");
    public static async Task<List<CaptureSource>> Sources()
    {
        using var p = Process.Start(new ProcessStartInfo(Helper, "--list") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true })!;
        var output = await p.StandardOutput.ReadToEndAsync();
        await p.WaitForExitAsync();
        // A JSON literal null yields an empty list instead of null.
        return JsonSerializer.Deserialize<List<CaptureSource>>(output) ?? [];
    }
    public void Start(string target, CancellationToken ct)
    {
        stopped = false;
        // A null target is passed as an empty argument. The helper also gets this process's id. If
        // Process.Start returns null, the method throws an IOException with localized text.
        process = Process.Start(new ProcessStartInfo(Helper) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, ArgumentList = { "--target", target ?? "", "--parent", Environment.ProcessId.ToString() } }) ?? throw new IOException(L.T("capture_failed"));
        // Both reader tasks are discarded, so their errors reach callers only through the Failed
        // event or the log.
        _ = ReadAudio(process, ct);
        _ = ReadEvents(process, ct);
    }
    private async Task ReadAudio(Process p, CancellationToken ct)
    {
        try
        {
            // Each block is 2400 16-bit samples of the helper's 24 kHz mono sound; every three
            // samples become two, so the output is 1600 samples at 16 kHz, 3200 bytes.
            var input = new byte[4800];
            while (!ct.IsCancellationRequested)
            {
                // If the helper exits partway through a block, this throws, and the catch below
                // reports it as a failure unless the host was stopped or cancelled.
                await p.StandardOutput.BaseStream.ReadExactlyAsync(input, ct);
                // A new output array is made for each block, so Audio handlers can keep the array
                // they receive.
                var output = new byte[3200]; int r = 0, w = 0;
                while (r < input.Length)
                {
                    // Three samples fold to two by linear interpolation, each weighting its nearer
                    // sample twice. All at 32767 gives 32767, so results stay in short range; 300, 0
                    // and 0 give 200 and 0.
                    var first = BitConverter.ToInt16(input, r); var second = BitConverter.ToInt16(input, r + 2); var third = BitConverter.ToInt16(input, r + 4);
                    BitConverter.TryWriteBytes(output.AsSpan(w, 2), (short)((2 * first + second) / 3));
                    BitConverter.TryWriteBytes(output.AsSpan(w + 2, 2), (short)((second + 2 * third) / 3));
                    r += 6; w += 4;
                }
                // Handlers run on the reading task, not on the thread that called Start.
                Audio?.Invoke(output);
            }
        }
        catch (Exception ex) { if (!stopped && !ct.IsCancellationRequested) Failed?.Invoke(ex); }
    }
    private async Task ReadEvents(Process p, CancellationToken ct)
    {
        // Every line is logged and then parsed as JSON with an "event" property. A "warning" event
        // raises a fixed localized hint. An "error" event raises Failed, with the code
        // "unsupported_windows" keeping its own message and every other code becoming
        // capture_failed. A line that is not JSON, or that lacks these properties, throws and ends
        // the loop.
        try { while (await p.StandardError.ReadLineAsync(ct) is { } line) { LocalStore.Log("capture_event", line); using var doc = JsonDocument.Parse(line); if (doc.RootElement.GetProperty("event").GetString() == "warning") Warning?.Invoke(L.T("windows_audio_hint")); if (doc.RootElement.GetProperty("event").GetString() == "error") { var code = doc.RootElement.GetProperty("code").GetString(); Failed?.Invoke(new IOException(L.T(code == "unsupported_windows" ? "unsupported_windows" : "capture_failed"))); } } }
        catch (Exception ex) { if (!stopped && !ct.IsCancellationRequested) LocalStore.Log("capture_events_failed", ex.GetType().Name); }
    }
    public void Dispose()
    {
        stopped = true;
        // Kill(true) ends the helper and its child processes. Errors from killing, such as the
        // process exiting in between, are ignored.
        if (process is { } p) { try { if (!p.HasExited) p.Kill(true); } catch { } p.Dispose(); process = null; }
    }
}

/// WaveOut queue for 24 kHz, mono, 16-bit sound.
public sealed class Speaker : IDisposable
{
    /// <summary>
    /// Field layout of WAVEFORMATEX.
    /// </summary>
    private struct Format { public ushort tag, channels; public uint rate, bytes; public ushort align, bits, extra; }
    /// <summary>
    /// Field layout of WAVEHDR. Bit 1 of flags is set by the device when it has finished playing
    /// the buffer.
    /// </summary>
    private struct Header { public IntPtr data; public uint length, recorded; public UIntPtr user; public uint flags, loops; public IntPtr next; public UIntPtr reserved; }
    private static readonly uint HeaderSize = (uint)Marshal.SizeOf<Header>();
    private IntPtr device; private readonly System.Threading.Timer cleanup;
    [DllImport("winmm.dll")] private static extern uint waveOutOpen(out IntPtr device, uint id, ref Format f, IntPtr cb, IntPtr instance, uint flags);
    [DllImport("winmm.dll")] private static extern uint waveOutPrepareHeader(IntPtr d, IntPtr h, uint n);
    [DllImport("winmm.dll")] private static extern uint waveOutUnprepareHeader(IntPtr d, IntPtr h, uint n);
    [DllImport("winmm.dll")] private static extern uint waveOutWrite(IntPtr d, IntPtr h, uint n);
    [DllImport("winmm.dll")] private static extern uint waveOutReset(IntPtr d);
    [DllImport("winmm.dll")] private static extern uint waveOutClose(IntPtr d);
    private readonly List<(IntPtr h, IntPtr data)> buffers = [];
    private readonly object gate = new();
    public float Volume { get; set; } = 1.0f;
    public Speaker()
    {
        // Tag 1 means plain PCM. The byte rate is 24,000 samples times 2 bytes, and each frame
        // holds one 2-byte sample.
        var f = new Format { tag = 1, channels = 1, rate = 24_000, bytes = 48_000, align = 2, bits = 16 };
        // uint.MaxValue selects the default wave mapper. No callback is registered, so finished
        // buffers are found by polling in Clean.
        if (waveOutOpen(out device, uint.MaxValue, ref f, 0, 0, 0) != 0) throw new IOException(L.T("speaker_failed"));
        cleanup = new System.Threading.Timer(_ => Clean(), null, 50, 50);
    }
    public void Enqueue(byte[] pcm)
    {
        lock (gate)
        {
            // A device of zero means the Speaker is disposed, and the block is dropped.
            if (device == 0) return;
            var copy = (byte[])pcm.Clone();
            // Scales every sample by Volume and clamps the result. At volume 2, a sample of 20000
            // becomes 40000 and is clamped to 32767. An odd trailing byte is left as it is.
            for (var i = 0; i + 1 < copy.Length; i += 2)
            {
                var sample = (int)(BitConverter.ToInt16(copy, i) * Volume);
                BitConverter.TryWriteBytes(copy.AsSpan(i, 2), (short)Math.Clamp(sample, short.MinValue, short.MaxValue));
            }
            var data = Marshal.AllocHGlobal(copy.Length);
            var header = Marshal.AllocHGlobal((int)HeaderSize);
            Marshal.Copy(copy, 0, data, copy.Length);
            var native = new Header { data = data, length = (uint)copy.Length };
            Marshal.StructureToPtr(native, header, false);
            var res = waveOutPrepareHeader(device, header, HeaderSize);
            if (res == 0) res = waveOutWrite(device, header, HeaderSize);
            // On failure, both native blocks are freed before throwing, so nothing is left in
            // buffers.
            if (res != 0) { waveOutUnprepareHeader(device, header, HeaderSize); Marshal.FreeHGlobal(data); Marshal.FreeHGlobal(header); throw new IOException(L.T("speaker_failed")); }
            // The native memory stays owned by this list until Clean sees that the device has
            // finished with it.
            buffers.Add((header, data));
        }
    }
    private void Clean()
    {
        // Walks backwards, so RemoveAt does not shift entries that have not been checked yet.
        lock (gate) for (var i = buffers.Count - 1; i >= 0; i--)
        {
            var native = Marshal.PtrToStructure<Header>(buffers[i].h);
            if ((native.flags & 1) != 0) { waveOutUnprepareHeader(device, buffers[i].h, HeaderSize); Marshal.FreeHGlobal(buffers[i].data); Marshal.FreeHGlobal(buffers[i].h); buffers.RemoveAt(i); }
        }
    }
    /// <summary>
    /// The timer is stopped first. waveOutReset then marks all queued buffers as done, so Clean
    /// frees every one of them before the device closes.
    /// </summary>
    public void Dispose() { cleanup.Dispose(); lock (gate) { if (device == 0) return; waveOutReset(device); Clean(); waveOutClose(device); device = 0; } }
}
