// Stand-in for dratanex-audio-host.exe, the helper that captures a meeting's sound from the sound
// device on Windows. No device can be had here, so its sound comes from the WAV files (16-bit mono
// PCM at 24 kHz, the rate that the helper delivers) of the folder named by DRATANEX_CAPTURE_DIR.
using System.Diagnostics;
using System.Text;
using System.Text.Json;

var folder = Environment.GetEnvironmentVariable("DRATANEX_CAPTURE_DIR") ?? ".";
var files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.wav").Order(StringComparer.Ordinal).ToArray() : [];
if (args is ["--list"])
{
    Console.WriteLine(JsonSerializer.Serialize(files.Select(f => new { id = Path.GetFileName(f), label = Path.GetFileNameWithoutExtension(f), active = false })));
    return 0;
}
var target = Arg("--target") ?? "";
int? parent = int.TryParse(Arg("--parent"), out var pid) ? pid : null;
var chosen = target == "system" ? files : files.Where(f => Path.GetFileName(f) == target).ToArray();
var sound = new MemoryStream();
try
{
    if (target != "system" && chosen.Length == 0) throw new FileNotFoundException(target);
    foreach (var file in chosen) sound.Write(Samples(File.ReadAllBytes(file)));
}
catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
{
    Console.Error.WriteLine("""{"event":"error","code":"target_not_found"}""");
    return 1;
}
// One 100 ms block of 24 kHz 16-bit mono a tick, the sound first and then silence, as a quiet device gives.
var output = Console.OpenStandardOutput();
var clock = Stopwatch.StartNew();
sound.Position = 0;
for (var tick = 1; parent is not { } id || Alive(id); tick++)
{
    var block = new byte[4800];
    sound.ReadAtLeast(block, block.Length, false);
    try { output.Write(block); output.Flush(); } catch (IOException) { return 0; }
    var wait = TimeSpan.FromMilliseconds(100 * tick) - clock.Elapsed;
    if (wait > TimeSpan.Zero) Thread.Sleep(wait);
}
return 0;

string? Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

static bool Alive(int id) { try { using var p = Process.GetProcessById(id); return !p.HasExited; } catch (ArgumentException) { return false; } }

// The PCM of a RIFF/WAVE file's data chunk.
static ReadOnlySpan<byte> Samples(byte[] wav)
{
    if (wav.Length < 12 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE") throw new InvalidDataException("not a WAV file");
    for (var at = 12; at + 8 <= wav.Length; at += 8 + (BitConverter.ToInt32(wav, at + 4) + 1) / 2 * 2)
        if (Encoding.ASCII.GetString(wav, at, 4) == "data") return wav.AsSpan(at + 8, Math.Min(BitConverter.ToInt32(wav, at + 4), wav.Length - at - 8));
    throw new InvalidDataException("no data chunk");
}
