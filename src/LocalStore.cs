/*
 * Saves values as JSON files in a per-user folder under local application data, optionally
 * encrypted with Windows DPAPI for the current user, and appends JSON log lines to agent.log in
 * the same folder.
 */
using System.IO;
using System.Text.Json;
using System.Security.Cryptography;

namespace DrataNex;

public static class LocalStore
{
    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DrataNex");

    /// <summary>
    /// Any failure returns default for T, whether the file is missing, the JSON is invalid or
    /// decryption fails, so callers cannot tell "absent" from "broken".
    /// </summary>
    public static T? Read<T>(string name, bool encrypted = false)
    {
        try
        {
            var data = File.ReadAllBytes(Path.Combine(Folder, name));
            return JsonSerializer.Deserialize<T>(encrypted ? ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser) : data);
        }
        catch { return default; }
    }

    public static void Write<T>(string name, T value, bool encrypted = false)
    {
        Directory.CreateDirectory(Folder);
        var data = JsonSerializer.SerializeToUtf8Bytes(value);
        if (encrypted) data = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
        // Writing to a sibling .tmp file and then moving it over the target means a failed write
        // leaves the earlier file in place.
        var path = Path.Combine(Folder, name); var temp = path + ".tmp";
        File.WriteAllBytes(temp, data);
        File.Move(temp, path, true);
    }

    /// <summary>
    /// Each entry is one JSON object per line, and any I/O error is swallowed.
    /// </summary>
    public static void Log(string name, string detail = "")
    {
        try
        {
            Directory.CreateDirectory(Folder);
            File.AppendAllText(Path.Combine(Folder, "agent.log"), JsonSerializer.Serialize(new { DateTimeOffset.UtcNow, name, detail }) + "\n");
        }
        catch { }
    }
}
