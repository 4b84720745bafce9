/*
 * Shows an original image beside a processed result with a draggable split, zoom, pan and optional
 * mask painting, and runs a Node script as a child process that it talks to over line-delimited
 * JSON. Compare keeps every image and overlay on one Canvas and rebuilds the overlays on each
 * Draw. Mask strokes live in a list the caller passes in, so the fullscreen copy edits the same
 * strokes. Engine gives each Call an id and parks a TaskCompletionSource until ReadLoop sees a
 * reply with that id; lines without a matching id go to Notice. ProcessBudget ties the child's
 * lifetime to the app, and Main starts the WPF application.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace SaveMyVideo;

/// <summary>
/// One brush stroke. Each point is an [x, y] pair given as fractions (0..1) of the displayed
/// image's width and height. Draw turns radius into a line thickness of 2 × radius × the image's
/// shorter displayed side.
/// </summary>
internal sealed class StrokeInput
{
    public List<double[]> points { get; set; } = new();
    public double radius { get; set; }
}

internal sealed class Compare : StackPanel
{
    const string Backdrop = "#0B1219";
    readonly Canvas stage;
    readonly Image first;
    readonly Image? second;
    readonly List<StrokeInput>? marks;
    readonly string before;
    readonly string? after;
    readonly Slider? split;
    readonly bool full;
    /// <summary>
    /// Zoom runs from 1 to 12. dx and dy are the pan offset in stage pixels, and Draw clamps them.
    /// </summary>
    double zoom = 1;
    double dx;
    double dy;
    /// <summary>
    /// The displayed image rectangle in stage coordinates. Draw writes it and Inside and Add read
    /// it, so until the first Draw w and h are 0 and Inside rejects every point.
    /// </summary>
    double w;
    double h;
    double left;
    double top;
    /// <summary>
    /// The current brush radius as a fraction. The size slider moves it between .003 and .085, and
    /// each new stroke copies it.
    /// </summary>
    double pen = .018;
    bool panning;
    Point last;
    /// <summary>
    /// The stroke being painted, or null when no left-drag is in progress.
    /// </summary>
    StrokeInput? stroke;

    /// <summary>
    /// The mask list is stored and changed in place, not copied. The first image must sit at child
    /// index 0 and the second at index 1, because Draw removes every child past them.
    /// </summary>
    public Compare(string original, string? result, List<StrokeInput>? mask = null, bool fullscreen = false)
    {
        stage = new Canvas { ClipToBounds = true, Background = Look.Color(Backdrop), Focusable = true };
        before = original;
        after = result;
        marks = mask;
        full = fullscreen;
        first = new Image { Source = Look.Bitmap(original), Stretch = Stretch.Uniform, IsHitTestVisible = false };
        stage.Children.Add(first);
        if (result != null)
        {
            second = new Image { Source = Look.Bitmap(result), Stretch = Stretch.Uniform, IsHitTestVisible = false };
            stage.Children.Add(second);
        }

        stage.Height = full ? 470 : 292;
        Children.Add(stage);

        var row = Look.Row(this);
        if (second != null)
        {
            Children.Add(Look.T("Original on the left     •     Processed on the right", 12, Look.Sub));
            split = new Slider { Minimum = 0, Maximum = 1, Value = .5, Width = 144, VerticalAlignment = VerticalAlignment.Center, Margin = new(4, 0, 14, 0) };
            AutomationProperties.SetName(split, "Before / After");
            row.Children.Add(split);
            split.ValueChanged += (_, _) => Draw();
        }

        row.Children.Add(Look.B("Zoom out", () => Scale(.8)));
        row.Children.Add(Look.B("Zoom in", () => Scale(1.25)));
        row.Children.Add(Look.B("Reset zoom", () => { zoom = 1; dx = dy = 0; Draw(); }));
        if (!full)
        {
            row.Children.Add(Look.B("Fullscreen", () =>
            {
                // The fullscreen view shares the same marks list. The Draw that runs after the
                // dialog closes repaints this view with any strokes added there.
                var view = new Compare(before, after, marks, true);
                var win = new Window
                {
                    Title = "SAVE MY VIDEO • Preview",
                    Owner = Window.GetWindow(this),
                    Background = Look.Back,
                    WindowState = WindowState.Maximized,
                    Content = new ScrollViewer { Content = view, Padding = new(20) }
                };
                // The stage height follows the window, leaving 175 pixels for the controls, with a
                // floor of 160.
                win.SizeChanged += (_, _) => view.stage.Height = Math.Max(160, win.ActualHeight - 175);
                win.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) win.Close(); };
                win.ShowDialog();
                Draw();
            }));
        }

        if (mask != null)
        {
            Children.Add(Look.T("Brush over missing areas. Right-drag to pan. Use the wheel to zoom.", 12, Look.Sub));
            var tools = Look.Row(this);
            tools.Children.Add(Look.T("Brush size", 13, Look.Sub));
            var size = new Slider { Minimum = .003, Maximum = .085, Value = pen, Width = 140, Margin = new(10, 0, 16, 0) };
            AutomationProperties.SetName(size, "Brush size");
            size.ValueChanged += (_, _) => pen = size.Value;
            tools.Children.Add(size);
            // Each undo removes the most recent whole stroke, not a single point.
            tools.Children.Add(Look.B("Undo stroke", () => { if (marks!.Count > 0) marks.RemoveAt(marks.Count - 1); Draw(); }));
            tools.Children.Add(Look.B("Clear mask", () => { marks!.Clear(); Draw(); }));
        }

        stage.SizeChanged += (_, _) => Draw();
        stage.MouseWheel += (_, e) => { Scale(e.Delta > 0 ? 1.25 : .8); e.Handled = true; };
        stage.MouseDown += (_, e) =>
        {
            last = e.GetPosition(stage);
            // A left button with a mask starts a stroke. Any other button, or a left button
            // without a mask, starts panning.
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left && marks != null)
            {
                // A click outside the image, or one made after 2048 strokes, returns before
                // CaptureMouse, so no capture or drag starts.
                if (!Inside(last) || marks.Count >= 2048) return;
                stroke = new StrokeInput { radius = pen };
                marks.Add(stroke);
                Add(last);
            }
            else panning = true;
            // The capture keeps MouseMove and MouseUp arriving after the cursor leaves the stage.
            stage.CaptureMouse();
        };
        stage.MouseMove += (_, e) =>
        {
            var now = e.GetPosition(stage);
            if (panning) { dx += now.X - last.X; dy += now.Y - last.Y; Draw(); }
            else if (stroke != null && Inside(now)) Add(now);
            last = now;
        };
        stage.MouseUp += (_, _) => Finish();
        // Losing capture resets the drag state even without a MouseUp. Finish's
        // ReleaseMouseCapture also raises this event.
        stage.LostMouseCapture += (_, _) => { stroke = null; panning = false; };
    }

    void Finish() { stroke = null; panning = false; stage.ReleaseMouseCapture(); }

    void Scale(double factor)
    {
        // Example: a zoom of 1 times .8 gives .8, which clamps back to 1. At zoom 1 the pan is
        // cleared, since the image fits the stage.
        zoom = Math.Clamp(zoom * factor, 1, 12);
        if (zoom == 1) dx = dy = 0;
        Draw();
    }

    bool Inside(Point p) => w > 0 && h > 0 && p.X >= left && p.X <= left + w && p.Y >= top && p.Y <= top + h;

    void Add(Point p)
    {
        // After 5000 points, further points in the stroke are dropped without notice, while the
        // stroke itself stays active.
        if (stroke!.points.Count >= 5000) return;
        // Converts stage coordinates to image fractions. A point at left + w/2 stores an x of 0.5,
        // so strokes stay in place after zooming or panning.
        stroke.points.Add(new double[] { (p.X - left) / w, (p.Y - top) / h });
        Draw();
    }

    void Draw()
    {
        double sw = stage.ActualWidth;
        double sh = stage.ActualHeight;
        if (sw < 1 || sh < 1) return;
        // Layout uses only the first image's pixel size. The second image is placed in the same
        // rectangle.
        var source = (System.Windows.Media.Imaging.BitmapSource)first.Source!;
        // Fits the image to the stage, then applies zoom. Example: a 1920×1080 image on an 800×292
        // stage gives min(0.417, 0.270) = 0.270, so at zoom 1 the image shows as about 519×292.
        double scale = Math.Min(sw / source.PixelWidth, sh / source.PixelHeight) * zoom;
        w = source.PixelWidth * scale;
        h = source.PixelHeight * scale;
        // Panning may shift the image by at most half its overflow. Example: at zoom 2 the image
        // is 1038 wide, so dx is held within ±119 on an 800-wide stage.
        double rangeX = Math.Max(0, (w - sw) / 2);
        double rangeY = Math.Max(0, (h - sh) / 2);
        dx = Math.Clamp(dx, -rangeX, rangeX);
        dy = Math.Clamp(dy, -rangeY, rangeY);
        left = (sw - w) / 2 + dx;
        top = (sh - h) / 2 + dy;

        // Removes the split line and stroke shapes added by the previous Draw, keeping only the
        // image elements.
        int keep = second == null ? 1 : 2;
        while (stage.Children.Count > keep) stage.Children.RemoveAt(stage.Children.Count - 1);
        var images = second == null ? new[] { first } : new[] { first, second };
        foreach (var image in images)
        {
            image.Width = w;
            image.Height = h;
            Canvas.SetLeft(image, left);
            Canvas.SetTop(image, top);
        }

        if (second != null)
        {
            // The split position is a fraction of the stage width, not the image width. The clip
            // is in the second image's own coordinates, so the processed image shows only to the
            // right of the line.
            double x = sw * (split?.Value ?? .5);
            double clipLeft = Math.Clamp(x - left, 0, w);
            second.Clip = new RectangleGeometry(new(clipLeft, 0, w - clipLeft, h));
            stage.Children.Add(new System.Windows.Shapes.Line
            {
                X1 = x,
                X2 = x,
                Y1 = Math.Max(0, top),
                Y2 = Math.Min(sh, top + h),
                Stroke = Look.Mint,
                StrokeThickness = 2,
                IsHitTestVisible = false
            });
        }

        if (marks == null) return;
        foreach (var shape in marks)
        {
            if (shape.points.Count == 0) continue;
            // Example: a radius of .018 with a shorter side of 292 gives about 10.5 pixels.
            // Thickness never drops below 2.
            double thick = Math.Max(2, 2 * shape.radius * Math.Min(w, h));
            var paint = Look.Color("#BC77E6CF");
            var points = new PointCollection(shape.points.Select(p => new Point(left + p[0] * w, top + p[1] * h)));
            // A single-point stroke, such as a plain click, is drawn as a filled circle of the
            // stroke's thickness.
            if (points.Count == 1)
            {
                var dot = new System.Windows.Shapes.Ellipse { Width = thick, Height = thick, Fill = paint, IsHitTestVisible = false };
                Canvas.SetLeft(dot, points[0].X - thick / 2);
                Canvas.SetTop(dot, points[0].Y - thick / 2);
                stage.Children.Add(dot);
            }
            else stage.Children.Add(new System.Windows.Shapes.Polyline
            {
                Points = points,
                Stroke = paint,
                StrokeThickness = thick,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                IsHitTestVisible = false
            });
        }
    }
}

internal sealed class Engine : IDisposable
{
    readonly Process process;
    long sequence;
    /// <summary>
    /// Calls waiting for a reply, keyed by the id sent with each request.
    /// </summary>
    readonly System.Collections.Concurrent.ConcurrentDictionary<long, TaskCompletionSource<JsonNode?>> pending = new();
    /// <summary>
    /// Lets only one write run at a time, so lines from concurrent Calls and Cancel never
    /// interleave on stdin.
    /// </summary>
    readonly SemaphoreSlim writer = new(1);

    public event Action<JsonNode?>? Notice;

    public Engine()
    {
        string folder = AppContext.BaseDirectory;
        var info = new ProcessStartInfo(Path.Combine(folder, "runtime", "node.exe"))
        {
            WorkingDirectory = folder,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new System.Text.UTF8Encoding(false),
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8
        };
        // Runs the bundled node.exe on desktop/service.mjs from the application folder.
        info.ArgumentList.Add(Path.Combine(folder, "desktop", "service.mjs"));
        process = Process.Start(info) ?? throw new IOException("Cannot start the recovery engine.");
        ProcessBudget.Attach(process);
        // Both loops start without being awaited and run until the child's output streams end.
        ReadLoop();
        DrainError();
    }

    /// <summary>
    /// Reads stderr and throws it away, so the child never blocks on a full error pipe.
    /// </summary>
    async Task DrainError()
    {
        try { while (await process.StandardError.ReadLineAsync() != null) { } }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }

    async Task ReadLoop()
    {
        try
        {
            while (true)
            {
                string? line = await process.StandardOutput.ReadLineAsync();
                if (line == null) break;
                // A line that is not valid JSON throws. The catch then fails the pending calls and
                // the loop ends.
                JsonNode? item = JsonNode.Parse(line);
                // A reply carries the request's id plus either error, which fails the call with an
                // IOException, or value, which becomes the result.
                if (item?["id"] != null && pending.TryRemove((long)item["id"]!, out var source))
                {
                    if (item["error"] != null) source.TrySetException(new IOException((string)item["error"]!));
                    else source.TrySetResult(item["value"]);
                }
                else if (item != null) Notice?.Invoke(item);
            }
        }
        catch (Exception ex) { Fail(ex); }
        finally { Fail(new IOException("The recovery engine stopped. Reopen SAVE MY VIDEO and try again.")); }
    }

    void Fail(Exception e)
    {
        // TryRemove keeps an entry from being completed twice when Call's finally removes it at
        // the same time.
        foreach (long id in pending.Keys)
            if (pending.TryRemove(id, out var source)) source.TrySetException(e);
    }

    async Task Send(string line)
    {
        await writer.WaitAsync();
        try { await process.StandardInput.WriteLineAsync(line); await process.StandardInput.FlushAsync(); }
        finally { writer.Release(); }
    }

    public async Task<JsonNode?> Call(string op, object? fields = null)
    {
        long id = Interlocked.Increment(ref sequence);
        // Fields must serialize to a JSON object. The id and op set next overwrite any fields of
        // the same name.
        var request = fields == null ? new JsonObject() : JsonSerializer.SerializeToNode(fields)!.AsObject();
        request["id"] = id;
        request["op"] = op;
        // Continuations run asynchronously, so awaiting code never runs inside ReadLoop's
        // TrySetResult and stalls the reading.
        var source = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry is registered before sending, so a fast reply always finds its waiting caller.
        pending[id] = source;
        try
        {
            await Send(request.ToJsonString());
            return await source.Task;
        }
        finally { pending.TryRemove(id, out _); }
    }

    /// <summary>
    /// Cancel carries no id, so no reply is awaited. The task completes once the line is written.
    /// </summary>
    public Task Cancel() => Send("{\"op\":\"cancel\"}");

    public void Dispose()
    {
        try
        {
            // Closing stdin comes first. Kill(true) then ends the child and its descendants if it
            // is still running.
            process.StandardInput.Close();
            if (!process.HasExited) process.Kill(true);
        }
        catch (InvalidOperationException) { }
        finally { process.Dispose(); }
    }
}

/// <summary>
/// Puts the engine into a Windows job object that ends it and its children when the app ends, even
/// on a crash. Where there are no job objects it does nothing.
/// </summary>
[SuppressUnmanagedCodeSecurity]
internal static class ProcessBudget
{
    /// <summary>
    /// These select the extended limit information class and the flag that ends every process in
    /// the job when the job's last handle closes.
    /// </summary>
    const int ExtendedLimitInformation = 9;
    const uint KillOnJobClose = 0x2000;
    // Never closed: the handle closes when the app's process ends, and the job then ends the engine.
    static IntPtr job;
    static readonly object gate = new();

    /// <summary>
    /// Mirrors the native extended limit structure field for field. Its size goes to the API
    /// through Marshal.SizeOf, so the layout must match exactly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Limits
    {
        public long PerProcessUserTimeLimit, PerJobUserTimeLimit;
        public uint LimitFlags;
        public UIntPtr MinimumWorkingSetSize, MaximumWorkingSetSize;
        public uint ActiveProcessLimit;
        public UIntPtr Affinity;
        public uint PriorityClass, SchedulingClass;
        public ulong ReadOperations, WriteOperations, OtherOperations, ReadBytes, WriteBytes, OtherBytes;
        public UIntPtr ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr CreateJobObject(IntPtr attributes, string? name);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool SetInformationJobObject(IntPtr job, int type, ref Limits info, int length);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);

    /// <summary>
    /// Creates one job the first time under the lock, then reuses it for every later engine. Any
    /// failure throws an IOException carrying the system error message.
    /// </summary>
    public static void Attach(Process process)
    {
        if (!OperatingSystem.IsWindows()) return;
        lock (gate)
        {
            if (job == IntPtr.Zero)
            {
                var created = CreateJobObject(IntPtr.Zero, null);
                var limits = new Limits { LimitFlags = KillOnJobClose };
                if (created == IntPtr.Zero || !SetInformationJobObject(created, ExtendedLimitInformation, ref limits, Marshal.SizeOf<Limits>()))
                    throw new IOException("Cannot limit the recovery engine's lifetime: " + Marshal.GetLastPInvokeErrorMessage());
                job = created;
            }
            if (!AssignProcessToJobObject(job, process.Handle))
                throw new IOException("Cannot attach the recovery engine: " + Marshal.GetLastPInvokeErrorMessage());
        }
    }
}

internal static class Program
{
    /// <summary>
    /// WPF requires the UI thread to be single-threaded apartment.
    /// </summary>
    [STAThread]
    static void Main() => new Application().Run(new Studio());
}
