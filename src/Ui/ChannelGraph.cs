using System.Windows;
using System.Windows.Media;
using Airwave.Core;

namespace Airwave.Ui;

/// <summary>
/// Channel occupancy: every observed network drawn as a blob spanning its real width on the real frequency axis, height = signal strength — so you can see
/// at a glance which channel is crowded (stacked blobs) and which could be empty.
/// </summary>
public sealed class ChannelGraph : FrameworkElement
{
    static readonly Typeface Face = new("Segoe UI"), Bold = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
    readonly string _band;
    List<Bss> _networks = [];
    string _home = "", _connected = "";

    public ChannelGraph(string band)
    {
        _band = band;
        Height = 280;
        Kit.ThemeChanged += InvalidateVisual;
    }

    public void Set(IEnumerable<Bss> networks, string home, string connected)
    {
        _networks = [.. networks.Where(n => n.Band == _band).OrderBy(n => n.Rssi)];
        _home = home;
        _connected = connected;
        InvalidateVisual();
    }

    FormattedText Text(string s, Brush brush, double size = 11, bool bold = false) => new(s, System.Globalization.CultureInfo.CurrentUICulture,
        FlowDirection.LeftToRight, bold ? Bold : Face, size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    (double Lo, double Hi)[] Segments() => _band switch
    {
        "2.4" => [(2400, 2484)],
        "5" => [(5160, 5340), (5480, 5730), (5735, 5845)],     // UNII-1/2A, UNII-2C, UNII-3
        _ => SixSegments()
    };

    // 6 GHz runs up to 7125 MHz; only the 160 MHz blocks that actually carry networks are shown, at least 320 MHz wide.
    (double Lo, double Hi)[] SixSegments()
    {
        if (_networks.Count == 0)
            return [(5945, 6425)];                              // the whole U-NII-5; bare axis so an empty band still has a frame to draw in
        double lo = _networks.Min(n => n.Low), hi = _networks.Max(n => n.High);
        // Floors and ceils snap the span to 160 MHz blocks counted from 5945. Example: carriers
        // from 6100 to 6200 give l = 5945, h = 6265, then the 320 MHz minimum stretches h to 6265.
        double l = 5945 + Math.Floor((lo - 5945) / 160) * 160, h = 5945 + Math.Ceiling((hi - 5945) / 160) * 160; // the 160 MHz blocks the carriers actually sit in
        // The result is clamped to 5945…7125, so near the top of the band the 320 MHz minimum can
        // come out narrower.
        return [(Math.Max(5945, l), Math.Min(7125, Math.Max(h, l + 320)))];
    }

    IEnumerable<int> Channels() => _band switch
    {
        "2.4" => Enumerable.Range(1, 13),
        "5" => [36, 40, 44, 48, 52, 56, 60, 64, 100, 104, 108, 112, 116, 120, 124, 128, 132, 136, 140, 144, 149, 153, 157, 161, 165],
        _ => Enumerable.Range(0, 59).Select(i => 1 + i * 4)     // every 4th, 1–233 — the full row is 59 labels wide
    };

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w < 60 || h < 60) return;
        // Filling the full rectangle, even with transparent paint, makes the whole control
        // hit-testable.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));

        // Layout: fixed label gutters, then the frequency axis split into segments; the gap between two segments is a fixed 14 px,
        // and a frequency falling between segments snaps to the nearer segment edge.
        double left = Text("−95", Kit.Dim).Width + 12, right = w - 8;
        var segs = Segments();
        const double gap = 14, top = 22; double bottom = h - 24;               // the bottom gutter carries the channel labels, so a blob can never run into (or hide behind) them
        double axis = right - left, ph = bottom - top;
        // Pixels per MHz after the fixed 14 px gaps are taken out. With three 5 GHz segments the
        // 14 px gap appears twice.
        double perMhz = (axis - gap * (segs.Length - 1)) / segs.Sum(s => s.Hi - s.Lo);
        double X(double f) { double x = left; for (int i = 0; i < segs.Length; i++) { var (a, b) = segs[i]; bool last = i == segs.Length - 1;
            // A frequency inside segment i maps linearly, clamped to 30 MHz past either edge. One
            // in a gap snaps to segment i's right edge when nearer to it; otherwise the loop moves
            // on and the next segment's clamp pulls it to that left edge.
            if (f <= b || last) return x + (Math.Clamp(f, a - 30, b + 30) - a) * perMhz; if (f < segs[i + 1].Lo && f - b < segs[i + 1].Lo - f) return x + (b - a) * perMhz; x += (b - a) * perMhz + gap; }
            return x; }
        // −95 dBm sits on the bottom edge and −25 dBm on the top edge; values outside that range
        // are pinned to those edges.
        double Y(double v) => bottom - Math.Clamp((v + 95) / 70.0, 0, 1) * ph;

        // grid + axis labels (−90…−30)
        var grid = new Pen(Kit.Line, 1);
        foreach (int db in new[] { -90, -80, -70, -60, -50, -40, -30 })
        {
            // Rounding plus 0.5 centres a 1 px line on a device pixel, so it renders crisp instead
            // of blurred across two rows.
            double y = Math.Round(Y(db)) + 0.5;
            dc.DrawLine(grid, new Point(left, y), new Point(right, y));
            var t = Text("−" + -db, Kit.Dim);
            dc.DrawText(t, new Point(left - t.Width - 8, y - t.Height / 2));
        }
        var dbm = Text("dBm", Kit.Faint, 10.5);
        dc.DrawText(dbm, new Point(left - dbm.Width - 8, 2));

        // channel axis — hide a label rather than let it collide with its neighbour (6 GHz channels are 4 apart)
        var chans = Channels().Where(ch => segs.Any(s => Chan.Freq(_band, ch) >= s.Lo && Chan.Freq(_band, ch) <= s.Hi)).ToList();
        // Starts far enough left that the first label always passes the overlap test.
        double lastRight = -100;
        foreach (int ch in chans)
        {
            double x = X(Chan.Freq(_band, ch));
            dc.DrawLine(grid, new Point(Math.Round(x) + 0.5, bottom), new Point(Math.Round(x) + 0.5, bottom + 4));
            var t = Text(ch.ToString(), Kit.Dim);
            // Greedy left-to-right placement. A label is drawn only when it clears the previous
            // drawn label by 5 px; its tick is drawn either way.
            if (x - t.Width / 2 >= lastRight + 5) { dc.DrawText(t, new Point(x - t.Width / 2, bottom + 6)); lastRight = x + t.Width / 2; }
        }
        if (_networks.Count == 0)
        {
            var empty = Text("No networks heard on this band", Kit.Faint, 12);
            dc.DrawText(empty, new Point(left + (axis - empty.Width) / 2, top + (ph - empty.Height) / 2));
            return;
        }

        // blobs — weakest first so yours ends up on top; anything taller than its plot strip is clipped to it rather than escaping into the label gutter
        dc.PushClip(new RectangleGeometry(new Rect(left, 0, axis, bottom + 0.5)));
        var labels = new List<(FormattedText, Point, bool Fg)>();
        // Draw order puts other networks first, then own networks, then the connected BSSID last
        // so it paints on top. Within each group the weakest goes first.
        foreach (var n in _networks.OrderBy(n => n.Bssid == _connected ? 2 : Own(n) ? 1 : 0).ThenBy(n => n.Rssi))
        {
            bool fg = Own(n);
            var color = fg ? Kit.Accent : Kit.SeriesFor(n.Bssid);
            double l = X(n.Low), r = X(n.High), y = Y(n.Rssi);
            // Example: a blob 50 px wide gets 8 px shoulders; 100 px or more caps them at 16 px.
            double shoulder = Math.Min((r - l) * 0.16, 16);          // very narrow sides — enough to soften the corners, not enough to read as a rounded rectangle
            var blob = new StreamGeometry();
            using (var g = blob.Open())
            {
                g.BeginFigure(new Point(l, bottom), true, false);
                g.BezierTo(new Point(l + shoulder * 0.5, bottom), new Point(l + shoulder * 0.5, y), new Point(l + shoulder, y), true, true);
                g.LineTo(new Point(r - shoulder, y), true, true);
                g.BezierTo(new Point(r - shoulder * 0.5, y), new Point(r - shoulder * 0.5, bottom), new Point(r, bottom), true, true);
            }
            // Freezing the geometry after it is built lets WPF skip change tracking on a shape
            // drawn once per render.
            blob.Freeze();
            dc.DrawGeometry(Kit.Alpha(color, fg ? (byte)70 : (byte)28), new Pen(color, n.Bssid == _connected ? 2.6 : fg ? 2.0 : 1.3), blob);
            var t = Text(n.Name, fg ? Kit.Fg : color, 11, fg);
            // Name width follows the blob width plus 40 px, kept between 40 and 170 px, on one
            // line with an ellipsis.
            t.MaxTextWidth = Math.Max(40, Math.Min(170, r - l + 40));
            t.MaxLineCount = 1;
            t.Trimming = TextTrimming.CharacterEllipsis;
            labels.Add((t, new Point((l + r) / 2 - t.Width / 2, y - t.Height - 2), fg));
        }
        // names go along the top like band labels: your network first, any other name that would overlap one already drawn is left out
        var placed = new List<Rect>();
        // Own networks are placed before others, then the highest labels (smallest Y) go first.
        // Own labels are always drawn; others are skipped if they would overlap one already
        // placed.
        foreach (var (t, at, fg) in labels.OrderByDescending(l => l.Fg).ThenBy(l => l.Item2.Y))
        {
            // Keeps the label inside the plot horizontally and never above y = 2. Math.Max stops
            // Clamp from throwing when the label is wider than the plot.
            var box = new Rect(Math.Clamp(at.X, left + 2, Math.Max(left + 2, right - t.Width - 2)), Math.Max(2, at.Y), t.Width, t.Height);
            if (!fg && placed.Any(p => p.IntersectsWith(box))) continue;
            placed.Add(box);
            dc.DrawText(t, box.TopLeft);
        }
        dc.Pop();
    }

    /// <summary>
    /// Both the connected BSSID and every BSSID sharing the home SSID count as own. An empty home
    /// string matches by BSSID only.
    /// </summary>
    bool Own(Bss b) => b.Bssid == _connected || (_home != "" && b.Ssid == _home);
}
