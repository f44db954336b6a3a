/*
 * Shows a borderless, topmost, non-activating subtitle overlay with the live target and source
 * lines and up to two earlier finished pairs above them. Update sets the live text, places the
 * window near the bottom centre of the work area on its first call, and shows it. Complete records
 * a finished pair, and Clear resets both the live and finished text. Text too tall for its block
 * is cut from the front so the newest words stay visible. While PositionLocked is true, mouse
 * input passes through the window; while it is false, the window can be dragged.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Interop;

namespace DrataNex;

public sealed class SubtitleWindow : Window
{
    private readonly StackPanel previous;
    /// <summary>
    /// Holds at most three finished pairs, oldest first.
    /// </summary>
    private readonly List<(string Target, string Source)> completed = new();
    /// <summary>
    /// The last pair given to Update, compared with the newest finished pair so the same pair is
    /// not shown twice.
    /// </summary>
    private (string Target, string Source) current = ("", "");
    private readonly TextBlock targetText;
    private readonly TextBlock sourceText;
    /// <summary>
    /// positioned stays false until the first Update places the window, and KeepOnScreen does
    /// nothing before then.
    /// </summary>
    private bool locked = true, positioned;

    [DllImport("user32.dll", EntryPoint="GetWindowLongPtrW")] private static extern nint GetStyle(nint h, int index);
    [DllImport("user32.dll", EntryPoint="SetWindowLongPtrW")] private static extern nint SetStyle(nint h, int index, nint value);
    public bool PositionLocked
    {
        get => locked;
        set { locked = value; ApplyStyle(); }
    }

    private void ApplyStyle()
    {
        // The handle is zero before the native window exists, so SourceInitialized calls this
        // again once it does.
        var h = new WindowInteropHelper(this).Handle; if (h == 0) return;
        var existing = (long)GetStyle(h, -20);
        var style = existing | 0x00000080 | 0x08000000; // tool window, no activation
        // Index -20 is GWL_EXSTYLE, and bit 0x20 is WS_EX_TRANSPARENT. Setting it while locked
        // lets clicks fall through to windows beneath, and clearing it allows the drag handler to
        // receive them.
        SetStyle(h, -20, (nint)(locked ? style | 0x00000020 : style & ~0x00000020));
    }

    public SubtitleWindow()
    {
        previous = new() { Margin = new(0, 0, 0, 8), Visibility = Visibility.Collapsed };
        targetText = new TextBlock { Foreground = Brushes.White, FontSize = 22, LineHeight = 28, MaxHeight = 56, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new(0, 0, 0, 8) };
        sourceText = new TextBlock { Foreground = Brushes.LightGray, FontSize = 14, LineHeight = 20, MaxHeight = 40, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis };
        // Work-area width minus 32, kept between 240 and 720; for example, 1920 gives 720 and 600
        // gives 568.
        Width = Math.Min(720, Math.Max(240, SystemParameters.WorkArea.Width - 32));
        SizeToContent = SizeToContent.Height; MaxHeight = 320;
        Topmost = true; ShowActivated = false; ShowInTaskbar = false;
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
        Background = new SolidColorBrush(Color.FromRgb(24, 24, 24)); Opacity = 0.94;
        var stack = new StackPanel(); stack.Children.Add(previous); stack.Children.Add(targetText); stack.Children.Add(sourceText);
        Content = new Border { Padding = new(20), Child = stack };
        SourceInitialized += (_, _) => ApplyStyle();
        SizeChanged += (_, _) => KeepOnScreen();
        MouseLeftButtonDown += (_, e) => { if (!locked) { DragMove(); e.Handled = true; } };
    }

    private void KeepOnScreen()
    {
        if (!positioned) return;
        var work = SystemParameters.WorkArea;
        // The Max keeps Clamp's upper bound from falling below its lower bound when the window is
        // larger than the work area, in which case it is pinned to the left or top edge.
        Left = Math.Clamp(Left, work.Left, Math.Max(work.Left, work.Right - ActualWidth));
        Top = Math.Clamp(Top, work.Top, Math.Max(work.Top, work.Bottom - ActualHeight));
    }

    private string VisibleTail(string text, TextBlock field)
    {
        var typeface = new Typeface(field.FontFamily, field.FontStyle, field.FontWeight, field.FontStretch);
        // Lays out text at the window width less 44, never below 1, at the window's DPI.
        double width = Math.Max(1, Width - 44), dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        bool Fits(string value)
        {
            var ft = new FormattedText(value, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                typeface, field.FontSize, field.Foreground, dpi) { MaxTextWidth = width, LineHeight = field.LineHeight };
            // The extra pixel allows for rounding in the measured height.
            return ft.Height <= field.MaxHeight + 1;
        }
        if (string.IsNullOrEmpty(text) || Fits(text)) return text;
        // Cuts happen only at text-element starts, so a surrogate pair or combining sequence is
        // never split.
        var starts = System.Globalization.StringInfo.ParseCombiningCharacters(text);
        string Tail(int index) => index >= starts.Length ? "" : text[starts[index]..];
        int lo = 0, hi = starts.Length;
        // Binary search for the smallest start index whose ellipsis-prefixed tail fits, which
        // gives the longest visible tail; if none fits, lo reaches starts.Length and only "…"
        // remains.
        while (lo < hi) { int mid = (lo + hi) / 2; if (Fits("…" + Tail(mid))) hi = mid; else lo = mid + 1; }
        return "…" + Tail(lo);
    }

    public void Clear()
    {
        completed.Clear();
        current = ("", "");
        targetText.Text = sourceText.Text = "";
        RenderPrevious();
    }

    public void Complete(string target, string source)
    {
        // Blank targets are ignored and do not push older pairs out.
        if (string.IsNullOrWhiteSpace(target)) return;
        completed.Add((target, source));
        if (completed.Count > 3) completed.RemoveAt(0);
        RenderPrevious();
    }

    private void RenderPrevious()
    {
        previous.Children.Clear();
        int count = completed.Count;
        // While the live line still equals the newest finished pair, that pair is left out of the
        // history.
        if (count > 0 && completed[^1] == current) count--;
        // Of the remaining pairs, only the last two are shown.
        var lines = completed.Take(count).TakeLast(2);
        foreach (var line in lines)
        {
            var first = new TextBlock { Foreground = Brushes.LightGray, FontSize = 14, LineHeight = 18, MaxHeight = 36, TextWrapping = TextWrapping.Wrap };
            var second = new TextBlock { Foreground = Brushes.LightGray, FontSize = 11, LineHeight = 14, MaxHeight = 14, TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 8) };
            first.Text = VisibleTail(line.Target, first); second.Text = VisibleTail(line.Source, second);
            previous.Children.Add(first); previous.Children.Add(second);
        }
        previous.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    public void Update(string target, string source)
    {
        current = (target, source);
        targetText.Text = VisibleTail(target, targetText);
        sourceText.Text = VisibleTail(source, sourceText);
        RenderPrevious();
        if (!positioned)
        {
            var work = SystemParameters.WorkArea;
            Left = work.Left + (work.Width - Width) / 2;
            // First placement puts the top edge 190 units above the bottom of the work area; later
            // Updates keep wherever the window was moved.
            Top = work.Bottom - 190;
            positioned = true;
        }
        if (!IsVisible) Show();
    }
}
