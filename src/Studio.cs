/*
 * Builds one WPF window in code: a side rail of page buttons, a heading, a scrolling page area and
 * a footer status line. Render rebuilds the whole page from fields such as videoPath, photos,
 * account and invoice each time state changes, picking a builder by the current page name. Long
 * operations run through Work, which allows one at a time, records errors against a page and
 * re-renders. Button actions run through Guard, which shows exceptions in a message box. The
 * Engine does processing and billing through named calls, its Notice events update progress and
 * invoice state on the UI thread, and a one-second timer drives the PRO and invoice countdowns.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
namespace SaveMyVideo;

internal sealed class Studio : Window
{
    /// <summary>
    /// Names and Symbols are parallel arrays read together by index in the constructor. Each name
    /// is also the page key used by Navigate and the switch in Render, so renaming one means
    /// changing the matching case.
    /// </summary>
    private static readonly string[] Names = ["Home", "Video Repair", "Photo Repair", "Photo Enhance", "Unlimited PRO", "Pricing", "About Us", "Settings"];
    /// <summary>
    /// Glyph code points shown in the Segoe MDL2 Assets font; the constructor loop runs over
    /// Names.Length, so this array needs at least as many entries.
    /// </summary>
    private static readonly string[] Symbols = ["\uE80F", "\uE8B2", "\uEB9F", "\uE790", "\uE735", "\uE8EC", "\uE946", "\uE713"];
    /// <summary>
    /// OpenFileDialog filter syntax: description and pattern list alternate, separated by '|', with
    /// ';' joining patterns; the trailing pair offers every file.
    /// </summary>
    private const string VideoFilter = "Video files|*.mp4;*.mov;*.avi;*.mkv;*.m4v;*.3gp;*.webm;*.mpeg;*.mpg;*.mts;*.m2ts;*.ts;*.wmv|All files|*.*";
    private const string PhotoFilter = "Image files|*.jpg;*.jpeg;*.png;*.webp;*.bmp;*.tif;*.tiff;*.heic;*.heif;*.avif|All files|*.*";
    /// <summary>
    /// Maps each page name to its rail button so Render can highlight the current page.
    /// </summary>
    private readonly Dictionary<string, Button> navigation = new();
    /// <summary>
    /// The single panel every page builder appends to; Render clears it first, so nothing on it
    /// survives a re-render.
    /// </summary>
    private readonly StackPanel page = new();
    /// <summary>
    /// Footer status line, overwritten by progress, errors, copy and billing messages, so it always
    /// shows the most recent event.
    /// </summary>
    private readonly TextBlock foot = Look.T("Opening recovery engine…", 12, Look.Sub);
    private readonly TextBlock heading = Look.T("", 30, Look.Ink, true);
    private readonly ScrollViewer scroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    /// <summary>
    /// Ticks once per second on the UI thread to run Tick; started in the constructor and stopped
    /// when the window closes.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Measures seconds since account was last replaced; AccountNow adds this to the engine's
    /// issued time.
    /// </summary>
    private readonly Stopwatch accountClock = new();
    private readonly Engine engine;
    /// <summary>
    /// current can also be "Checkout", which has no rail button; checkoutFrom is the page Back
    /// returns to; lastProStatus is "", "ACTIVE" or "INACTIVE" and remembers the previous tick's
    /// state.
    /// </summary>
    private string current = "Home", stageText = "", lastError = "", checkoutFrom = "Home", lastProStatus = "";
    /// <summary>
    /// busy holds the area name of the running Work call and is null when idle; lastErrorArea ties
    /// lastError to one page so its error box appears only there.
    /// </summary>
    private string? busy, lastErrorArea, videoPath, reference;
    private JsonNode? checkoutResult, history, videoResult, account, invoice;
    /// <summary>
    /// One PhotoState per photo page, so the two pages keep separate files, marks and settings; its
    /// keys also identify photo pages in MediaPage and SelectFile.
    /// </summary>
    private readonly Dictionary<string, PhotoState> photos = new() { ["Photo Repair"] = new(), ["Photo Enhance"] = new() };
    /// <summary>
    /// Result ids whose review box is ticked; the save action refuses any id not in this set.
    /// </summary>
    private readonly HashSet<string> reviewed = [];
    public Studio()
    {
        Title = "SAVE MY VIDEO";
        var area = SystemParameters.WorkArea;
        // Clamped to the work area, so on a 1024 × 768 work area the window opens at 1024 × 768
        // instead of 1130 × 790.
        Width = Math.Min(1130, area.Width); Height = Math.Min(790, area.Height);
        // Minimums are clamped to the chosen size so they never exceed it on small screens.
        MinWidth = Math.Min(800, Width); MinHeight = Math.Min(570, Height);
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Centers inside the work area, which excludes the taskbar: with area.Left 0 and width
        // 1920, a 1130-wide window gets Left = 395.
        Left = area.Left + (area.Width - Width) / 2; Top = area.Top + (area.Height - Height) / 2;
        Background = Look.Back; FontFamily = new FontFamily("Segoe UI"); Foreground = Look.Ink; UseLayoutRounding = true;
        Icon = Look.Bitmap(Look.Asset("logo.png"));
        // Fixed 211-pixel rail column; the second column takes the remaining width.
        var shell = new Grid(); shell.ColumnDefinitions.Add(new() { Width = new(211) }); shell.ColumnDefinitions.Add(new());
        Content = shell;
        // With LastChildFill, the child added last (navBox) fills the space left after the top
        // brand and bottom footer, so the add order below matters.
        var side = new DockPanel { Margin = new(16, 24, 14, 16), LastChildFill = true };
        shell.Children.Add(new Border { Background = Look.Rail, BorderBrush = Look.Line, BorderThickness = new(0, 0, 1, 0), Child = side });
        var brand = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 0, 0, 27) };
        brand.Children.Add(new Image { Source = Icon, Width = 40, Height = 40, Margin = new(0, 0, 8, 0) });
        var names = new StackPanel(); names.Children.Add(Look.T("SAVE MY VIDEO", 15, Look.Ink, true)); names.Children.Add(Look.T("Recovery studio", 11, Look.Sub));
        brand.Children.Add(names); DockPanel.SetDock(brand, Dock.Top); side.Children.Add(brand);
        var footer = Look.T("SAVE MY VIDEO   /   1.3", 11, Look.Sub); DockPanel.SetDock(footer, Dock.Bottom); side.Children.Add(footer);
        var navBox = new StackPanel(); side.Children.Add(navBox);
        for (var index = 0; index < Names.Length; index++)
        {
            // name is a fresh local each iteration, so each button's lambda navigates to its own
            // page; the text content from Look.B is replaced below by an icon-plus-label stack.
            var name = Names[index]; var b = Look.B(name, () => Navigate(name), false);
            var stack = new StackPanel { Orientation = Orientation.Horizontal };
            var icon = Look.T(Symbols[index], 16, Look.Mint);
            icon.FontFamily = new("Segoe MDL2 Assets");
            icon.Margin = new(0, 0, 13, 0);
            stack.Children.Add(icon);
            stack.Children.Add(new TextBlock { Text = name });
            b.Content = stack;
            b.Background = Look.Rail; b.BorderBrush = Look.Rail; b.HorizontalContentAlignment = HorizontalAlignment.Left;
            b.Margin = new(0, 1, 0, 2); b.Padding = new(10, 9, 6, 9);
            navBox.Children.Add(b); navigation[name] = b;
        }
        var body = new DockPanel { Margin = new(28, 22, 26, 15) }; Grid.SetColumn(body, 1); shell.Children.Add(body);
        DockPanel.SetDock(heading, Dock.Top); heading.Margin = new(0, 0, 0, 16); body.Children.Add(heading);
        DockPanel.SetDock(foot, Dock.Bottom); foot.Margin = new(0, 8, 0, 0); body.Children.Add(foot);
        scroll.Content = page; body.Children.Add(scroll);
        // BeginInvoke posts to the window's Dispatcher, so Notice always runs on the UI thread
        // whichever thread raises the event.
        engine = new(); engine.Notice += v => Dispatcher.BeginInvoke(() => Notice(v));
        timer.Tick += (_, _) => Tick(); timer.Start();
        // The account is loaded before the footer switches to Ready; if RefreshAccount throws,
        // Guard shows the message and the footer keeps the error text.
        Loaded += async (_, _) => await Guard(async () => { await RefreshAccount(); foot.Text = "Ready  •  Local processing"; Render(); });
        // shuttingDown is set once the window is closed so late Notice posts and failing Guard
        // actions do nothing after the engine is disposed.
        Closing += OnClosing; Closed += (_, _) => { shuttingDown = true; timer.Stop(); engine.Dispose(); };
        // Drag feedback allows a copy only when idle, on a media page, and when the data holds
        // dropped files.
        AllowDrop = true; DragOver += (_, e) => { e.Effects = busy is null && e.Data.GetDataPresent(DataFormats.FileDrop) && MediaPage() ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; };
        // Only a drop of exactly one file is accepted; dropping several files is ignored.
        Drop += async (_, e) => { if (busy is null && MediaPage() && e.Data.GetData(DataFormats.FileDrop) is string[] paths && paths.Length == 1) await Guard(() => SelectFile(paths[0])); };
        // First render happens before Loaded, while account is still null; the helpers return
        // defaults on null, so Pro reads false instead of throwing.
        Render();
    }
    private bool MediaPage() => current is "Video Repair" || photos.ContainsKey(current);
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Declining the prompt cancels the close; when idle, the window closes without asking.
        if (busy is not null && !Confirm("Cancel the current operation and close SAVE MY VIDEO?")) e.Cancel = true;
    }
    private bool Confirm(string text) => MessageBox.Show(this, text, "SAVE MY VIDEO", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    /// <summary>
    /// The caught exception goes to the footer and a message box; once shutting down it is
    /// swallowed.
    /// </summary>
    private async Task Guard(Func<Task> action)
    {
        try { await action(); }
        catch (Exception error)
        {
            if (shuttingDown) return;
            foot.Text = error.Message;
            MessageBox.Show(this, error.Message, "SAVE MY VIDEO", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
    /// <summary>
    /// The task is discarded with "_ =", which is why every exception must be caught inside Guard.
    /// Actions wrapped in Work catch their own errors and show them in the page's error box, not a
    /// message box.
    /// </summary>
    private Button ActionButton(string label, Func<Task> action, bool primary = false) => Look.B(label, () => _ = Guard(action), primary);
    private void Copy(string text)
    {
        Clipboard.SetText(text);
        foot.Text = "Copied to clipboard";
    }
    /// <summary>
    /// For "file" the id comes from checkoutResult, so this needs a result loaded first; for "pro"
    /// resultId is sent as null.
    /// </summary>
    private async Task Buy(string kind)
    {
        invoice = await engine.Call("buy", new { resultId = kind == "file" ? S(checkoutResult!, "id") : null, kind, confirmBilling = true });
        Navigate("Checkout");
    }
    private void Navigate(string to)
    {
        current = to;
        // The last error survives only when navigating to the page it belongs to; moving to any
        // other page clears it.
        lastErrorArea = lastErrorArea == to ? to : null;
        Render(); scroll.ScrollToHome();
        // The PRO page first draws with the cached account, then reloads it and redraws only if
        // the user is still on that page.
        if (to == "Unlimited PRO") _ = Guard(async () =>
        {
            await RefreshAccount();
            if (current == to) Render();
        });
    }
    private async Task RefreshAccount() { account = await engine.Call("account", null); accountClock.Restart(); }
    private void Tick()
    {
        // countdown is whichever label the current page created; Checkout resets it, so only the
        // matching page's label is written.
        if (current == "Unlimited PRO" && account is not null && countdown is not null)
        {
            // CLOCK_CHECK replaces the countdown with a clock warning; otherwise time left is
            // expires minus the stopwatch-based AccountNow.
            countdown.Text = S(account, "status") == "CLOCK_CHECK" ? "Check the Windows date and time" : Pro ? Span(N(account, "expires") - AccountNow) : "Inactive";
            // Fires on the tick where a licence seen as ACTIVE runs out locally. refreshing blocks
            // a new reload on every second while one is pending, and finally clears it even if the
            // call fails.
            if (lastProStatus == "ACTIVE" && !Pro && !refreshing)
            {
                refreshing = true;
                _ = Guard(async () => { try { await RefreshAccount(); if (current == "Unlimited PRO") Render(); } finally { refreshing = false; } });
            }
            lastProStatus = Pro ? "ACTIVE" : "INACTIVE";
        }
        if (current == "Checkout" && invoice is not null && S(invoice, "status") == "Awaiting Confirmation" && countdown is not null)
        {
            // Invoice expiry uses the system UTC clock, unlike the PRO countdown, which uses the
            // stopwatch.
            var seconds = N(invoice, "expires") - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            countdown.Text = Span(seconds);
            if (seconds <= 0)
            {
                // Only the local JsonNode changes; the re-render then shows the Expired layout,
                // and later ticks skip this block because the status no longer matches.
                invoice["status"] = "Expired";
                Render();
            }
        }
    }
    /// <summary>
    /// Amounts arrive in millionths: 100123456 becomes "100.123456". BasePrice uses the same scale
    /// with two decimals, so 1990000 becomes "1.99".
    /// </summary>
    private static string Amount(long units) => (units / 1000000m).ToString("0.000000", CultureInfo.InvariantCulture);
    private static string BasePrice(long units) => (units / 1000000m).ToString("0.00", CultureInfo.InvariantCulture);
    /// <summary>
    /// Negative seconds clamp to zero; 90061 seconds formats as "1d  01h  01m  01s".
    /// </summary>
    private static string Span(long secs)
    {
        var span = TimeSpan.FromSeconds(Math.Max(0L, secs));
        return $"{span.Days}d  {span.Hours:D2}h  {span.Minutes:D2}m  {span.Seconds:D2}s";
    }
    /// <summary>
    /// Null-tolerant readers: a null node or missing key gives the fallback, 0 or false. N, D and
    /// Flag convert present values with GetValue, so the stored type must suit the requested one.
    /// </summary>
    private static string S(JsonNode n, string key, string fallback = "") => n?[key]?.ToString() ?? fallback;
    private static long N(JsonNode n, string key) => n?[key]?.GetValue<long>() ?? 0;
    private static double D(JsonNode n, string key) => n?[key]?.GetValue<double>() ?? 0;
    private static bool Flag(JsonNode n, string key) => n?[key]?.GetValue<bool>() ?? false;
    /// <summary>
    /// Elapsed time comes from a Stopwatch added to the engine's "issued" time, not from the
    /// Windows clock, so changing the system date does not move the PRO countdown. The stopwatch
    /// must be restarted whenever account is replaced, as in RefreshAccount and activation.
    /// Otherwise the elapsed time would be added to the wrong base.
    /// </summary>
    private long AccountNow => N(account!, "issued") + (long)accountClock.Elapsed.TotalSeconds;
    /// <summary>
    /// Needs both the ACTIVE status and a future expiry by stopwatch time, so an ACTIVE licence
    /// past expiry already reads as not Pro.
    /// </summary>
    private bool Pro => S(account!, "status") == "ACTIVE" && N(account!, "expires") > AccountNow;
    /// <summary>
    /// One message can carry any of three keys (progress, billingNotice, invoice), and each is
    /// handled on its own.
    /// </summary>
    private void Notice(JsonNode msg)
    {
        if (shuttingDown) return;
        if (msg["progress"] is { } progress)
        {
            // Stage text gains a frame count when the engine reports one, giving e.g. "stage  •
            // 120 frames".
            stageText = S(progress, "stage");
            var total = D(progress, "total");
            var done = D(progress, "done");
            if (progress["frames"] is not null) stageText += "  •  " + S(progress, "frames") + " frames";
            // live and the progress bar exist only while Render has drawn the busy box; otherwise
            // they are null and only the footer updates.
            if (live is not null) live.Text = stageText;
            // this.progress is the bar field; the unqualified progress here is the JSON node bound
            // by the pattern above.
            if (this.progress is not null)
            {
                // Indeterminate when total is missing or zero, or done is absent; otherwise done
                // 30 of total 120 sets the bar to 25.
                this.progress.IsIndeterminate = total <= 0 || progress["done"] is null;
                if (!this.progress.IsIndeterminate) this.progress.Value = Math.Clamp(done / total * 100, 0, 100);
            }
            foot.Text = stageText;
        }
        // Billing notices reach the footer only while the checkout page is shown.
        if (msg["billingNotice"] is { } notice && current == "Checkout") foot.Text = notice.ToString();
        // Snapshots are taken only when their id matches the invoice on display.
        if (msg["invoice"] is { } snapshot && S(snapshot, "id") == S(invoice!, "id"))
        {
            var changed = S(snapshot, "status") != S(invoice!, "status");
            invoice = snapshot;
            // On a status change the account is reloaded and checkout redrawn; a same-status
            // snapshot replaces invoice quietly and appears on the next render.
            if (changed) _ = Guard(async () => { await RefreshAccount(); if (current == "Checkout") Render(); });
        }
    }
    /// <summary>
    /// Allows one operation at a time; a second call while busy returns at once without running its
    /// action.
    /// </summary>
    private async Task Work(string area, Func<Task> action)
    {
        if (busy is not null) return;
        // Clears any previous error and redraws at once, so the busy box, titled with the area
        // name, appears before the action starts.
        busy = area; lastError = ""; lastErrorArea = null; stageText = "Starting…"; Render();
        try { await action(); foot.Text = "Ready  •  Local processing"; }
        catch (Exception error) { lastError = error.Message; lastErrorArea = area; foot.Text = error.Message; }
        finally { busy = null; Render(); }
    }
    private void Render()
    {
        // The preview player is stopped and detached before its card is discarded, so playback
        // does not continue from a removed element.
        if (player is not null) { player.Stop(); player.Source = null; player = null; }
        // Cleared on every render and recreated only if the busy box is drawn below.
        live = null; progress = null;
        page.Children.Clear(); heading.Text = current;
        foreach (var item in navigation) item.Value.Background = item.Key == current ? Look.Soft : Look.Rail;
        switch (current)
        {
            case "Home": Home(); break;
            case "Video Repair": Video(); break;
            case "Photo Repair": case "Photo Enhance": Photo(); break;
            case "Unlimited PRO": ProPage(); break;
            case "Pricing": Pricing(); break;
            case "About Us": About(); break;
            case "Settings": Settings(); break;
            case "Checkout": Checkout(); break;
        }
        // The error box appears only on the page that failed; a message containing "cancel" in any
        // case gets the cancelled title.
        if (lastErrorArea == current && !string.IsNullOrWhiteSpace(lastError))
        {
            var error = Box(lastError.Contains("cancel", StringComparison.OrdinalIgnoreCase) ? "Operation cancelled" : "Operation could not finish");
            error.Children.Add(Look.T(lastError, 14, Look.Sub));
        }
        // While busy, a status box with live stage text, a progress bar and a cancel button is
        // drawn on whichever page is open.
        if (busy is not null)
        {
            var status = Box(busy);
            live = Look.T(stageText, 14, Look.Mint); status.Children.Add(live);
            progress = new() { Height = 5, IsIndeterminate = true, Foreground = Look.Mint, Margin = new(0, 4, 0, 8) };
            status.Children.Add(progress);
            // Cancelling asks first and then calls engine.Cancel; how the running Work ends is
            // reported by its catch block.
            status.Children.Add(ActionButton("Cancel operation", async () => { if (Confirm("Cancel the current operation? Its unfinished result will be discarded.")) await engine.Cancel(); }));
        }
        // Runs Tick immediately so a new countdown label is filled now rather than up to a second
        // later.
        Tick();
    }
    /// <summary>
    /// Cards are appended to page in call order, so the order of Box calls is the order on screen.
    /// </summary>
    private StackPanel Box(string? title = null, string? note = null)
    {
        var stack = new StackPanel(); page.Children.Add(Look.Card(stack));
        if (title is not null) stack.Children.Add(Look.T(title, 18, Look.Ink, true));
        if (note is not null) stack.Children.Add(Look.T(note, 14, Look.Sub));
        return stack;
    }
    private void Home()
    {
        var hero = Box(); hero.Children.Add(Look.T("Your memories deserve a second chance.", 27, Look.Ink, true));
        hero.Children.Add(Look.T("Repair a damaged recording or restore a photograph on this computer.", 15, Look.Sub));
        foreach (var (name, text) in new[]
        {
            ("Video Repair", "Inspect a recording, recover its playable video and audio, and review a watermarked preview."),
            ("Photo Repair", "Recover readable pixels and paint over damaged areas at their original resolution."),
            ("Photo Enhance", "Improve detail and reduce compression artifacts with onboard Real-ESRGAN models.")
        })
        {
            var card = Box(name, text);
            Look.Row(card).Children.Add(Look.B("Open " + name, () => Navigate(name), false));
        }
    }
    /// <summary>
    /// A null node adds nothing; otherwise pretty-printed JSON sits in a collapsed, read-only
    /// expander capped at 210 pixels.
    /// </summary>
    private static void Details(Panel p, string name, JsonNode? data)
    {
        if (data is null) return;
        var text = new TextBox { Text = data.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), IsReadOnly = true, Foreground = Look.Ink, Background = Look.Back, BorderBrush = Look.Line, FontFamily = new("Consolas"), FontSize = 12, Padding = new(8), TextWrapping = TextWrapping.Wrap, MaxHeight = 210, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        p.Children.Add(new Expander { Header = name, Foreground = Look.Mint, Content = text, Margin = new(0, 8, 0, 3) });
    }
    /// <summary>
    /// Returns null when the dialog is cancelled.
    /// </summary>
    private string? Pick(string filter)
    {
        var dialog = new OpenFileDialog { Filter = filter, CheckFileExists = true, Multiselect = false };
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }
    /// <summary>
    /// The page is captured at entry. Video only stores the path; a photo page resets its state and
    /// inspects the file through Work; other pages ignore the file.
    /// </summary>
    private async Task SelectFile(string file)
    {
        if (busy is not null) return;
        var area = current;
        // Resetting inspectedVideo stops a failure box from an earlier file showing for the new
        // one.
        if (area == "Video Repair") { videoPath = file; videoResult = null; inspectedVideo = false; Render(); return; }
        if (!photos.TryGetValue(area, out var s)) return;
        s.File = file; s.Result = null; s.Inspect = null; s.Marks.Clear();
        await Work(area, async () => s.Inspect = await engine.Call("inspectPhoto", new { path = file }));
    }
    private Button Choose(string title, string filter) => ActionButton(title, async () => { var path = Pick(filter); if (path is not null) await SelectFile(path); });
    /// <summary>
    /// inspectedVideo marks that analysis was attempted; invoicesRead shows the orders list;
    /// refreshing stops repeated account reloads from Tick.
    /// </summary>
    private bool inspectedVideo, invoicesRead, shuttingDown, refreshing;
    private TextBlock? live, countdown;
    private ProgressBar? progress;
    private MediaElement? player;
    private void Video()
    {
        var source = Box("Source recording", videoPath ?? "Choose a video or drop it here.");
        var row = Look.Row(source);
        row.Children.Add(Choose("Choose video", VideoFilter));
        if (videoPath is not null)
        {
            // videoResult is cleared before the call, so a failed analysis does not leave the
            // previous result on screen.
            row.Children.Add(ActionButton("Analyze & repair", async () => { await Work("Video Repair", async () => { inspectedVideo = true; videoResult = null; videoResult = await engine.Call("video", new { path = videoPath, reference }); }); }, true));
            var extra = new StackPanel();
            extra.Children.Add(Look.T(reference ?? "A healthy clip from the same device can supply missing codec parameters if independent repair fails.", 13, Look.Sub));
            var referenceRow = Look.Row(extra);
            // Choosing a reference only stores it and redraws; it is sent with the next analysis.
            referenceRow.Children.Add(Look.B("Choose reference", () => { var path = Pick(VideoFilter); if (path is not null) { reference = path; Render(); } }));
            if (reference is not null) referenceRow.Children.Add(Look.B("Clear reference", () => { reference = null; Render(); }));
            source.Children.Add(new Expander { Header = "Optional reference recording", Content = extra, Foreground = Look.Mint, Margin = new(0, 7, 0, 0) });
        }
        // Disabling the card disables every control inside it while an operation runs.
        source.IsEnabled = busy is null;
        if (videoResult is not null) Result(videoResult);
        else if (inspectedVideo && lastErrorArea == current && busy is null && !lastError.Contains("cancel", StringComparison.OrdinalIgnoreCase))
            Box("RECOVERY FAILED", "No verified video export is available.");
    }
    private void Photo()
    {
        // area is captured so the Work call keeps the page that started it even if the user
        // navigates away.
        var s = photos[current]; var repair = current == "Photo Repair"; var area = current;
        var source = Box("Source photograph", s.File ?? "Choose an image or drop it here.");
        Look.Row(source).Children.Add(Choose("Choose photo", PhotoFilter)); source.IsEnabled = busy is null;
        // Nothing beyond the source card is shown until inspection has succeeded.
        if (s.Inspect is null) return;
        source.Children.Add(Look.T($"{N(s.Inspect, "width")} × {N(s.Inspect, "height")} pixels", 13, Look.Mint));
        Details(source, "Image diagnostics", s.Inspect["diagnosis"]);
        var settings = Box(repair ? "Repair settings" : "Enhancement settings");
        settings.IsEnabled = busy is null;
        if (repair)
        {
            settings.Children.Add(Look.Check("Detect damaged bands automatically", s.Auto, value => s.Auto = value));
            // The same Marks list object is passed here and later sent as marks in the photo call.
            settings.Children.Add(new Compare(S(s.Inspect, "before"), null, s.Marks));
            // Only this box redraws the page, because it shows or hides the scale and feature
            // controls.
            settings.Children.Add(Look.Check("Enhance after repair", s.Combined, value => { s.Combined = value; Render(); }));
        }
        if (!repair || s.Combined)
        {
            var scale = Look.Row(settings);
            scale.Children.Add(Look.T("Output scale", 14, Look.Sub));
            // foreach gives each button its own v; the selected scale is drawn as the primary
            // button.
            foreach (var v in new[] { 2, 4 }) scale.Children.Add(Look.B(v + "×", () => { s.Scale = v; Render(); }, s.Scale == v));
            var features = Look.Row(settings);
            features.Children.Add(Look.Check("Noise & JPEG artifact reduction", s.Denoise, v => s.Denoise = v));
            features.Children.Add(Look.Check("Reduce blur", s.Deblur, v => s.Deblur = v));
            features.Children.Add(Look.Check("Exposure & contrast", s.Exposure, v => s.Exposure = v));
            features.Children.Add(Look.Check("Restore old-photo colors", s.Old, v => s.Old = v));
            features.Children.Add(Look.Check("Gentle face enhancement", s.Face, v => s.Face = v));
        }
        Look.Row(settings).Children.Add(ActionButton(repair ? "Repair photo" : "Enhance photo", () => Work(area, async () =>
        {
            s.Result = null;
            // Mode: Photo Repair with Combined gives "combined", Photo Repair alone "repair",
            // Photo Enhance "enhance". Scale and options are sent in every mode.
            s.Result = await engine.Call("photo", new { path = s.File, mode = repair ? s.Combined ? "combined" : "repair" : "enhance", scale = s.Scale, marks = s.Marks, options = new { automatic = s.Auto, denoise = s.Denoise, deblur = s.Deblur, exposure = s.Exposure, oldPhoto = s.Old, face = s.Face } });
        }), true));
        if (s.Result is not null) Result(s.Result);
    }
    private void Result(JsonNode m)
    {
        // The photo branch reads sizes from stats; the video branch reads codec, duration, frames
        // and sync.
        var stats = m["stats"]!;
        var card = Box(S(m, "status"), S(m, "method"));
        if (S(m, "kind") == "photo")
        {
            card.Children.Add(Look.T($"{N(stats, "width")} × {N(stats, "height")}  →  {N(stats, "outWidth")} × {N(stats, "outHeight")} pixels    •    {Look.Bytes(N(m, "originalSize"))}  →  {Look.Bytes(N(m, "outputSize"))}", 14, Look.Mint));
            card.Children.Add(new Compare(S(m, "before"), S(m, "after"), null));
        }
        else
        {
            card.Children.Add(Look.T($"{S(stats, "width")} × {S(stats, "height")}    •    {D(stats, "duration"):0.000} s    •    {S(stats, "frames")} frames    •    {S(stats, "videoCodec").ToUpperInvariant()}", 16, Look.Mint, true));
            // An empty audio array shows "No verified audio" rather than a blank list.
            if (stats["audioCodecs"] is JsonArray audio) card.Children.Add(Look.T("Audio  " + (audio.Count == 0 ? "No verified audio" : string.Join(", ", audio.Select(x => x!.ToString().ToUpperInvariant()))), 13, Look.Sub));
            if (stats["sync"] is { } sync) card.Children.Add(Look.T($"Audio minus video    start {D(sync, "start"):0.000} s    end {D(sync, "end"):0.000} s", 13, Look.Sub));
            if (m["frames"] is JsonArray frames)
            {
                var row = Look.Row(card);
                foreach (var frame in frames) row.Children.Add(new Image { Width = 146, Height = 84, Source = Look.Bitmap(frame!.ToString()), Stretch = Stretch.UniformToFill, Margin = new(0, 0, 6, 5) });
            }
            if (S(m, "clip") is { Length: > 0 } clip)
            {
                // Hidden, with manual loading, until Play is pressed; stored in player so the next
                // Render stops it.
                var video = new MediaElement { Height = 200, LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Stop, Visibility = Visibility.Collapsed };
                player = video; card.Children.Add(video);
                video.MediaFailed += (_, _) => foot.Text = "Preview playback is unavailable on this Windows installation. Review the decoded frames above.";
                // The source is set only on click, and each click restarts playback from the
                // beginning.
                Look.Row(card).Children.Add(Look.B("Play preview", () => { video.Visibility = Visibility.Visible; video.Source = new Uri(clip); video.Position = TimeSpan.Zero; video.Play(); }));
            }
        }
        if (m["notes"] is JsonArray notes) foreach (var note in notes) card.Children.Add(Look.T(note!.ToString(), 13, Look.Sub));
        Details(card, "Technical diagnostics", m["diagnosis"]);
        var id = S(m, "id");
        // The tick is kept in reviewed by result id, so it survives re-renders.
        card.Children.Add(Look.Check("I reviewed this result", reviewed.Contains(id), v => { if (v) reviewed.Add(id); else reviewed.Remove(id); }));
        Look.Row(card).Children.Add(ActionButton("Save full-quality file", async () =>
        {
            // This exception goes through Guard, so it appears in a message box rather than the
            // page error box.
            if (!reviewed.Contains(id)) throw new IOException("Review the preview and select “I reviewed this result” first.");
            var result = await engine.Call("get", new { resultId = id });
            // An authorized result goes straight to Save; otherwise checkout opens with this
            // result, and invoice is cleared so the purchase choices show.
            if (Flag(result, "authorized")) await Save(result);
            else { checkoutFrom = current; checkoutResult = result; invoice = null; Navigate("Checkout"); }
        }, true));
    }
    /// <summary>
    /// The suggested name is the source stem plus "-recovered": source "clip.mp4" with extension
    /// "mp4" suggests "clip-recovered.mp4".
    /// </summary>
    private async Task Save(JsonNode m)
    {
        var extension = S(m, "extension");
        var dialog = new SaveFileDialog
        {
            Title = "Export to a new file",
            Filter = extension.ToUpperInvariant() + " file|*." + extension,
            DefaultExt = extension,
            AddExtension = true,
            FileName = Path.GetFileNameWithoutExtension(S(m, "sourceName")) + "-recovered." + extension,
            OverwritePrompt = false,
        };
        // A cancelled dialog returns before any busy state is set.
        if (dialog.ShowDialog(this) != true) return;
        var area = current;
        await Work(area, async () =>
        {
            var saved = await engine.Call("export", new { resultId = S(m, "id"), output = dialog.FileName, confirmOverwrite = true });
            MessageBox.Show(this, S(saved, "saved"), "Export complete", MessageBoxButton.OK, MessageBoxImage.Information);
        });
    }

    private void ProPage()
    {
        var plan = Box("Unlimited PRO", "Unlimited video and photo recovery, photo enhancement, and full-quality exports on this Windows account.");
        plan.Children.Add(Look.T("100 USDT   /   30 days", 26, Look.Ink, true));
        countdown = Look.T("", 19, Look.Mint, true); plan.Children.Add(countdown);
        // Expiry is a Unix time shown in local time with the short general format.
        if (Pro) plan.Children.Add(Look.T(S(account!, "origin") + "   •   " + DateTimeOffset.FromUnixTimeSeconds(N(account!, "expires")).ToLocalTime().ToString("g"), 13, Look.Sub));
        Look.Row(plan).Children.Add(ActionButton(Pro ? "Extend with USDT" : "Pay with USDT", async () =>
        {
            checkoutFrom = current;
            checkoutResult = null;
            // checkoutResult is cleared so checkout treats this as a PRO purchase, and Back
            // returns to this page.
            await Buy("pro");
        }, true));
        var promo = Look.Row(Box("Offline promo code"));
        var code = new PasswordBox { Width = 205, MaxLength = 256, Background = Look.Back, Foreground = Look.Ink, BorderBrush = Look.Line, Padding = new(9), Margin = new(0, 3, 10, 4), VerticalContentAlignment = VerticalAlignment.Center };
        // The box is cleared before the call, so the code leaves the control even if activation
        // fails. The clock restarts with the new account so AccountNow uses the new issued time.
        Func<Task> activate = async () =>
        {
            var text = code.Password;
            code.Clear();
            account = await engine.Call("activate", new { code = text });
            accountClock.Restart();
            Render();
            foot.Text = "Unlimited PRO activated";
        };
        promo.Children.Add(code);
        promo.Children.Add(ActionButton("Activate", activate));
        // Enter runs the same activation through Guard, as the button does.
        code.KeyDown += (_, e) => { if (e.Key == Key.Enter) _ = Guard(activate); };
    }

    /// <summary>
    /// Three states: with no invoice and no result it sends the user to the PRO page; with no
    /// invoice but a result it offers a file or PRO purchase; with an invoice it shows that invoice
    /// by status.
    /// </summary>
    private void Checkout()
    {
        // Cleared so Tick cannot write to another page's label; only the awaiting branch sets it
        // again.
        countdown = null;
        if (invoice is null)
        {
            // Navigate runs a nested Render that draws the PRO page, so this builder returns at
            // once.
            if (checkoutResult is null) { Navigate("Unlimited PRO"); return; }
            var file = Box("One-time export", S(checkoutResult, "sourceName"));
            file.Children.Add(Look.T(BasePrice(N(checkoutResult, "base")) + " USDT", 24, Look.Mint, true));
            Look.Row(file).Children.Add(ActionButton("Pay for this file", () => Buy("file"), true));
            var pro = Box("Unlimited PRO", "30 days of unlimited recovery, enhancement and export.");
            pro.Children.Add(Look.T("100.00 USDT", 24, Look.Ink, true));
            Look.Row(pro).Children.Add(ActionButton("Choose Unlimited PRO", () => Buy("pro")));
            return;
        }
        var order = invoice;
        string status = S(order, "status"), id = S(order, "id"), wallet = S(order, "wallet");
        var card = Box(status, S(order, "name"));
        card.Children.Add(Look.T("Base price   " + BasePrice(N(order, "base")) + " USDT", 14, Look.Sub));
        if (status == "Awaiting Confirmation")
        {
            var block = new Grid();
            block.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) }); block.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            card.Children.Add(block);
            var left = new StackPanel(); block.Children.Add(left);
            // The amount shows all six decimals, matching what Copy Amount puts on the clipboard.
            left.Children.Add(Look.T("Send exactly", 13, Look.Sub)); left.Children.Add(Look.T(Amount(N(order, "amount")) + " USDT", 26, Look.Mint, true));
            left.Children.Add(Look.T("TRON • TRC-20", 14, Look.Ink, true)); left.Children.Add(Look.T(wallet, 14, Look.Ink));
            var actions = Look.Row(left);
            actions.Children.Add(Look.B("Copy Address", () => Copy(wallet)));
            actions.Children.Add(Look.B("Copy Amount", () => Copy(Amount(N(order, "amount")))));
            // The image comes from a bundled asset file, not from the invoice data.
            var qr = new Border { Background = Brushes.White, Padding = new(4), VerticalAlignment = VerticalAlignment.Top, Child = new Image { Source = Look.Bitmap(Look.Asset("wallet.png")), Width = 128, Height = 128 } };
            Grid.SetColumn(qr, 1); block.Children.Add(qr);
            left.Children.Add(Look.T("Time left", 12, Look.Sub)); countdown = Look.T("", 17, Look.Mint, true); left.Children.Add(countdown);
            card.Children.Add(Look.T("The fractional amount identifies this order. The recipient must receive the exact total. Your wallet or exchange may charge a separate fee.", 13, Look.Sub));
        }
        if (status == "Expired") card.Children.Add(Look.T("This payment window has closed. You can still verify a transfer included in a block before expiry.", 14, Look.Sub));
        if (status == "Payment Confirmed")
        {
            card.Children.Add(Look.T("Confirmed on TRON mainnet", 15, Look.Mint, true));
            card.Children.Add(Look.T(S(order, "tx"), 12, Look.Sub));
            // A file invoice fetches its result by the invoice's result id and opens the save
            // dialog; other kinds link to the PRO page.
            if (S(order, "kind") == "file") Look.Row(card).Children.Add(ActionButton("Export this file", async () => { var result = await engine.Call("get", new { resultId = S(order, "result") }); await Save(result); }, true));
            else Look.Row(card).Children.Add(Look.B("View PRO license", () => Navigate("Unlimited PRO")));
        }
        // Verification stays available after expiry; the transaction id is optional, trimmed and
        // at most 64 characters.
        if (status is "Awaiting Confirmation" or "Expired")
        {
            var txId = new TextBox { Padding = new(7), MaxLength = 64, Foreground = Look.Ink, Background = Look.Back, BorderBrush = Look.Line, MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Stretch };
            var details = new StackPanel(); details.Children.Add(txId);
            card.Children.Add(new Expander { Header = "Optional transaction ID", Content = details, Foreground = Look.Mint, Margin = new(0, 5, 0, 6) });
            var actions = Look.Row(card);
            actions.Children.Add(ActionButton("Check Payment", async () =>
            {
                // After verifying, the account is reloaded too, and the page redraws only if
                // checkout is still open.
                var updated = await engine.Call("verify", new { invoiceId = id, txId = txId.Text.Trim() });
                invoice = updated;
                await RefreshAccount();
                if (current == "Checkout") Render();
                foot.Text = S(updated, "status");
            }, true));
            // Cancelling is offered only while awaiting payment and asks for confirmation first.
            if (status == "Awaiting Confirmation") actions.Children.Add(ActionButton("Cancel invoice", async () =>
            {
                if (!Confirm("Cancel this invoice? Only cancel if you have not sent payment.")) return;
                invoice = await engine.Call("cancelInvoice", new { invoiceId = id });
                Render();
            }));
        }
        // Added straight to page, so Back sits below the invoice card in every invoice state.
        Look.Row(page).Children.Add(Look.B("Back", () => Navigate(checkoutFrom)));
    }
    private void Pricing()
    {
        var tiers = Box("Video repair", "One-time export • priced by original file size.");
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new()); grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        tiers.Children.Add(grid);
        // labels and prices are parallel arrays, one grid row per entry.
        var labels = new[] { "Up to 10 MB", "Over 10 MB to 50 MB", "Over 50 MB to 100 MB", "Over 100 MB to 500 MB", "Over 500 MB to 1 GB", "Over 1 GB to 5 GB", "Over 5 GB" };
        var prices = new[] { "1.99", "2.99", "5.00", "7.99", "9.99", "14.99", "19.99" };
        for (var index = 0; index < labels.Length; index++)
        {
            grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
            var a = Look.T(labels[index], 14, Look.Sub); var b = Look.T(prices[index] + " USDT", 14, Look.Ink, true);
            Grid.SetRow(a, index); Grid.SetRow(b, index); Grid.SetColumn(b, 1);
            grid.Children.Add(a); grid.Children.Add(b);
        }
        // This local photos hides the photos field inside this method.
        var photos = Box("Photo services");
        foreach (var line in new[] { "Photo repair   •   0.99 USDT", "2× enhancement   •   0.99 USDT", "4× enhancement   •   1.49 USDT", "Repair + enhancement   •   1.99 USDT" }) photos.Children.Add(Look.T(line, 14));
        photos.Children.Add(Look.T("Network and exchange fees can exceed the photo service price. Check your wallet before sending.", 13, Look.Sub));
        // 720 hours is the same 30 days shown on the PRO page.
        var pro = Box("Unlimited PRO", "100 USDT for 720 hours.");
        Look.Row(pro).Children.Add(Look.B("View Unlimited PRO", () => Navigate("Unlimited PRO")));
    }
    private void About()
    {
        var card = Box();
        card.Children.Add(new Image { Source = Icon, Width = 84, Height = 84, HorizontalAlignment = HorizontalAlignment.Left });
        card.Children.Add(Look.T("SAVE MY VIDEO", 27, Look.Ink, true));
        card.Children.Add(Look.T("Version 1.3", 14, Look.Mint));
        card.Children.Add(Look.T("Your memories deserve a second chance.", 19));
        card.Children.Add(Look.T("NO RECOVERY. NO PAYMENT.", 14, Look.Mint, true));
        card.Children.Add(Look.T("Photos and videos are processed on your computer. Real-ESRGAN enhancement uses models included with the application. A network connection is needed only to verify a USDT payment.", 14, Look.Sub));
        Look.Row(card).Children.Add(Look.B("Third-party notices", () => OpenFolder("licenses")));
    }
    private static void OpenFolder(string name)
    {
        // Explorer opens the named folder under the application directory; ArgumentList passes the
        // path as one argument, so spaces need no manual quoting.
        Process.Start(new ProcessStartInfo("explorer.exe") { UseShellExecute = false, ArgumentList = { Path.Combine(AppContext.BaseDirectory, name) } });
    }
    private void Settings()
    {
        var privacy = Box("Processing", "Media processing and offline promo activation use this Windows account. Original files are opened read-only. Exports require a new filename.");
        privacy.Children.Add(Look.T("Enhancement engine   •   Real-ESRGAN / CPU", 14, Look.Mint));
        var invoices = Box("Payments on this computer");
        Look.Row(invoices).Children.Add(ActionButton("View local invoices", async () =>
        {
            // Orders are loaded only on request; invoicesRead keeps the list visible in later
            // renders.
            history = await engine.Call("orders", null);
            invoicesRead = true;
            Render();
        }));
        if (invoicesRead)
        {
            if (history is JsonArray items)
            {
                if (items.Count == 0) invoices.Children.Add(Look.T("No invoices on this account.", 13, Look.Sub));
                foreach (var o in items)
                    Look.Row(invoices).Children.Add(ActionButton(S(o!, "name") + "   •   " + S(o!, "status"), async () =>
                    {
                        checkoutFrom = "Settings";
                        checkoutResult = null;
                        // Orders are fetched again on click and matched by id; if the id is gone,
                        // First throws and Guard reports it.
                        invoice = (await engine.Call("orders", null)).AsArray().First(v => S(v!, "id") == S(o!, "id"));
                        Navigate("Checkout");
                    }));
            }
        }
    }
    /// <summary>
    /// Mutable per-page photo settings. Auto and Denoise start on, the other options start off, and
    /// the scale starts at 2.
    /// </summary>
    internal sealed class PhotoState
    {
        public string? File;
        public JsonNode? Inspect, Result;
        public readonly List<StrokeInput> Marks = [];
        public bool Auto = true, Denoise = true, Deblur, Exposure, Old, Face, Combined;
        public int Scale = 2;
    }
}
