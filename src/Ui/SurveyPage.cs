/*
 * Builds a page where the user names a spot and starts a measurement through App.Rec.MeasureAsync.
 * Progress callbacks are marshalled onto the UI thread to drive a bar and a countdown. When a run
 * ends, the page marks itself dirty and calls App.Refresh. Update receives LiveData and keeps the
 * Measure button in step with the connection. Only when dirty, it rebuilds the spot buttons, a
 * per-spot comparison of the two first-listed measurements, and a table of all measurements from
 * App.Data.Measures().
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Airwave.Core;

namespace Airwave.Ui;

/// <summary>
/// "Measure a spot": walk to each of the house's spots with the window open,
/// type a name, and press Measure. 30 seconds of per-second readings are
/// averaged and stored. Every spot can be measured again later, so this is
/// also where the user checks whether moving the router or changing its
/// channel actually changed anything.
/// </summary>
public sealed class SurveyPage : PageBase
{
    private readonly TextBox _name;
    private readonly Button _measure;
    private readonly TextBlock _status, _note;
    private readonly Border _progress, _track;
    private readonly WrapPanel _spots;
    private readonly StackPanel _compare;
    private readonly Table _all;
    /// <summary>
    /// Non-null only while a measurement is in flight. It blocks a second start, and it keeps
    /// Update from re-enabling the button mid-run. Its token is what MeasureAsync receives.
    /// </summary>
    private CancellationTokenSource? _running;
    /// <summary>
    /// Starts true so the first Update builds the lists. Later it is raised by Shown, by a finished
    /// run and by a deletion.
    /// </summary>
    private bool _dirty = true;

    public override string Title => "Room survey";

    public SurveyPage()
    {
        _name = new TextBox { Width = 240 };
        _measure = new Button { Content = "Measure", MinWidth = 110 };
        _status = Kit.T("", 13, Kit.Dim, false, true);
        _note = Kit.T("", 12.5, Kit.Dim);
        _progress = new Border { Height = 6, CornerRadius = new CornerRadius(3), Background = Kit.Accent, HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
        _track = new Border { Height = 6, Width = 480, CornerRadius = new CornerRadius(3), Background = Kit.Panel2, HorizontalAlignment = HorizontalAlignment.Left, Visibility = Visibility.Collapsed };
        _spots = new WrapPanel();
        _compare = new StackPanel();
        _all = new Table(("When", 1.1, false), ("Spot", 1.2, false), ("Average", 0.9, false),
            ("Lowest to highest", 1.2, false), ("Link speed", 0.9, false), ("Access point", 1.3, false), ("Channel", 0.9, false));

        // Both the button and Enter in the name box lead to Measure. The _running check there
        // stops a double press from starting two runs.
        _measure.Click += async (_, _) => await Measure();
        _name.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await Measure(); };

        var export = Kit.Ghost("Export CSV");
        export.Click += (_, _) => Kit.RunExport(_note, "airwave-rooms", "measurements", f => Export.Measures(App.Data, f));

        _track.Child = _progress;
        Content = Kit.Stack(14,
            Kit.Titled("Measure a spot", Kit.Stack(10,
                Kit.T("Take the PC to a spot, give the spot a name, and press Measure. Airwave reads the signal " +
                      "once a second for 30 seconds and saves the average. Keep the PC still while it measures.", 12.5, Kit.Dim, false, true),
                Kit.Across(10, _name, _measure),
                _spots, _track, _status)),
            Kit.Card(Kit.Stack(10,
                Kit.Bar(Kit.Caption("Spots compared"), export, _note),
                _compare,
                Kit.T("Measure a spot again after moving the router or changing its channel: the change column " +
                      "shows whether it helped. A difference of 3 dBm or less is within normal wobble.", 12, Kit.Faint, false, true)), 16),
            Kit.Titled("Every measurement", _all));
    }

    /// <summary>
    /// Forces a rebuild on the next Update, so relative times formatted against d.Now are
    /// refreshed.
    /// </summary>
    public override void Shown() => _dirty = true;

    /// <summary>fill the box with the spot's name and measure it</summary>
    public Task MeasureNow(string spot)
    {
        _name.Text = spot;
        return Measure();
    }

    private async Task Measure()
    {
        if (_running != null) return;
        var spot = _name.Text.Trim();
        // A blank or whitespace-only name is rejected before any state changes, so nothing needs
        // undoing.
        if (spot == "") { _status.Foreground = Kit.Bad; _status.Text = "Give the spot a name first, for example \"bedroom\" or \"office desk\"."; _name.Focus(); return; }

        _running = new CancellationTokenSource();
        _measure.IsEnabled = _name.IsEnabled = false;
        _track.Visibility = Visibility.Visible;
        _status.Foreground = Kit.Dim;
        try
        {
            // The callback gets the step n, the total of and the current reading. For n = 12, of =
            // 30 the bar becomes 480 × 12 / 30 = 192 wide and the text says 18 seconds to go. A
            // reading of 0 is shown as not connected.
            var (m, message) = await App.Rec.MeasureAsync(spot, (n, of, rssi) => Dispatcher.Invoke(() =>
            {
                _progress.Width = _track.Width * n / of;
                _status.Text = $"Measuring \"{spot}\": {of - n} seconds to go" +
                               (rssi != 0 ? ", " + Fmt.Dbm(rssi) + " now" : ", not connected");
            }), _running.Token);
            // A null measurement means none was saved, and the returned message explains why.
            if (m == null) { _status.Foreground = Kit.Bad; _status.Text = message; }
            else
            {
                _status.Foreground = Kit.Good;
                _status.Text = $"Saved \"{spot}\": {Fmt.Dbm(m.Rssi)} on average ({Verdict.Name(m.Rssi).ToLowerInvariant()}), between {Fmt.Dbm(m.Min)} and {Fmt.Dbm(m.Max)}.";
            }
        }
        catch (OperationCanceledException) { _status.Text = ""; }
        catch (Exception ex) { Log.Write("Measure: " + ex); _status.Foreground = Kit.Bad; _status.Text = "The measurement failed: " + ex.Message; }
        // Runs after success and after both caught cases, so the bar, the guard and the controls
        // are always restored before lists are rebuilt.
        _progress.Width = 0;
        _track.Visibility = Visibility.Collapsed;
        _running = null;
        _measure.IsEnabled = _name.IsEnabled = true;
        _dirty = true;
        App.Refresh();
    }

    public override void Update(LiveData d)
    {
        // The button follows connection state only when idle, since Measure manages it during a
        // run.
        if (_running == null) _measure.IsEnabled = d.Connected;
        // The hint only replaces an empty status, so a result or error stays visible. It is
        // cleared again only if the status still holds exactly that hint.
        if (_running == null && !d.Connected && _status.Text == "")
        { _status.Foreground = Kit.Dim; _status.Text = "Connect this PC to Wi-Fi to measure."; }
        else if (_running == null && d.Connected && _status.Text == "Connect this PC to Wi-Fi to measure.")
            _status.Text = "";
        // Everything below is rebuilt only when dirty, not on every live update.
        if (!_dirty) return;
        _dirty = false;

        var all = App.Data.Measures();
        // Grouping ignores case, so "Office" and "office" are one spot, keyed by the spelling seen
        // first. GroupBy keeps source order, so g.First() is the first entry Measures() returned
        // for the spot. Groups are ranked by that entry's signal, strongest first.
        var spots = all.GroupBy(m => m.Spot, StringComparer.OrdinalIgnoreCase).OrderByDescending(g => g.First().Rssi).ToList();

        _spots.Children.Clear();
        // Buttons are listed alphabetically, unlike the comparison rows, which follow signal
        // strength.
        foreach (var g in spots.OrderBy(g => g.Key))
        {
            var b = Kit.Ghost(g.Key);
            b.Margin = new Thickness(0, 0, 8, 6);
            b.ToolTip = "Measure this spot again";
            // Only fills the name; the user still presses Measure.
            b.Click += (_, _) => { _name.Text = g.Key; _name.Focus(); };
            _spots.Children.Add(b);
        }
        _spots.Visibility = spots.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        _compare.Children.Clear();
        if (spots.Count == 0)
        {
            _compare.Children.Add(Kit.T("No spots measured yet.", 12.5, Kit.Faint));
        }
        else
        {
            // One weight per column, shared by the header and every row so their columns line up.
            double[] w = { 1.5, 1.7, 1.1, 1.2, 1.2, 0.7, 0.5 };
            var head = RowGrid(new[] { "Spot", "Latest", "Verdict", "Before that", "Change", "Times", "" }
                .Select(h => (UIElement)Kit.T(h, 11.5, Kit.Dim, bold: true)).ToArray(), w);
            head.Margin = new Thickness(8, 0, 8, 6);
            _compare.Children.Add(head);
            _compare.Children.Add(new Border { Height = 1, Background = Kit.Line });

            foreach (var g in spots)
            {
                var latest = g.First();
                var before = g.Skip(1).FirstOrDefault();
                // With a single measurement there is no earlier value, so diff stays 0 and the
                // later cells show a dash.
                var diff = before == null ? 0 : latest.Rssi - before.Rssi;
                var remove = Kit.Glyph("\uE74D", 13, Kit.Faint);
                remove.Cursor = Cursors.Hand;
                remove.ToolTip = "Delete this spot and its measurements";
                remove.MouseLeftButtonUp += (_, _) =>
                {
                    // Deletion happens only after the user confirms with OK. It removes every
                    // measurement under the group key and then forces a rebuild.
                    var win = Window.GetWindow(this)!;
                    if (MessageBox.Show(win, $"Delete \"{g.Key}\" and its {g.Count()} measurement{(g.Count() == 1 ? "" : "s")}?", "Airwave",
                            MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
                    App.Data.DeleteSpot(g.Key);
                    _dirty = true;
                    App.Refresh();
                };
                // Change cell example: latest −58, before −63 gives diff 5, shown as "+5 dBm,
                // better" in Good. A diff of −2 gives "−2 dBm, about the same" in Dim. Anything
                // under 0.5 in size reads "no change".
                var row = new UIElement[]
                {
                    Kit.T(g.Key, 13, bold: true),
                    Kit.Across(8, Kit.SignalBar((int)latest.Rssi, 58), Kit.T(Fmt.Dbm(latest.Rssi), 12.5),
                        Kit.T(Fmt.When(latest.Ts, d.Now), 11.5, Kit.Faint)),
                    Kit.T(Verdict.Name(latest.Rssi), 12.5, Kit.Signal(latest.Rssi), bold: true),
                    Kit.T(before == null ? "–" : Fmt.Dbm(before.Rssi) + ", " + Fmt.When(before.Ts, d.Now), 12.5, Kit.Dim),
                    Kit.T(before == null ? "–" : Math.Abs(diff) < 0.5 ? "no change" :
                        (diff > 0 ? "+" : "−") + $"{Math.Abs(diff):0} dBm, {(Math.Abs(diff) <= 3 ? "about the same" : diff > 0 ? "better" : "worse")}",
                        12.5, before == null || Math.Abs(diff) <= 3 ? Kit.Dim : diff > 0 ? Kit.Good : Kit.Bad),
                    Kit.T(g.Count().ToString(), 12.5, Kit.Dim),
                    remove,
                };
                _compare.Children.Add(new Border { Padding = new Thickness(8, 8, 8, 8), Child = RowGrid(row, w) });
            }
        }

        // Only the first 300 measurements are listed. Spot and Average use the foreground colour,
        // and the other columns are dimmed. Channel 0 is shown as a dash instead of a band.
        _all.SetRows(all.Take(300).Select(m => new[]
        {
            Fmt.When(m.Ts, d.Now), m.Spot, Fmt.Dbm(m.Rssi),
            Fmt.Dbm(m.Min) + " to " + Fmt.Dbm(m.Max), Fmt.Mbps(m.RxKbps),
            m.Bssid, m.Channel == 0 ? "–" : $"{m.Channel} ({Kit.BandName(m.Band)})",
        }).ToList(), (_, c) => c is 1 or 2 ? Kit.Fg : Kit.Dim, "Nothing measured yet.");
    }

    /// <summary>
    /// Builds one star-sized column per weight and places cell i in column i, centred vertically.
    /// </summary>
    private static Grid RowGrid(UIElement[] cells, double[] widths)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 0) };
        for (int i = 0; i < widths.Length; i++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(widths[i], GridUnitType.Star) });
        for (int i = 0; i < cells.Length; i++)
        {
            if (cells[i] is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(cells[i], i);
            grid.Children.Add(cells[i]);
        }
        return grid;
    }
}
