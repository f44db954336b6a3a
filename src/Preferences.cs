/*
 * Holds user settings with their defaults, along with a static text table loaded from strings.json
 * next to the executable. Lookups try the current language, then English, then return the key
 * itself, and fill the %@ and %d placeholders in order. Exceptions are also turned into
 * user-facing messages.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Globalization;

namespace DrataNex;

public sealed class Preferences
{
    public string Email { get; set; } = "";
    public string Language { get; set; } = "";
    public string Mine { get; set; } = "zh";
    public string Theirs { get; set; } = "ja";
    public string Engine { get; set; } = "qwen";
    public double Volume { get; set; } = 1.0;
    public bool SaveRecords { get; set; } = true;
    public bool Overlay { get; set; } = true;
    public bool OverlayLocked { get; set; } = true;
}

public static class L
{
    /// <summary>
    /// Loaded once when L is first used, so a missing or malformed strings.json makes that first
    /// use throw a type-initialization error.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Strings =
        JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "strings.json")))!;
    /// <summary>
    /// Language code that T tries first, before falling back to "en".
    /// </summary>
    public static string Current = "en";
    public static readonly (string code, string name)[] Languages =
        [("zh", "简体中文"), ("zh_tw", "繁體中文"), ("ja", "日本語"), ("en", "English"), ("ko", "한국어"), ("vi", "Tiếng Việt")];
    public static readonly (string code, string name)[] Spoken =
        [("zh", "中文（简体）"), ("zh_tw", "中文（繁體）"), ("ja", "日本語"), ("en", "English"), ("ko", "한국어"), ("vi", "Tiếng Việt"),
         ("ne", "नेपाली"), ("si", "සිංහල"), ("id", "Bahasa Indonesia"), ("ur", "اردو"), ("hi", "हिन्दी"),
         ("th", "ภาษาไทย"), ("fr", "Français"), ("es", "Español"), ("de", "Deutsch"), ("it", "Italiano"),
         ("pt", "Português"), ("ru", "Русский"), ("tr", "Türkçe")];

    public static string T(string key, params object[] args)
    {
        var value = Strings.GetValueOrDefault(Current)?.GetValueOrDefault(key) ?? Strings["en"].GetValueOrDefault(key) ?? key;
        int index = 0;
        // Each placeholder takes the next argument in order, and any extra placeholders become
        // empty; for example, "%@ of %d" with args ("a") gives "a of ".
        return Regex.Replace(value, "%@|%d", _ => index >= args.Length ? "" : Convert.ToString(args[index++], CultureInfo.CurrentCulture) ?? "");
    }

    /// <summary>
    /// For an ApiFailure, T returns the key unchanged when no "err_" + Code entry exists, and that
    /// case falls back to err_server with the code. Network errors and cancellations use
    /// err_network, and anything else shows its raw message.
    /// </summary>
    public static string Error(Exception error) =>
        error is ApiFailure failure ? T("err_" + failure.Code) is var text && text != "err_" + failure.Code ? text : T("err_server", failure.Code)
        : error is HttpRequestException or TaskCanceledException ? T("err_network", error.Message)
        : error.Message;
}
