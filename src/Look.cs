/*
 * Supplies the dark palette as shared frozen brushes and small factories that build WPF text
 * blocks, buttons, rows, cards and checkboxes already styled with it, plus helpers that load
 * images from disk, locate bundled assets and format byte counts. The factories only create and
 * style controls; Row alone also attaches its result to the given parent, and the others leave
 * placement to the caller.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SaveMyVideo;

/// <summary>
/// The window's palette and the small control factories that Studio and Compare build their pages from.
/// </summary>
internal static class Look
{
    /// <summary>
    /// Built once when the class is first used; because Color freezes each brush, every control can
    /// share these same instances.
    /// </summary>
    public static readonly Brush Back = Color("#10181F"), Rail = Color("#0D141A"), Line = Color("#22313C"), Soft = Color("#1A2A33"),
        Ink = Color("#E8F1F2"), Sub = Color("#8EA3AD"), Mint = Color("#77E6CF");

    /// <summary>
    /// "#RRGGBB" or "#AARRGGBB". The brush is frozen so it can be shared.
    /// </summary>
    public static Brush Color(string hex)
    {
        // ConvertFromString returns object, so the result is cast before wrapping; both the six-
        // and eight-digit forms pass through the same call.
        var brush = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Reads the whole file into memory, so the engine's file is not held open while it is shown.
    /// </summary>
    public static BitmapSource Bitmap(string path)
    {
        var image = new BitmapImage();
        using (var stream = new MemoryStream(File.ReadAllBytes(path)))
        {
            image.BeginInit();
            // OnLoad makes EndInit decode the whole image at once, which is what allows the memory
            // stream to be disposed when the using block ends; a lazily loaded image would later
            // read from a closed stream.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = stream;
            image.EndInit();
        }
        // Freezing makes the bitmap read-only so it can be handed from the thread that loaded it
        // to another one.
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Resolved against the application's base directory, not the current working directory, so it
    /// does not depend on where the program was started.
    /// </summary>
    public static string Asset(string name) => Path.Combine(AppContext.BaseDirectory, "assets", name);

    public static TextBlock T(string text, double size = 14, Brush? brush = null, bool bold = false) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = brush ?? Ink,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        TextWrapping = TextWrapping.Wrap,
        Margin = new(0, 2, 0, 4)
    };

    /// <summary>
    /// A primary button swaps the scheme: mint fill with the dark background colour as text, where
    /// an ordinary one has the soft fill and light ink.
    /// </summary>
    public static Button B(string label, Action click, bool primary = false)
    {
        var button = new Button
        {
            Content = label,
            Padding = new(14, 7, 14, 7),
            Margin = new(0, 4, 8, 4),
            Background = primary ? Mint : Soft,
            Foreground = primary ? Back : Ink,
            BorderBrush = primary ? Mint : Line,
            FontWeight = primary ? FontWeights.SemiBold : FontWeights.Normal,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        // The Click arguments are dropped so callers pass a plain Action.
        button.Click += (_, _) => click();
        return button;
    }

    public static WrapPanel Row(Panel parent)
    {
        var row = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new(0, 4, 0, 2) };
        // Added to the parent before returning, so callers only fill the row with controls.
        parent.Children.Add(row);
        return row;
    }

    public static Border Card(UIElement child) => new()
    {
        Child = child,
        Background = Rail,
        BorderBrush = Line,
        BorderThickness = new(1),
        CornerRadius = new(8),
        Padding = new(18, 14, 18, 14),
        Margin = new(0, 0, 0, 12)
    };

    public static CheckBox Check(string label, bool value, Action<bool> changed)
    {
        // IsChecked is set before the handlers are attached, so the starting value never calls
        // changed; only later toggles do.
        var box = new CheckBox { Content = label, IsChecked = value, Foreground = Ink, Margin = new(0, 5, 16, 5) };
        box.Checked += (_, _) => changed(true);
        box.Unchecked += (_, _) => changed(false);
        return box;
    }

    /// <summary>
    /// 12.4 MB for 13002342 bytes: units of 1024, one decimal from KB up.
    /// </summary>
    public static string Bytes(long size)
    {
        string[] units = ["bytes", "KB", "MB", "GB", "TB"];
        double value = size;
        int unit = 0;
        // Divides by 1024 until below 1024 or at TB, so sizes past 1024 TB still show in TB and
        // negative sizes never enter the loop. Example: 13002342 becomes 12697.6 KB, then 12.4 MB.
        while (value >= 1024 && unit < units.Length - 1) { value /= 1024; unit++; }
        // Below 1024 the exact integer is shown; the invariant culture keeps a dot as decimal
        // separator in any locale, so 1024 gives "1.0 KB".
        return unit == 0 ? $"{size} bytes" : value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " " + units[unit];
    }
}
