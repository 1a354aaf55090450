using System.Windows;
using System.Windows.Media;

namespace Airwave.Ui;

/// <summary>
/// Signal strength by hour of day — one bar per hour, best hour and worst hour called out, an absent hour drawn as air rather than pretended at.
/// Args: 24 mean RSSI values (NaN where nothing was observed), the best hour and the worst hour (both −1 if there is no history yet).
/// </summary>
public sealed class HourBars : FrameworkElement
{
    static readonly Typeface Face = new("Segoe UI");
    double[] _values;
    int _best, _worst;

    public HourBars()
    {
        _values = new double[24];
        _best = _worst = -1;
        Height = 150;
        for (int h = 0; h < 24; h++) _values[h] = double.NaN;
        Kit.ThemeChanged += InvalidateVisual;
    }

    public void Set(double[] values, int best, int worst)
    {
        // The array is stored by reference and indexed 0–23 in OnRender, so it must hold at least
        // 24 entries.
        _values = values;
        _best = best;
        _worst = worst;
        InvalidateVisual();
    }

    FormattedText Text(string s, Brush brush, double size = 11) => new(s, System.Globalization.CultureInfo.CurrentUICulture,
        FlowDirection.LeftToRight, Face, size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w < 60 || h < 40) return;
        // Filling the full rectangle, even with transparent paint, makes the whole control
        // hit-testable.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));

        double left = Text("−90", Kit.Dim).Width + 12;
        double bottom = h - 20, top = 16, axis = w - left - 4;
        double bw = axis / 24;
        Pen grid = new(Kit.Line, 1);
        foreach (int db in new[] { -90, -70, -50 })
        {
            // The grid maps −90 dBm to the bottom and −40 dBm to the top. Example: −70 sits 40% of
            // the way up.
            double y = Math.Round(bottom - (db + 90) / 50.0 * (bottom - top)) + 0.5;
            dc.DrawLine(grid, new Point(left, y), new Point(w - 4, y));
            var t = Text("−" + -db, Kit.Dim);
            dc.DrawText(t, new Point(left - t.Width - 8, y - t.Height / 2));
        }

        for (int hr = 0; hr < 24; hr++)
        {
            double x = left + hr * bw;
            // Hour labels appear every third hour (00, 03 … 21), centred under their bar.
            if (hr % 3 == 0) { var t = Text(hr.ToString("00"), Kit.Dim); dc.DrawText(t, new Point(x + bw / 2 - t.Width / 2, bottom + 4)); }
            double v = _values[hr];
            if (double.IsNaN(v)) continue;                                          // no memory → no bar; silence is never shown as a value
            // Bars are at least 3 px tall, so an hour at or below −90 still shows as present
            // rather than missing.
            double bh = Math.Max(3, Math.Clamp((v + 90) / 50.0, 0, 1) * (bottom - top));
            var bar = new Rect(x + bw * 0.18, bottom - bh, bw * 0.64, bh);
            // Only the best and worst hours are fully opaque; the others are drawn at roughly half
            // opacity.
            dc.DrawRoundedRectangle(Kit.Alpha(Kit.Signal(v), (byte)(hr == _best || hr == _worst ? 255 : 120)), null, bar, 3, 3);
            if (hr == _best || hr == _worst)
            {
                var tag = Text(hr == _best ? "best" : "worst", Kit.Fg, 10.5);
                // The tag is kept inside the plot horizontally and never drawn above the control's
                // top edge.
                dc.DrawText(tag, new Point(Math.Clamp(bar.X + bar.Width / 2 - tag.Width / 2, left, w - tag.Width - 2), Math.Max(0, bar.Y - tag.Height - 1)));
            }
        }
    }
}
