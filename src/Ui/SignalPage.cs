/*
 * Two pages that redraw only when their inputs change. SignalPage takes the stored readings for
 * the connected network and the ticked networks, averages them per time bucket, and draws them on
 * a line chart with a coloured legend. AdvicePage passes the current scan to Advisor and builds
 * one card per band, each with a verdict and a table of every channel. Each page keeps a record of
 * what it last drew and compares against it at the top of Update. Shown clears that record.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Airwave.Core;

namespace Airwave.Ui;

/// <summary>
/// Signal strength over time for the network we are using and any others ticked in the table. Bucket
/// averages come from the stored readings; the chart is only rebuilt when the scan, the time span or the
/// set of networks changes.
/// </summary>
public sealed class SignalPage : PageBase
{
    public override string Title => "Signal";

    /// <summary>
    /// The Y axis is fixed at −100 to −20 dBm. The label drops the sign and prepends a minus
    /// character, so −67.4 is shown as "−67".
    /// </summary>
    private readonly LineChart _chart = new()
    {
        Height = 360, YMin = -100, YMax = -20,
        Format = v => "−" + Math.Abs(v).ToString("0"),   // Unicode minus sign
    };
    private readonly WrapPanel _legend = new();
    private readonly TextBlock _hint = Kit.T("", 12.5, Kit.Dim, italic: true);
    /// <summary>
    /// The selected time span in minutes. The default of 15 matches the pill that starts selected.
    /// </summary>
    private int _minutes = 15;
    /// <summary>
    /// The signature of the last drawing. Any real signature contains "/", so an empty value never
    /// matches and forces a rebuild.
    /// </summary>
    private string _sig = "";

    public SignalPage()
    {
        // Picking a span also clears the signature, so the App.Refresh that follows really redraws
        // the chart.
        var window = Kit.Pills(
            [("15 minutes", 15), ("1 hour", 60), ("6 hours", 360), ("24 hours", 1440)],
            15, m => { _minutes = m; _sig = ""; App.Refresh(); });

        var header = new DockPanel();
        var image = Kit.ImageButton(_chart, "airwave-signal");
        // The image button is docked and added first, so the pills, added last, fill the remaining
        // width of the DockPanel.
        DockPanel.SetDock(image, Dock.Right);
        header.Children.Add(image);
        header.Children.Add(window);

        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(12, header, _chart, _legend, _hint)),
            Kit.T("Signal in dBm: closer to zero is stronger. The network you are connected to is always drawn; tick others in the Networks table to add them. Readings of other networks are kept for two days.",
                12, Kit.Faint, italic: true));
    }

    public override void Shown() => _sig = "";

    public override void Update(LiveData d)
    {
        var snap = d.Snap;
        // Draws the ticked networks plus the one we are connected to. OrderByDescending on the
        // bool puts the connected BSSID first, and the rest are sorted by SSID.
        var seen = d.Known.Values.Where(k => k.Ticked || (d.Connected && k.Bssid == d.Link.Bssid))
                                 .OrderByDescending(k => k.Bssid == d.Link.Bssid).ThenBy(k => k.Ssid).ToList();
        // Scan time, span and the ordered ids together: a new scan, another span or a different
        // set of networks each changes the signature.
        string signature = snap.LastScan + "/" + _minutes + "/" + string.Join(",", seen.Select(k => k.Id));
        if (signature == _sig) return;
        _sig = signature;

        long to = d.Now, from = to - _minutes * Time.Minute;
        // Spans of six hours or more group readings by Time.Minute. Shorter spans use a bucket of
        // 1, which only merges identical timestamps. The division floors the timestamp: with a
        // bucket of 60, timestamps 125 and 170 both land in 120.
        int bucket = _minutes >= 360 ? Time.Minute : 1;
        var perNetwork = seen.Select(k => App.Data.Seen(k.Id, from, to)
            .GroupBy(r => r.Ts / bucket * bucket)
            .ToDictionary(g => g.Key, g => g.Average(r => r.Rssi))).ToList();

        // The union of every network's bucket times gives one shared, sorted x-axis for all
        // series.
        long[] times = perNetwork.SelectMany(p => p.Keys).Distinct().OrderBy(t => t).ToArray();

        var series = new List<ChartSeries>();
        _legend.Children.Clear();
        // Colours are indexed by each network's rank by Id, not by its SSID position, so a network
        // keeps its colour when others are ticked or renamed. The connected network is left out
        // because it uses the accent colour.
        var ids = seen.Where(k => !d.Connected || k.Bssid != d.Link.Bssid).OrderBy(k => k.Id).Select(k => k.Id).ToList();
        for (int i = 0; i < seen.Count; i++)
        {
            var k = seen[i];
            bool mine = d.Connected && k.Bssid == d.Link.Bssid;
            // The modulo wraps the palette when there are more networks than colours.
            var brush = mine ? Kit.Accent : Kit.Series[ids.IndexOf(k.Id) % Kit.Series.Length];
            // perNetwork was built from the same seen list, so index i matches. ToArray runs the
            // lambda immediately, while i still holds this iteration's value. A bucket with no
            // reading becomes NaN.
            series.Add(new ChartSeries { Name = "", Stroke = brush,
                Values = times.Select(t => perNetwork[i].TryGetValue(t, out var v) ? v : double.NaN).ToArray() });

            string ssid = k.Ssid == "" ? "hidden network" : k.Ssid;
            // Looks up the network in the latest scan. If it is absent, the legend says "not heard
            // now" instead of a live dBm value.
            var now = snap.Networks.FirstOrDefault(n => n.Bssid == k.Bssid);
            var entry = Kit.Across(7, Kit.Dot(brush, 9),
                Kit.T(ssid + $"  ·  ch {k.Channel}  ·  " + (now == null ? "not heard now" : Fmt.Dbm(now.Rssi)), 12.5, mine ? Kit.Fg : Kit.Dim, bold: mine));
            entry.Margin = new Thickness(0, 0, 22, 4);
            entry.ToolTip = k.Bssid;
            _legend.Children.Add(entry);
        }
        // At least 180, otherwise three times the larger of the background scan interval and the
        // bucket. For example, a 120 s scan interval and a bucket of 1 give 360.
        _chart.GapSec = Math.Max(180, Math.Max(d.Cfg.BackgroundScanSec, bucket) * 3);
        _chart.Set(times, from, to, series.ToArray());
        // With nothing to draw, the hint explains how to start. When only the connected network is
        // drawn, it suggests ticking more. Otherwise the text is empty and is collapsed below.
        _hint.Text = seen.Count == 0 ? "Nothing to draw yet. Tick one or more networks in the Networks table and their signal is drawn here as scans come in."
            : seen.All(k => !k.Ticked) ? "Tick more networks in the Networks table to compare them with yours." : "";
        _hint.Visibility = _hint.Text == "" ? Visibility.Collapsed : Visibility.Visible;
    }
}

/// <summary>Shows Advisor's channel suggestion for each band, with a rating for every channel.</summary>
public sealed class AdvicePage : PageBase
{
    public override string Title => "Channel advice";

    private readonly StackPanel _body = new();
    /// <summary>
    /// The scan time last drawn, where −1 means nothing drawn yet. _for holds the home network and
    /// BSSID it was drawn for.
    /// </summary>
    private long _shown = -1;
    private string _for = "";

    public AdvicePage()
    {
        var note = Kit.Card(Kit.Stack(6,
            Kit.T("Advice, not a measurement of your router", 14, bold: true),
            Kit.T("This is advice based on what this PC can hear from where it sits. Your router sits somewhere else and may hear networks this PC cannot, and the other way round; busy networks also matter more than idle ones, which listening alone cannot tell. Treat a recommendation as a good first thing to try, then check the History page to see whether it helped.",
                12.5, Kit.Dim, italic: true)), 18);
        Content = Kit.Stack(14, note, _body);
    }

    public override void Shown() => _shown = -1;

    /// <summary>
    /// Levels 3 and 2 share the good colour, 1 is shown as a warning, and any other level as bad.
    /// </summary>
    private static SolidColorBrush Colour(ChannelScore c) => c.Level switch { 3 => Kit.Good, 2 => Kit.Good, 1 => Kit.Watch, _ => Kit.Bad };

    public override void Update(LiveData d)
    {
        var snap = d.Snap;
        string forWhat = snap.Home + "/" + snap.Link.Bssid;
        // Redraws when the scan or the home/link pair changes. It also redraws every time while
        // LastScan is 0, before any scan.
        if (snap.LastScan == _shown && forWhat == _for && snap.LastScan != 0) return;
        (_shown, _for) = (snap.LastScan, forWhat);

        _body.Children.Clear();
        if (snap.Networks.Count == 0)
        {
            // A set Problem means the scan failed, which is different from still waiting for the
            // first scan.
            _body.Children.Add(Kit.Card(Kit.T(snap.Problem != "" ? "No advice without a list of networks." : "Waiting for the first scan…", 13, Kit.Dim)));
            return;
        }
        // When not connected, an empty BSSID is passed instead of the stale link BSSID.
        var advice = Advisor.For(snap.Networks, snap.Home, d.Connected ? d.Link.Bssid : "");

        if (snap.Home == "")
            _body.Children.Add(Kit.Card(Kit.T("This PC has not been connected to a Wi-Fi network while Airwave was running, so Airwave does not know which network is yours. The quietest channels on each band are still listed below.", 13, Kit.Dim, italic: true)));

        foreach (var a in advice)
        {
            var widgets = new List<UIElement> { Kit.T(a.Band + " GHz", 16, bold: true) };
            if (!a.Heard)
            {
                widgets.Add(Kit.T("No networks heard on this band. Either nothing nearby uses it, or this PC's adapter cannot receive it, so there is nothing to base advice on.", 12.5, Kit.Dim, italic: true));
                var noCard = Kit.Card(Kit.Stack(8, widgets.ToArray()), 18);
                noCard.Margin = new Thickness(0, 0, 0, 14);
                _body.Children.Add(noCard);
                continue;
            }

            if (a.Current is { } cur && a.Mine is { } mine)
            {
                // The home access point reported for this band may not be the one we are linked
                // to, for example the other radio of the same router.
                bool mineInUse = d.Connected && mine.Bssid == d.Link.Bssid;
                widgets.Add(Kit.Across(10,
                    Kit.T(mine.Name + " is on channel " + cur.Label, 14),
                    Kit.Tag(cur.Rating, Colour(cur)),
                    Kit.T(mineInUse ? "the access point this PC is using" : "not the band this PC is using now", 12, Kit.Faint)));
                widgets.Add(Kit.T(cur.Why(), 12.5, Kit.Dim, italic: true));
            }
            else
                widgets.Add(Kit.T(snap.Home == "" ? "Your network is not known yet." : snap.Home + " was not heard on this band.", 13, Kit.Dim));

            if (a.Best is { } best)
            {
                // Channel centres are compared with a tolerance below 1 rather than exact
                // equality.
                bool sameAsCurrent = a.Current != null && Math.Abs(best.Center - a.Current.Center) < 1;
                string verdict = a.Current == null ? $"Quietest channel: {best.Label}"
                    : sameAsCurrent ? "Stay where you are: no other channel is quieter"
                    : a.ClearlyBetter ? $"Worth trying: channel {best.Label}"
                    : $"Best alternative: channel {best.Label}, but not by enough to bother";

                var line = Kit.Across(10, Kit.T(verdict, 14, a.ClearlyBetter ? Kit.Accent : null, bold: true));
                // The rating tag is skipped when the best channel is the current one, because the
                // current channel's tag is already shown above.
                if (!sameAsCurrent) line.Children.Add(Kit.Tag(best.Rating, Colour(best)));
                line.Margin = new Thickness(0, 6, 0, 0);
                widgets.Add(line);

                string why = sameAsCurrent
                    ? "Every alternative has at least as much overlap as the channel in use."
                    : best.Why() + (a.Current != null ? $" That compares with {a.Current.Others.Count} overlapping the channel in use." : "")
                      + (best.Dfs ? " It is a radar-shared (DFS) channel: the router must pause for about a minute before using it and may jump away if it detects radar, and some devices cannot use these channels." : "");
                widgets.Add(Kit.T(why, 12.5, Kit.Dim, italic: true));
            }

            // Every channel, in the order the channels sit on the band.
            var table = new Table(("Channel", 1.5, false), ("Rating", 0.9, false), ("Overlapping networks", 1.1, false), ("Strongest of them", 1.6, false), ("", 1.4, false));
            // The sorted list is kept so the colour callback can look up a row's score by its
            // index.
            var rows = a.All.OrderBy(c => c.Center).ToList();
            table.SetRows(rows.Select(c => new[]
            {
                c.Label, c.Rating, c.Others.Count == 0 ? "none" : c.Others.Count.ToString(),
                c.Others.Count == 0 ? "–" : c.Others[0].Name + ", " + Fmt.Dbm(c.Others[0].Rssi),
                string.Join(", ", new[] { (a.Current != null && Math.Abs(c.Center - a.Current.Center) < 1) ? "in use" : "", a.Best == c ? "quietest" : "", c.Dfs ? "radar-shared (DFS)" : "" }.Where(x => x != "")),
            }).ToList(), (r, col) => (col == 1 ? Colour(rows[r]) : col == 0 ? Kit.Fg : (col == 4 && a.Best == rows[r] ? Kit.Accent : Kit.Dim)));
            table.Margin = new Thickness(0, 10, 0, 0);
            widgets.Add(table);

            if (a.Band == "2.4")
                widgets.Add(Kit.T("On 2.4 GHz only channels 1, 6 and 11 are compared, because they are the only three that do not overlap each other; anything in between disturbs two of them at once.", 12, Kit.Faint, italic: true));
            // The wide-channel tip appears only on 2.4 GHz, when the current channel is wider than
            // 20 MHz.
            if (a.Current is { Width: > 20 } wide && a.Band == "2.4")
                widgets.Add(Kit.T($"Your network uses a {wide.Width} MHz wide channel on 2.4 GHz, which covers most of the band. Setting the router to 20 MHz usually gives a steadier connection where neighbours are close.", 12, Kit.Faint, italic: true));

            var card = Kit.Card(Kit.Stack(8, widgets.ToArray()), 18);
            card.Margin = new Thickness(0, 0, 0, 14);
            _body.Children.Add(card);
        }
    }
}
