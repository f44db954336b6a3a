namespace DrataNex;

/// List item that keeps a code and its label; a label starting with "$" is a localization key.
public sealed class Choice
{
    public string Code { get; }
    private string label;
    public Choice(string code, string label) { Code = code; this.label = label; }
    /// <summary>
    /// A key label is looked up on each call, so the text follows the current language.
    /// </summary>
    public override string ToString() => label.StartsWith("$") ? L.T(label[1..]) : label;
}
