using System.Windows;
using System.Windows.Media;
using Airwave.Core;

namespace Airwave.Ui;

/// <summary>One line on a <see cref="LineChart"/>: a value per time of the chart, NaN where there is none.</summary>
public sealed class ChartSeries
{
    public string Name { get; set; } = "";          // "" draws no legend entry
    public SolidColorBrush Stroke { get; set; } = Kit.Accent;
    public double[] Values { get; set; } = [];
    public bool Fill { get; set; }                  // shade the area under the line
}

/// <summary>
/// Values over time: a value axis, a time axis from <c>from</c> to <c>to</c>, and one line per series. A missing value
/// or a step longer than <see cref="GapSec"/> breaks the line, so time nobody was watching shows as a gap.
/// </summary>
public sealed class LineChart : FrameworkElement
{
    static readonly Typeface Face = new("Segoe UI");
    long[] _times = [];
    long _from, _to;
    ChartSeries[] _series = [];
    List<(double Value, string Label)> _refs = [];

    /// <summary>Left unset, the range is fitted to the data: from 0 to a little over the highest value.</summary>
    public double? YMin { get; set; }
    public double? YMax { get; set; }
    public Func<double, string> Format { get; set; } = v => v.ToString("0");
    /// <summary>Seconds between two neighbouring points beyond which the line is broken.</summary>
    public double GapSec { get; set; } = double.PositiveInfinity;

    /// <summary>Dashed lines across the plot, labelled at the right.</summary>
    public List<(double Value, string Label)> Refs
    {
        get => _refs;
        set { _refs = value; InvalidateVisual(); }
    }

    public LineChart()
    {
        Height = 200;
        Kit.ThemeChanged += InvalidateVisual;
    }

    public void Set(long[] times, long from, long to, params ChartSeries[] series)
    {
        _times = times;
        _from = from;
        _to = to;
        _series = series;
        InvalidateVisual();
    }

    FormattedText Text(string s, Brush brush, double size = 11) => new(s, System.Globalization.CultureInfo.CurrentUICulture,
        FlowDirection.LeftToRight, Face, size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    /// <summary>The runs of consecutive points that are drawn joined: each value present, each step within GapSec.</summary>
    List<List<int>> Pieces(double[] values)
    {
        var pieces = new List<List<int>>();
        List<int>? run = null;
        for (int i = 0; i < _times.Length; i++)
        {
            if (i >= values.Length || double.IsNaN(values[i])) { run = null; continue; }
            if (run == null || _times[i] - _times[run[^1]] > GapSec) pieces.Add(run = []);
            run.Add(i);
        }
        return pieces;
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w < 60 || h < 40) return;
        // Filling the full rectangle, even with transparent paint, makes the whole control hit-testable.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));

        // Unset bounds fit the data: from 0 up to 15% over the highest value, so the top line has air above it.
        double highest = _series.SelectMany(s => s.Values.Take(_times.Length)).Where(v => !double.IsNaN(v)).DefaultIfEmpty(0).Max();
        double lo = YMin ?? 0, hi = YMax ?? Math.Max(1, highest * 1.15);
        if (hi <= lo) hi = lo + 1;

        var named = _series.Where(s => s.Name != "").ToList();
        double top = named.Count > 0 ? 24 : 10, bottom = h - 20;
        var ticks = Enumerable.Range(0, 5).Select(i => lo + (hi - lo) * i / 4).ToList();
        double left = ticks.Max(v => Text(Format(v), Kit.Dim).Width) + 12, right = w - 4;
        double span = Math.Max(1, _to - _from);
        double X(long t) => left + (t - _from) / span * (right - left);
        // Values outside the range are pinned to the plot's edges.
        double Y(double v) => bottom - Math.Clamp((v - lo) / (hi - lo), 0, 1) * (bottom - top);

        var grid = new Pen(Kit.Line, 1);
        foreach (var v in ticks)
        {
            // Rounding plus 0.5 puts a 1 px line on a device pixel, so it stays crisp.
            double y = Math.Round(Y(v)) + 0.5;
            dc.DrawLine(grid, new Point(left, y), new Point(right, y));
            var t = Text(Format(v), Kit.Dim);
            dc.DrawText(t, new Point(left - t.Width - 8, y - t.Height / 2));
        }

        // Five time labels across the span: hours and minutes up to a day, day and month beyond.
        string when = _to - _from <= Time.Day ? "HH:mm" : "d MMM";
        for (int i = 0; i <= 4; i++)
        {
            long at = _from + (long)(span * i / 4);
            var t = Text(Fmt.Local(at).ToString(when), Kit.Dim);
            double x = Math.Clamp(X(at) - t.Width / 2, left, right - t.Width);
            dc.DrawText(t, new Point(x, bottom + 4));
        }

        var dash = new Pen(Kit.Faint, 1) { DashStyle = DashStyles.Dash };
        foreach (var (value, label) in _refs)
        {
            double y = Math.Round(Y(value)) + 0.5;
            dc.DrawLine(dash, new Point(left, y), new Point(right, y));
            var t = Text(label, Kit.Faint, 10.5);
            dc.DrawText(t, new Point(right - t.Width - 2, y - t.Height - 1));
        }

        // The legend runs along the top, a short line in the stroke colour before each name.
        double lx = left;
        foreach (var s in named)
        {
            dc.DrawLine(new Pen(s.Stroke, 2), new Point(lx, 9), new Point(lx + 14, 9));
            var t = Text(s.Name, Kit.Dim);
            dc.DrawText(t, new Point(lx + 19, 9 - t.Height / 2));
            lx += t.Width + 36;
        }

        if (_times.Length == 0) return;
        dc.PushClip(new RectangleGeometry(new Rect(left, 0, right - left, h)));
        foreach (var s in _series)
        {
            var pen = new Pen(s.Stroke, 1.8) { LineJoin = PenLineJoin.Round };
            var shade = s.Fill ? Kit.Alpha(s.Stroke, 40) : null;
            foreach (var run in Pieces(s.Values))
            {
                var points = run.Select(i => new Point(X(_times[i]), Y(s.Values[i]))).ToList();
                if (shade != null)
                {
                    var area = new StreamGeometry();
                    using (var g = area.Open())
                    {
                        g.BeginFigure(new Point(points[0].X, bottom), true, true);
                        g.PolyLineTo(points, false, false);
                        g.LineTo(new Point(points[^1].X, bottom), false, false);
                    }
                    area.Freeze();
                    dc.DrawGeometry(shade, null, area);
                }
                var line = new StreamGeometry();
                using (var g = line.Open())
                {
                    g.BeginFigure(points[0], false, false);
                    g.PolyLineTo(points.Skip(1).ToList(), true, true);
                }
                line.Freeze();
                dc.DrawGeometry(null, pen, line);
            }
        }
        dc.Pop();
    }
}
