using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Airwave.Core;
using Microsoft.Win32;

namespace Airwave.Ui;

/// <summary>The few shared pieces every screen builds on: the palette and the small widgets. The palette is a
/// set of brushes the styles reference as dynamic resources; <see cref="Apply"/> just swaps the colours in
/// place, so switching theme repaints everything without telling the screens.</summary>
public static class Kit
{
    // The ten series colours. Fixed, not tweakable.
    public static readonly SolidColorBrush[] Series = new[] { "#4CA8F0", "#3CCB7F", "#F0A429", "#B28CFF", "#2AC3B8", "#FF7A59", "#D4C22B", "#7C8CF8", "#E05C9A", "#8FB339" }
        .Select(h => { var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(h)); b.Freeze(); return b; }).ToArray();

    /// <summary>Each network keeps its colour everywhere, so a line and a table row for the same BSSID match.</summary>
    public static SolidColorBrush SeriesFor(string bssid)
    {
        // The sum of the character codes, times 7, plus the last character's code, taken mod 10,
        // is the same on every run, so a BSSID keeps its colour between sessions. For example,
        // "ab" gives (97 + 98) * 7 + 98 = 1463, which picks Series[3]. An empty string gives 0,
        // which picks Series[0].
        int sum = bssid.Sum(c => (int)c) * 7, last = bssid.Length > 0 ? bssid[^1] : 0;
        return Series[(sum + last) % Series.Length];
    }
    public static SolidColorBrush Signal(double rssi) => Verdict.Level(rssi) switch { 3 or 2 => Good, 1 => Watch, _ => Bad };

    /// <summary>The signal bar: a bar on a track that fills with the level's colour. It needs this app's palette,
    /// so it lives with it.</summary>
    public static Border SignalBar(int rssi, double width = 64)
    {
        // Maps -95 dBm to empty and -40 dBm to full, over a 55 dB span. Dividing by 55.0 keeps the
        // division in floating point. The lower clamp of 0.04 leaves a sliver visible for very
        // weak signals. With the default width of 64, -67 dBm gives 28/55 ≈ 0.51, so the fill is
        // 33; anything at -95 or below gives 3.
        double fill = Math.Round(width * Math.Clamp((rssi + 95) / 55.0, 0.04, 1));
        var track = new Border { Width = width, Height = 6, CornerRadius = new CornerRadius(3), Background = Panel2 };
        track.Child = new Border { Width = fill, Height = 6, CornerRadius = new CornerRadius(3), Background = Signal(rssi), HorizontalAlignment = HorizontalAlignment.Left };
        track.VerticalAlignment = VerticalAlignment.Center;
        return track;
    }
    public static CheckBox Check(string text) => new() { Content = text, Foreground = Fg, FontSize = 13, VerticalContentAlignment = VerticalAlignment.Center };

    /// <summary>Open a link in the browser and keep going. If that fails, the logged line says why.</summary>
    public static void OpenLink(string url)
    {
        // URLs and ms-settings: addresses need the shell to open them. The returned process handle
        // is released straight away because nothing waits on it.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) { Log.Write("Open link: " + ex.Message); }
    }

    /// <summary>A "Save image" button for a graph, with a note beside it that says how the save went.</summary>
    public static FrameworkElement ImageButton(FrameworkElement graph, string name)
    {
        var note = T("", 12, Dim);
        var save = Ghost("Save image");
        save.Click += (_, _) => SaveImage(graph, name, note);
        var row = Across(12, save, note);
        row.HorizontalAlignment = HorizontalAlignment.Right;
        return row;
    }

    /// <summary>Save a graph as a PNG image, once a licence is on; until then that is the way to a licence.</summary>
    public static void SaveImage(FrameworkElement graph, string name, TextBlock note)
    {
        // Without a full licence, the button takes the user to the licence screen instead of
        // saving.
        if (!Licensing.Full) { Navigate?.Invoke("Licence"); return; }
        // The time down to the minute keeps repeated saves on the same day from suggesting the
        // same name.
        var dlg = new SaveFileDialog { FileName = $"{name}-{DateTime.Now:yyyy-MM-dd-HHmm}.png", Filter = "PNG image (*.png)|*.png", DefaultExt = ".png" };
        if (dlg.ShowDialog() != true) return;
        try { WritePng(graph, dlg.FileName); note.Foreground = Good; note.Text = "Saved."; }
        catch (Exception ex) { note.Foreground = Bad; note.Text = "Could not save: " + ex.Message; }
    }

    /// <summary>Render the graph as it is on screen, on a card-coloured margin, at twice the resolution.</summary>
    public static void WritePng(FrameworkElement graph, string file)
    {
        double w = graph.ActualWidth, h = graph.ActualHeight;
        // ActualWidth and ActualHeight stay 0 until layout has run, and a zero-sized bitmap cannot
        // be rendered, so an unmeasured graph is refused here.
        if (w < 1 || h < 1) throw new InvalidOperationException("the graph is not on screen yet");
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(Panel, null, new Rect(0, 0, w + 28, h + 28));
            // Stretch.None draws the graph at its on-screen size inside the margin instead of
            // scaling it to fit the rectangle.
            dc.DrawRectangle(new VisualBrush(graph) { Stretch = Stretch.None }, null, new Rect(14, 14, w, h));
        }
        // The image is 192 dpi, twice the normal 96, so every unit becomes two pixels. A 300×200
        // graph plus its 14-unit margin on each side gives a 656×456 bitmap.
        var bitmap = new RenderTargetBitmap((int)((w + 28) * 2), (int)((h + 28) * 2), 192, 192, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(file);
        png.Save(stream);
    }

    /// <summary>A full-width panel for what keeps this screen from reading the networks, with how to get past it.</summary>
    public static Border ProblemCard(Snapshot s)
    {
        // Returns null when there is no problem, so callers must allow for no card.
        if (s.Problem == "") return null;
        (string head, string why, string link) = s.Problem switch
        {
            Problem.Location => ("Windows is holding back the list of Wi-Fi networks",
                           "This version of Windows only lets apps see nearby Wi-Fi networks while location access is switched on, so turn on Location services (and \"Let desktop apps access your location\") and Airwave carries on by itself.",
                           "Open Location settings"),
            _ => s.Problem is Problem.NoService or Problem.NoAdapter
                ? ("No Wi-Fi adapter found",
                   "This PC has no Wi-Fi adapter that Windows can use, or its Wi-Fi service is not running, so there is nothing to listen with. Plug in or switch on a Wi-Fi adapter and Airwave picks it up by itself.",
                   "")
                : ("Windows could not read the Wi-Fi networks",
                   (s.Detail == "" ? "Wi-Fi may be switched off." : s.Detail) + " Airwave keeps trying.", ""),
        };
        var mark = Glyph("\uE7BA", 22, Watch);                    // the warning triangle
        mark.Margin = new Thickness(0, 2, 16, 0);
        mark.VerticalAlignment = VerticalAlignment.Top;
        var text = Stack(6, T(head, 15, bold: true), T(why, 13, Dim, wrap: true));
        if (link != "")
        {
            var open = new Button { Content = link, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
            // Only the location case has a link, and it always opens the location privacy page.
            open.Click += (_, _) => OpenLink("ms-settings:privacy-location");
            text.Children.Add(open);                              // location is the only fault Airwave has a page for
        }
        var row = new DockPanel();
        DockPanel.SetDock(mark, Dock.Left);
        row.Children.Add(mark);
        row.Children.Add(text);
        return Card(row, 20);
    }
    public static string BandName(string band) => band != "" ? band + " GHz" : "–";

    // ---- palette ----------------------------------------------------------

    /// <summary>(resource, the shared brush to recolour, dark, light). Entries without a brush exist only as
    /// resources.</summary>
    public static readonly SolidColorBrush Bg = new();
    public static readonly SolidColorBrush Side = new();
    public static readonly SolidColorBrush Panel = new();
    public static readonly SolidColorBrush Panel2 = new();
    public static readonly SolidColorBrush Line = new();
    public static readonly SolidColorBrush Fg = new();
    public static readonly SolidColorBrush Dim = new();
    public static readonly SolidColorBrush Faint = new();
    public static readonly SolidColorBrush Accent = new();
    public static readonly SolidColorBrush Good = new();
    public static readonly SolidColorBrush Watch = new();
    public static readonly SolidColorBrush Bad = new();
    public static readonly SolidColorBrush Orange = new();
    public static readonly SolidColorBrush Grey = new();
    public static readonly SolidColorBrush RowHover = new();

    private static readonly (string key, SolidColorBrush brush, string dark, string light)[] Palette =
    {
        ("Bg", Bg, "#131015", "#F5F4F7"), ("Side", Side, "#18141B", "#FCFBFD"), ("Panel", Panel, "#1E1922", "#FFFFFF"),
        ("Panel2", Panel2, "#2A2330", "#ECE9F0"), ("Line", Line, "#352C3C", "#DAD5E0"),
        ("Fg", Fg, "#EEEAF1", "#1F1A24"), ("Dim", Dim, "#A096A8", "#665C70"), ("Faint", Faint, "#73697B", "#91889A"),
        ("Accent", Accent, "#F472B6", "#C2317C"), ("Good", Good, "#3CCB7F", "#1A9A57"), ("Watch", Watch, "#F0B429", "#B37400"),
        ("Bad", Bad, "#EF5B5B", "#D23F3F"),
        ("Orange", Orange, "#FF9F5A", "#D9731F"), ("Grey", Grey, "#7D7386", "#958CA0"),
        ("RowHover", RowHover, "#261F2B", "#F3F0F6"),
        ("OnAccent", null, "#2B0A1B", "#FFFFFF"),
        ("AccentHover", null, "#F9A3D0", "#DA4A94"), ("Selected", null, "#33182A", "#FBE3F0"),
        ("Hover", null, "#231D28", "#EEEBF2"), ("Input", null, "#131015", "#FFFFFF"),
        ("Thumb", null, "#40364A", "#C9C2D1"),
    };

    public static bool IsDark { get; private set; } = true;

    /// <summary>The theme has changed: whatever holds its own colours may redraw them. Everything that draws from
    /// a resource repaints on its own.</summary>
    public static event Action ThemeChanged;

    /// <summary>
    /// Runs before any member is used, so the shared brushes have dark colours even before a theme
    /// is chosen.
    /// </summary>
    static Kit() => Apply(true);

    public static void Apply(bool dark)
    {
        IsDark = dark;
        foreach (var (key, brush, darkHex, lightHex) in Palette)
        {
            var c = (Color)ColorConverter.ConvertFromString(dark ? darkHex : lightHex);
            // The shared brushes are left unfrozen so they can be recoloured in place here, and
            // every element that holds one changes with it.
            if (brush != null) brush.Color = c;
            // Each key gets a new frozen brush rather than a recoloured one. Replacing the
            // resource is what makes dynamic resource references repaint. Before an Application
            // exists, only the shared brushes are updated.
            if (Application.Current != null) Application.Current.Resources[key] = B(c);
        }
        ThemeChanged?.Invoke();
    }

    /// <summary>Apply a theme name, resolving "system" against Windows: the machine's own light-or-dark setting,
    /// which is its Personalize key rather than anything .NET offers.</summary>
    public static void ApplyTheme(string theme) => Apply(theme == "dark" || (theme != "light" && !SystemIsLight()));

    private static bool SystemIsLight()
    {
        try
        {
            using var key = Registry.CurrentUser
                .OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // A missing key, a missing value or a non-DWORD value all count as not light.
            return key?.GetValue("AppsUseLightTheme") is int v && v != 0;
        }
        catch { return false; }
    }

    private static SolidColorBrush B(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

    /// <summary>The same hue at this strength.</summary>
    public static SolidColorBrush Alpha(SolidColorBrush b, byte a) { var c = b.Color; return B(Color.FromArgb(a, c.R, c.G, c.B)); }

    public static TextBlock T(string text, double size = 13, Brush fg = null, bool bold = false, bool wrap = false, bool italic = false) =>
        new() { Text = text, FontSize = size, Foreground = fg ?? Fg, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                FontStyle = italic ? FontStyles.Italic : FontStyles.Normal,
                TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis, TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap };

    public static TextBlock Caption(string text) => new()
    { Text = text.ToUpperInvariant(), FontSize = 11, Foreground = Dim, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10) };

    public static TextBlock Glyph(string glyph, double size = 16, Brush fg = null) => new()
    { Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = size, Foreground = fg ?? Dim, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>A small outlined tag in one colour, with an optional tooltip.</summary>
    public static Border Tag(string text, SolidColorBrush color, string tip = null) => new()
    {
        BorderBrush = color, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
        Padding = new Thickness(5, 0, 5, 1), Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
        ToolTip = tip,
        Child = new TextBlock { Text = text, FontSize = 10.5, Foreground = color, FontWeight = FontWeights.SemiBold }
    };

    public static Border Card(UIElement child, double pad = 16) => new()
    { Background = Panel, BorderBrush = Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(pad), Child = child };

    public static Border Titled(string title, UIElement body)
    {
        var p = new StackPanel();
        p.Children.Add(Caption(title));
        p.Children.Add(body);
        return Card(p);
    }

    public static StackPanel Stack(double gap, params UIElement[] kids)
    {
        var p = new StackPanel();
        for (int i = 0; i < kids.Length; i++)
        {
            // Adds the gap to each child's existing top margin, except the first. Children that
            // are not FrameworkElements get no gap.
            if (i > 0 && kids[i] is FrameworkElement f) f.Margin = new Thickness(f.Margin.Left, f.Margin.Top + gap, f.Margin.Right, f.Margin.Bottom);
            p.Children.Add(kids[i]);
        }
        return p;
    }

    public static Grid Row(double gap, double[] weights, params UIElement[] kids)
    {
        var g = new Grid();
        for (int i = 0; i < kids.Length; i++)
        {
            // With null weights every column is 1*. Otherwise there must be one weight per child.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(weights?[i] ?? 1, GridUnitType.Star) });
            // Overwrites the margin with half a gap on each inner side, so neighbours are exactly
            // one gap apart and the outer edges sit flush.
            if (kids[i] is FrameworkElement f) f.Margin = new Thickness(i == 0 ? 0 : gap / 2, 0, i == kids.Length - 1 ? 0 : gap / 2, 0);
            Grid.SetColumn(kids[i], i);
            g.Children.Add(kids[i]);
        }
        return g;
    }

    public static Grid Row(params UIElement[] kids) => Row(14, null, kids);

    public static StackPanel Across(double gap, params UIElement[] kids)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal };
        for (int i = 0; i < kids.Length; i++)
        {
            if (kids[i] is FrameworkElement f)
            {
                f.VerticalAlignment = VerticalAlignment.Center;
                // Adds the gap to the left of every child but the first, keeping its other
                // margins.
                if (i > 0) f.Margin = new Thickness(f.Margin.Left + gap, f.Margin.Top, f.Margin.Right, f.Margin.Bottom);
            }
            p.Children.Add(kids[i]);
        }
        return p;
    }

    /// <summary>A network's name with its tags beside it: the name where space is left after the tags, cut
    /// before the tags would be pushed off the edge.</summary>
    public static DockPanel Named(TextBlock name, IEnumerable<UIElement> tags)
    {
        var tagRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (var t in tags) tagRow.Children.Add(t);
        var row = new DockPanel { HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 12, 0) };
        DockPanel.SetDock(tagRow, Dock.Right);
        // The tags are docked first, so the name, added last, fills the remaining space and is
        // trimmed before the tags are pushed out.
        row.Children.Add(tagRow);
        name.VerticalAlignment = VerticalAlignment.Center;
        // When the name is cut with an ellipsis, the tooltip still shows it in full.
        name.ToolTip = name.Text;
        row.Children.Add(name);
        return row;
    }

    /// <summary>A screen's bar: the left content fills the row, the button sits on the right, and the note just
    /// before the button.</summary>
    public static DockPanel Bar(UIElement left, Button button, TextBlock note)
    {
        var row = new DockPanel();
        button.HorizontalAlignment = HorizontalAlignment.Right;
        DockPanel.SetDock(button, Dock.Right);
        // Both the button and the note dock right in the order they are added, so the note ends up
        // just left of the button. Left content must come last so it fills the rest of the row.
        row.Children.Add(button);
        note.VerticalAlignment = VerticalAlignment.Center;
        note.Margin = new Thickness(14, 0, 14, 0);
        DockPanel.SetDock(note, Dock.Right);
        row.Children.Add(note);
        row.Children.Add(left);
        return row;
    }

    public static Button Ghost(string text)
    {
        var b = new Button { Content = text };
        // This expects a "Ghost" style among the application resources; FindResource throws if it
        // is missing.
        b.Style = (Style)Application.Current.FindResource("Ghost");
        return b;
    }

    public static Grid Tiles(params Stat[] stats) =>
        Row(stats.Select(s => (UIElement)Card(s)).ToArray());

    public static Ellipse Dot(Brush fill, double size = 10) => new()
    { Width = size, Height = size, Fill = fill, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>A row that is clickable as a whole, with a pale fill while the pointer is over it.</summary>
    public static Border ClickRow(UIElement content, Action click)
    {
        // A transparent background, unlike a null one, makes the whole padded area respond to the
        // pointer, not only the drawn content.
        var row = new Border { Child = content, Background = Brushes.Transparent, CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 7, 8, 7), Cursor = Cursors.Hand };
        row.MouseEnter += (_, _) => row.Background = RowHover;
        row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
        row.MouseLeftButtonUp += (_, _) => click();
        return row;
    }

    // A segmented control: clicking a pill selects it and fires. WrapPanel lets it flow on a narrow window.
    public static WrapPanel Pills((string label, int value)[] options, int initial, Action<int> pick)
    {
        var p = new WrapPanel();
        // A fresh group name makes each set of pills exclusive only among itself, even when
        // several sets share a window.
        var group = Guid.NewGuid().ToString();
        foreach (var (label, value) in options)
        {
            // IsChecked is set in the initializer, before the Checked handler is attached, so the
            // initial selection does not call pick.
            var b = new RadioButton { Content = label, Style = (Style)Application.Current.FindResource("Pill"), GroupName = group, IsChecked = value == initial, Tag = value, Margin = new Thickness(0, 0, 0, 6) };
            b.Checked += (_, _) => pick(value);
            p.Children.Add(b);
        }
        return p;
    }

    // Check the pill whose tag is the value.
    public static void SelectPill(Panel pills, int value)
    {
        foreach (var r in pills.Children.OfType<RadioButton>())
            if (r.Tag is int v && v == value) r.IsChecked = true;
    }

    // A save dialogue for a named CSV export, dated today; null if cancelled.
    public static string AskCsvFile(string name)
    {
        var dlg = new SaveFileDialog { FileName = $"{name}-{DateTime.Now:yyyy-MM-dd}.csv", Filter = "CSV file (*.csv)|*.csv", DefaultExt = ".csv" };
        return dlg.ShowDialog() == true ? dlg.FileName : null;
    }

    /// <summary>Run an export behind its own save dialogue: behind the licence, and saying what it wrote.</summary>
    public static void RunExport(TextBlock note, string name, string what, Func<string, int> write)
    {
        // The licence check comes before the dialogue, so an unlicensed user is never asked for a
        // file.
        if (!Licensing.Full) { Navigate?.Invoke("Licence"); return; }
        string file = AskCsvFile(name);
        if (file == null) return;
        // The write callback returns how many items it wrote, and that count is shown in the note.
        try { int n = write(file); note.Foreground = Good; note.Text = $"Saved {n:N0} {what}."; }
        catch (Exception ex) { note.Foreground = Bad; note.Text = "Could not save: " + ex.Message; }
    }

    /// <summary>How a screen moves on to another, by its name.</summary>
    public static Action<string> Navigate;

    /// <summary>Ask for a scan now.</summary>
    public static Action ScanNow;
}

/// <summary>Docking in a line, for panels built in one expression. Not in Kit, where Dock already names the
/// enum.</summary>
public static class Docking
{
    public static T Dock<T>(this T element, Dock side) where T : FrameworkElement
    {
        DockPanel.SetDock(element, side);
        return element;
    }
}
