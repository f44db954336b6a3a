/*
 * Builds and runs the main window of a live listening and translation client, with all controls
 * created in code in the constructor. The token field decides whether the login panel or the
 * settings panel is shown, and ShowAccount redraws that state after each change. Start creates a
 * ListeningSession and routes its events into the status text, balance, conversation list, live
 * box, subtitle overlay and optional meeting record, and Stop tears it down again. The runVersion
 * counter lets slow async starts and delayed restarts find out they are stale. Each settings
 * change is saved at once, and the initializing flag silences handlers while selections are set
 * from code.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DrataNex;

public sealed class MainWindow : Window
{
    private readonly DesktopApi api = new();
    /// <summary>
    /// Assigned in the constructor because a field initializer cannot read the instance field api.
    /// </summary>
    private readonly UsageOutbox outbox;
    /// <summary>
    /// Falls back to default preferences when nothing could be read.
    /// </summary>
    private readonly Preferences prefs = LocalStore.Read<Preferences>("settings.json", false) ?? new();
    /// <summary>
    /// Null means signed out; ShowAccount, Start and RefreshProfile all test this.
    /// </summary>
    private string? token = LocalStore.Read<string>("session.dpapi", true);
    /// <summary>
    /// The current session. Event handlers compare against it so events from a stopped or replaced
    /// session are ignored.
    /// </summary>
    private ListeningSession? running;
    private MeetingRecord? record;
    /// <summary>
    /// Bumped by every Start, Stop and settings change. Async work keeps the value it saw and gives
    /// up once the field has moved on.
    /// </summary>
    private long runVersion;
    /// <summary>
    /// True until Loaded runs, and briefly inside Start. While it is set, SettingsChanged and
    /// volume changes do not save or restart.
    /// </summary>
    private bool initializing = true;
    private int? balance;
    /// <summary>
    /// These three lists pair controls with their text keys so ApplyLanguage can relabel them.
    /// </summary>
    private readonly List<(TextBlock item, string key)> labels = [];
    private readonly List<(Button item, string key)> buttons = [];
    private readonly List<(CheckBox item, string key)> checks = [];
    /// <summary>
    /// Only final turns are kept here, in arrival order; copy_all joins them and clear empties the
    /// list.
    /// </summary>
    private readonly List<string> transcript = [];
    private readonly TextBlock status = new(), error = new(), hint = new(), hp = new(), account = new(), price = new();
    private readonly TextBlock live = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBox email = new(), code = new();
    private readonly ComboBox uiLanguage = new(), engine = new(), mine = new(), theirs = new(), sources = new();
    private readonly CheckBox save = new(), overlay = new(), overlayLocked = new();
    /// <summary>
    /// The last partial texts, kept so turning on the overlay mid-session can show something at
    /// once.
    /// </summary>
    private string latestSource = "", latestTarget = "";
    /// <summary>
    /// Range 0 to 2, snapped to steps of 0.1. The value is passed to the running session as a
    /// float.
    /// </summary>
    private readonly Slider volume = new() { Minimum = 0, Maximum = 2, TickFrequency = 0.1, IsSnapToTickEnabled = true };
    private readonly StackPanel loginPanel = new(), settingsPanel = new();
    private readonly ListBox conversation = new() { BorderThickness = new Thickness(0), HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch };
    private Button start = null!, stop = null!, sendCode = null!, login = null!, logout = null!;
    private readonly SubtitleWindow subtitles = new();

    /// <summary>
    /// Parses a hex colour and returns a new brush on each call.
    /// </summary>
    private static SolidColorBrush Brush(string hex) => new((Color)ColorConverter.ConvertFromString(hex));
    public MainWindow()
    {
        outbox = new UsageOutbox(api);
        outbox.StorageFailed += _ => hint.Text = L.T("usage_save_failed");
        // Lower-cased culture name, e.g. "zh-hk" or "de-de", used for prefix matching below.
        var system = System.Globalization.CultureInfo.CurrentUICulture.Name.ToLowerInvariant();
        // A saved language wins. Otherwise a non-Chinese culture takes the first L.Languages code
        // it starts with; FirstOrDefault yields a default tuple with a null code, hence the "en"
        // fallback. Chinese cultures containing "tw" or "hk" get "zh_tw", others "zh".
        L.Current = !string.IsNullOrEmpty(prefs.Language) ? prefs.Language
            : !system.StartsWith("zh") ? L.Languages.FirstOrDefault(x => system.StartsWith(x.code)).code ?? "en"
            : system.Contains("tw") || system.Contains("hk") ? "zh_tw" : "zh";
        Title = "DrataNex — Windows"; Width = 1080; Height = 780; MinWidth = 900; MinHeight = 620;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = new FontFamily("Segoe UI"); FontSize = 14;
        Background = Brush("#F5F5F5"); Foreground = Brush("#202020");
        DockPanel root = new() { Margin = new Thickness(24) }; Content = root;
        DockPanel header = new() { LastChildFill = false, Margin = new Thickness(0, 0, 0, 24) }; DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        // Loads the icon from the application directory, not from the working directory.
        Image icon = new() { Source = new BitmapImage(new Uri(Path.Combine(AppContext.BaseDirectory, "AppIcon.png"))), Width = 48, Height = 48, Margin = new Thickness(0, 0, 12, 0) };
        header.Children.Add(icon);
        header.Children.Add(new TextBlock { Text = "DrataNex", FontSize = 26, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        uiLanguage.Width = 130; uiLanguage.Margin = new Thickness(24, 0, 0, 0); uiLanguage.VerticalAlignment = VerticalAlignment.Center;
        foreach (var x in L.Languages) uiLanguage.Items.Add(new Choice(x.code, x.name));
        // The selection is set before the SelectionChanged handler is attached, so startup does
        // not save or relabel.
        Select(uiLanguage, L.Current); AutomationProperties.SetName(uiLanguage, L.T("ui_lang")); header.Children.Add(uiLanguage);
        hp.Foreground = Brush("#805900"); hp.FontWeight = FontWeights.SemiBold; hp.Margin = new Thickness(24, 0, 0, 0); hp.VerticalAlignment = VerticalAlignment.Center; header.Children.Add(hp);
        // Three columns: a fixed 330-wide settings column, a 24-wide gap and a star column for the
        // conversation.
        Grid grid = new(); grid.ColumnDefinitions.Add(new() { Width = new GridLength(330) }); grid.ColumnDefinitions.Add(new() { Width = new GridLength(24) }); grid.ColumnDefinitions.Add(new());
        root.Children.Add(grid);
        StackPanel left = new();
        ScrollViewer scroll = new() { Content = left, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; grid.Children.Add(scroll);
        account.TextWrapping = TextWrapping.Wrap; account.Margin = new Thickness(0, 0, 0, 12); left.Children.Add(account);
        left.Children.Add(loginPanel); left.Children.Add(settingsPanel);
        loginPanel.Children.Add(Label("login_title", 20)); loginPanel.Children.Add(Label("login_sub"));
        AddField(loginPanel, "email_ph", email); email.Text = prefs.Email;
        sendCode = ActionButton("send_code", SendCode); loginPanel.Children.Add(sendCode);
        AddField(loginPanel, "code_ph", code); login = ActionButton("login", SignIn); loginPanel.Children.Add(login);
        // Pressing Enter in the code box signs in, the same as the login button.
        code.KeyDown += async (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) await SignIn(); };
        loginPanel.Children.Add(Label("note_social"));
        settingsPanel.Children.Add(Label("mode_listen", 20)); settingsPanel.Children.Add(Label("mode_listen_sub"));
        // Selecting the saved engine runs while initializing is true, so SettingsChanged returns
        // at once.
        AddField(settingsPanel, "lane_title", engine); engine.Items.Add(new Choice("qwen", "$lane_fast")); engine.Items.Add(new Choice("gemini", "$lane_expressive")); Select(engine, prefs.Engine);
        price.Margin = new Thickness(0, 0, 0, 12); settingsPanel.Children.Add(price);
        AddField(settingsPanel, "my_lang", mine); AddField(settingsPanel, "their_lang", theirs);
        foreach (var x in L.Spoken) { mine.Items.Add(new Choice(x.code, x.name)); theirs.Items.Add(new Choice(x.code, x.name)); }
        Select(mine, prefs.Mine); Select(theirs, prefs.Theirs);
        // The list starts with only the system entry; the refresh button adds the sources
        // CaptureHost reports.
        AddField(settingsPanel, "source_title", sources); sources.Items.Add(new CaptureSource("system", L.T("source_system"), false)); sources.SelectedIndex = 0;
        settingsPanel.Children.Add(ActionButton("refresh", RefreshSources));
        // Setting Value fires ValueChanged, but initializing keeps it from saving.
        AddField(settingsPanel, "translation_volume", volume); volume.Value = prefs.Volume;
        save.Content = L.T("save_record"); save.IsChecked = prefs.SaveRecords; save.Margin = new Thickness(0, 8, 0, 8); checks.Add((save, "save_record")); settingsPanel.Children.Add(save);
        overlay.Content = L.T("overlay"); overlay.IsChecked = prefs.Overlay; overlay.Margin = new Thickness(0, 0, 0, 12); checks.Add((overlay, "overlay")); settingsPanel.Children.Add(overlay);
        overlayLocked.Content = L.T("overlay_locked"); overlayLocked.IsChecked = prefs.OverlayLocked; overlayLocked.ToolTip = L.T("overlay_locked_hint");
        overlayLocked.Margin = new Thickness(0, 0, 0, 12); checks.Add((overlayLocked, "overlay_locked")); settingsPanel.Children.Add(overlayLocked);
        subtitles.PositionLocked = prefs.OverlayLocked;
        settingsPanel.Children.Add(Label("record_note"));
        // The folder is created first so the shell is never asked to open a missing path.
        settingsPanel.Children.Add(ActionButton("open_records", () => { Directory.CreateDirectory(MeetingRecord.Folder); Open(MeetingRecord.Folder); return Task.CompletedTask; }));
        settingsPanel.Children.Add(Label("headset_tip"));
        start = ActionButton("start_listen", Start); start.Background = Brush("#FF6B35"); start.Foreground = Brush("#202020"); settingsPanel.Children.Add(start);
        stop = ActionButton("stop", () => { Stop(); return Task.CompletedTask; }); stop.IsEnabled = false; settingsPanel.Children.Add(stop);
        status.Text = L.T("status_idle"); status.TextWrapping = TextWrapping.Wrap; status.Margin = new Thickness(0, 12, 0, 8); left.Children.Add(status);
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        error.TextWrapping = hint.TextWrapping = TextWrapping.Wrap; error.Foreground = Brush("#B3261E"); hint.Foreground = Brush("#4B4B4B"); error.Margin = hint.Margin = new Thickness(0, 0, 0, 12);
        left.Children.Add(error); left.Children.Add(hint);
        // Signs out locally before the network call. The token is captured, cleared and erased
        // from storage first, and a failing logout request is ignored, so the user ends signed out
        // either way.
        logout = ActionButton("logout", async () =>
        {
            Stop();
            var exiting = token; token = null; balance = null;
            LocalStore.Write<string?>("session.dpapi", null, true);
            ShowAccount();
            if (exiting is not null) try { await api.Post("auth_logout", new { }, exiting); } catch { }
        }); left.Children.Add(logout);
        left.Children.Add(ActionButton("open_log", () => { Directory.CreateDirectory(LocalStore.Folder); Open(LocalStore.Folder); return Task.CompletedTask; }));
        DockPanel right = new() { Background = Brush("#FFFFFF") }; Grid.SetColumn(right, 2); grid.Children.Add(right);
        StackPanel tools = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(16) }; DockPanel.SetDock(tools, Dock.Top); right.Children.Add(tools);
        // Turns are joined with a blank line between them; nothing is copied when the list is
        // empty.
        tools.Children.Add(ActionButton("copy_all", () => { if (transcript.Count > 0) Clipboard.SetText(string.Join("\n\n", transcript)); return Task.CompletedTask; }));
        // Resets the transcript, the list, the live text, the latest texts and the overlay, but
        // not a running session.
        tools.Children.Add(ActionButton("clear", () => { transcript.Clear(); conversation.Items.Clear(); latestSource = latestTarget = live.Text = ""; subtitles.Clear(); subtitles.Hide(); return Task.CompletedTask; }));
        Border liveBox = new() { Padding = new Thickness(16), Background = Brush("#F0F4FF"), Child = live };
        DockPanel.SetDock(liveBox, Dock.Bottom);
        right.Children.Add(liveBox); right.Children.Add(conversation);
        live.Text = L.T("empty_conv");
        // Saves the choice and relabels every registered control at once.
        uiLanguage.SelectionChanged += (_, _) => { L.Current = Selected(uiLanguage); prefs.Language = L.Current; SavePreferences(); ApplyLanguage(); };

        // The two language boxes, the engine box and the source box all lead to the same
        // save-and-restart path.
        foreach (var box in new[] { mine, theirs, engine, sources })
            box.SelectionChanged += (_, _) => SettingsChanged();
        // Applies live to a running session. Saving is skipped during initialization, when the
        // value only comes from prefs.
        volume.ValueChanged += (_, _) => { prefs.Volume = volume.Value; if (running is not null) running.Volume = (float)volume.Value; if (!initializing) SavePreferences(); };
        save.Click += (_, _) => { prefs.SaveRecords = save.IsChecked == true; SavePreferences(); };
        overlay.Click += (_, _) =>
        {
            prefs.Overlay = overlay.IsChecked == true;
            if (!prefs.Overlay) subtitles.Hide();
            else if (running is not null && !string.IsNullOrWhiteSpace(latestTarget)) subtitles.Update(latestTarget, latestSource);
            SavePreferences();
        };
        overlayLocked.Click += (_, _) =>
        {
            prefs.OverlayLocked = overlayLocked.IsChecked == true;
            subtitles.PositionLocked = prefs.OverlayLocked;
            SavePreferences();
        };
        // Stops any session before closing the overlay window.
        Closing += (_, _) => { Stop(); subtitles.Close(); };
        // Clears initializing first so later user edits are saved. Then it loads the config,
        // resumes the outbox, prices the engine and refreshes the balance if a stored token
        // exists, showing any failure.
        Loaded += async (_, _) =>
        {
            initializing = false; ShowAccount();
            try { await api.LoadConfig(); outbox.Resume(); UpdatePrice(); if (token is not null) await RefreshProfile(); }
            catch (Exception ex) { ShowError(ex); }
        };
    }
    /// <summary>
    /// Each label is registered so ApplyLanguage can re-read its key.
    /// </summary>
    private TextBlock Label(string key, double size = 13)
    { var x = new TextBlock { Text = L.T(key), TextWrapping = TextWrapping.Wrap, FontSize = size, Margin = new Thickness(0, 4, 0, 8) }; labels.Add((x, key)); return x; }
    /// <summary>
    /// Puts a caption above the control and gives it the same text as its automation name.
    /// </summary>
    private void AddField(Panel panel, string key, Control control)
    {
        var label = Label(key); panel.Children.Add(label);
        AutomationProperties.SetName(control, L.T(key));
        control.MinHeight = 36; control.Margin = new Thickness(0, 0, 0, 12); panel.Children.Add(control);
    }
    /// <summary>
    /// Every click runs the action with any exception routed to ShowError, so button handlers need
    /// no try blocks of their own.
    /// </summary>
    private Button ActionButton(string key, Func<Task> action)
    {
        var b = new Button { Content = L.T(key), MinHeight = 36, Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 0, 8, 8) };
        buttons.Add((b, key));
        b.Click += async (_, _) => { try { await action(); } catch (Exception ex) { ShowError(ex); } }; return b;
    }
    /// <summary>
    /// Returns "" when nothing, or something other than a Choice, is selected.
    /// </summary>
    private static string Selected(ComboBox box) => (box.SelectedItem as Choice)?.Code ?? "";
    /// <summary>
    /// Falls back to the first item when the code is not listed; First throws if the box is empty.
    /// </summary>
    private static void Select(ComboBox box, string code)
    { box.SelectedItem = box.Items.Cast<Choice>().FirstOrDefault(x => x.Code == code) ?? box.Items.Cast<Choice>().First(); }
    /// <summary>
    /// Shell execute lets the OS open a folder path in its default viewer.
    /// </summary>
    private static void Open(string path)
    { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
    /// <summary>
    /// A failed save is logged by exception type only and does not interrupt the caller.
    /// </summary>
    private void SavePreferences()
    { try { LocalStore.Write("settings.json", prefs, false); } catch (Exception ex) { LocalStore.Log("settings_save_failed", ex.GetType().Name); } }
    private void ApplyLanguage()
    {
        foreach (var item in labels) item.item.Text = L.T(item.key);
        foreach (var item in buttons) item.item.Content = L.T(item.key);
        foreach (var item in checks) item.item.Content = L.T(item.key);
        // Refresh re-renders the engine items so their display text follows the new language.
        engine.Items.Refresh(); UpdatePrice();
    }
    private void ShowAccount()
    {
        loginPanel.Visibility = token is null ? Visibility.Visible : Visibility.Collapsed;
        settingsPanel.Visibility = token is null ? Visibility.Collapsed : Visibility.Visible;
        logout.Visibility = token is null ? Visibility.Collapsed : Visibility.Visible;
        account.Text = token is null ? "" : prefs.Email;
        // Shows the balance with group separators, e.g. 12345 becomes "HP 12,345" in an English
        // culture.
        hp.Text = balance is null ? "" : $"HP {balance.Value:N0}";
    }
    private async Task RefreshProfile()
    {
        if (token is null) return;
        // Throws if hero_points is absent or not an int32; callers rely on ActionButton or their
        // own catch.
        JsonElement p = await api.Post("user_get_profile", new { }, token);
        balance = p.GetProperty("hero_points").GetInt32(); ShowAccount();
    }
    private async Task SendCode()
    {
        // Rejects a blank address locally with the same error path a server failure would use.
        if (string.IsNullOrWhiteSpace(email.Text)) { ShowError(new ApiFailure("email_invalid")); return; }
        sendCode.IsEnabled = false;
        try
        {
            await api.Post("auth_send_code", new { email = email.Text.Trim(), lang = L.Current });
            prefs.Email = email.Text.Trim(); SavePreferences();
            hint.Text = L.T("code_sent", prefs.Email);
            // Keeps the button disabled through a 60-step, about 60-second countdown. The finally
            // block restores it even if the request throws.
            for (var i = 60; i > 0; i--) { sendCode.Content = L.T("resend_in", i); await Task.Delay(1000); }
        }
        finally { sendCode.IsEnabled = true; sendCode.Content = L.T("send_code"); }
    }
    private async Task SignIn()
    {
        // The old error is cleared so a successful retry does not leave stale text.
        login.IsEnabled = false; error.Text = "";
        try
        {
            JsonElement r = await api.Post("auth_login", new { email = email.Text.Trim(), code = code.Text.Trim() });
            token = r.GetProperty("access_token").GetString();
            prefs.Email = email.Text.Trim(); SavePreferences();
            // The token is persisted and the account shown before the profile and config load, so
            // a failure there still leaves the user signed in.
            LocalStore.Write("session.dpapi", token, true); code.Clear(); ShowAccount();
            await RefreshProfile(); await api.LoadConfig(); outbox.Resume(); UpdatePrice();
        }
        finally { login.IsEnabled = true; }
    }
    /// <summary>
    /// Rebuilds the list with the system entry first and reselects the previous id if it is still
    /// reported, or the system entry if not.
    /// </summary>
    private async Task RefreshSources()
    {
        var selected = (sources.SelectedItem as CaptureSource)?.id ?? "system";
        var found = await CaptureHost.Sources();
        sources.Items.Clear(); sources.Items.Add(new CaptureSource("system", L.T("source_system"), false));
        foreach (var item in found) sources.Items.Add(item);
        sources.SelectedItem = sources.Items.Cast<CaptureSource>().FirstOrDefault(x => x.id == selected) ?? sources.Items[0];
    }
    private void UpdatePrice()
    {
        // Returns quietly before a config has loaded, because Config is not yet an object.
        if (api.Config.ValueKind != JsonValueKind.Object) return;
        var select = Selected(engine);
        if (string.IsNullOrEmpty(select)) return;
        var lanes = api.Config.GetProperty("lanes"); var lane = lanes.GetProperty(select);
        var unit = api.Config.GetProperty("unit_seconds").GetInt32();
        // Example: tenths_per_unit 15 gives 1.5 per unit. With unit_seconds 30, the estimate is
        // 1.5 × 60 / 30 = 3 per minute.
        var perUnit = lane.GetProperty("tenths_per_unit").GetDouble() / 10.0;
        price.Text = L.T("price_per_unit", perUnit.ToString("0.#"), unit) + " · " + L.T("cost_est", (perUnit * 60.0 / unit).ToString("0.#"));
    }
    /// <summary>
    /// Async void, so any error from the restart is caught here. Settings are always saved, but a
    /// running session restarts only after a 350 ms pause with no further change.
    /// </summary>
    private async void SettingsChanged()
    {
        if (initializing) return;
        prefs.Mine = Selected(mine); prefs.Theirs = Selected(theirs); prefs.Engine = Selected(engine); SavePreferences();
        UpdatePrice();
        // A Start still loading the config reads the new selection itself, so it is not abandoned.
        if (running is null && !start.IsEnabled) return;
        // Example: changes 100 ms apart take versions 6 and 7. The first wakes, sees 7 and
        // returns, so only the last change restarts the session.
        var version = ++runVersion;
        if (running is null) return;
        await Task.Delay(350);
        if (runVersion != version || running is null) return;
        Stop();
        try { await Start(); } catch (Exception ex) { ShowError(ex); }
    }
    private async Task Start()
    {
        // Signed-out calls do nothing.
        if (token is null) return;
        var version = ++runVersion;
        start.IsEnabled = false; stop.IsEnabled = true;
        error.Text = hint.Text = ""; status.Text = L.T("status_starting"); latestSource = latestTarget = "";
        subtitles.Hide(); subtitles.Clear();
        try
        {
            await api.LoadConfig();
            // A Stop or newer Start during the config load makes this start stale.
            if (version != runVersion) return;
            outbox.Resume();
            var engine = Selected(this.engine); var mine = Selected(this.mine); var theirs = Selected(this.theirs);
            var supported = api.Config.GetProperty("lanes").GetProperty(engine).GetProperty("languages")
                .EnumerateArray().Select(x => x.GetString()).ToHashSet();
            // If the chosen engine lacks either language, it switches to gemini. Setting
            // initializing around Select stops SettingsChanged from starting a restart from inside
            // Start.
            if (!supported.Contains(mine) || !supported.Contains(theirs))
            { engine = "gemini"; initializing = true; Select(this.engine, engine); prefs.Engine = engine; SavePreferences(); initializing = false; }
            UpdatePrice();
            // Assigned before session.Start so events raised during startup pass the running
            // check.
            var session = new ListeningSession(api, outbox, Dispatcher); running = session;
            record = new MeetingRecord(mine, theirs, L.T(engine == "qwen" ? "lane_fast" : "lane_expressive"));
            session.Status += s => status.Text = s;
            session.Warning += s => hint.Text = s;
            session.Charged += r => { balance = r.Balance; ShowAccount(); };
            // Only the current session's failure stops the app; a stale session's failure is
            // ignored.
            session.Failed += ex => { if (running == session) { Stop(); ShowError(ex); } };
            session.Transcript += (source, target, final) =>
            {
                if (running != session) return;
                latestSource = source; latestTarget = target;
                // Partial and final updates both refresh the live box, translation above source.
                live.Text = target + "\n" + source;
                if (prefs.Overlay && !string.IsNullOrWhiteSpace(target)) subtitles.Update(target, source);
                // Completion is sent to the overlay whether or not the overlay is enabled.
                if (final) subtitles.Complete(target, source);
                if (!final) return;
                // Example entry: the localized "them" label, a dot and the local time, then the
                // translation line and the source line.
                var line = $"{L.T("them")} · {DateTime.Now:T}\n{target}\n{source}"; transcript.Add(line);
                var item = new Border { Background = Brush("#F0F4FF"), Padding = new Thickness(16), Margin = new Thickness(8), Child = new TextBlock { Text = line, TextWrapping = TextWrapping.Wrap } };
                conversation.Items.Add(item); conversation.ScrollIntoView(item);
                // A failed write is logged and flagged in the hint, but the session keeps running.
                if (prefs.SaveRecords) try { record?.Append(source, target); } catch (Exception ex) { LocalStore.Log("record_failed", ex.GetType().Name); hint.Text = L.T("record_save_failed"); }
            };
            var selectedSource = (sources.SelectedItem as CaptureSource)?.id ?? "system";
            await session.Start(token, engine, theirs, mine, selectedSource);
            // If Stop ran while session.Start was awaited, this session was never kept, so it is
            // disposed here.
            if (running != session) { session.Dispose(); return; }
            session.Volume = (float)volume.Value;
        }
        catch { if (version == runVersion) Stop(); throw; }
    }
    private void Stop()
    {
        // The version bump cancels pending starts and restarts. FinishOpenTurn runs while running
        // still points at the session, so a Transcript event it raises synchronously passes the
        // handler's check; running is cleared before Dispose.
        runVersion++; var old = running; old?.FinishOpenTurn(); running = null; old?.Dispose(); record?.Dispose(); record = null;
        subtitles.Hide();
        start.IsEnabled = true; stop.IsEnabled = false; status.Text = L.T("status_stopped"); hint.Text = "";
    }
    private void ShowError(Exception e)
    {
        error.Text = L.Error(e); LocalStore.Log("operation_failed", e.GetType().Name);
        // An expired login also stops the session and signs out fully, erasing the stored token.
        if (e is ApiFailure { Code: "login_expired" }) { Stop(); token = null; balance = null; LocalStore.Write<string?>("session.dpapi", null, true); ShowAccount(); }
    }
}
