/*
 * Shows the recorded history for a window of the last 1, 7 or 30 days ending at the live data's
 * current time. The constructor lays out the page once, and Update rebuilds its tiles, charts,
 * hour bars and tables from App.Data for that window. The _loadedFor key, made of the range and
 * the current minute, stops Update from reloading on every call. Choosing a range, SetRange and
 * Shown each clear the key so the next Update reloads. ExportAll writes the whole database to CSV
 * through Export, but only when Licensing.Full is set.
 */
using Airwave.Core;

namespace Airwave.Ui;

// How things have been: a chart of the last day, week or month (bucketed so it stays a clean line
// even over a month), the same days again by time of day, and the lists of drop-outs and events.
// The numbers behind it are all local, in the database Airwave keeps.
public sealed class HistoryPage : PageBase
{
    readonly System.Windows.Controls.WrapPanel _range;
    public override string Title => "History";

    readonly Stat _avg = new("Average signal", 24), _up = new("Time connected", 24), _drops = new("Drop-outs", 24), _roams = new("Moves between access points", 24);
    /// <summary>
    /// The signal axis is fixed from −100 to −20, and labels print a true minus sign before the
    /// absolute value, so −67.4 shows as "−67".
    /// </summary>
    readonly LineChart _signal = new() { Height = 220, YMin = -100, YMax = -20, Format = v => "−" + Math.Abs(v).ToString("0") }, _speed = new() { Height = 170, Format = v => v.ToString("0") };
    readonly HourBars _hours = new();
    readonly System.Windows.Controls.TextBlock _hoursText = Kit.T("", 12.5, Kit.Dim);
    readonly System.Windows.Controls.TextBlock _note = Kit.T("", 12.5, Kit.Dim, wrap: false);
    readonly Table _outages = new(("Dropped", 1.2, false), ("Back", 1, false), ("Lasted", .8, false), ("Network", 1.2, false), ("Note", 2, false));
    readonly Table _events = new(("When", 1, false), ("What happened", 1.3, false), ("Network", 1.1, false), ("Access point", 1.2, false), ("Detail", 2.4, false));

    /// <summary>
    /// The window length in days. Bucket sizing in Update treats any value other than 1 or 7 like a
    /// month.
    /// </summary>
    int _days = 1;
    /// <summary>
    /// The "days/minute" key of the last load. An empty string forces the next Update to reload.
    /// </summary>
    string _loadedFor = "";
    long _loadedAt;

    public HistoryPage()
    {
        // Clearing the key here means the refresh that follows reloads for the new range instead
        // of being skipped as already loaded.
        _range = Kit.Pills([("Day", 1), ("Week", 7), ("Month", 30)], _days, n => { _days = n; _loadedFor = ""; App.Refresh(); });
        var export = Kit.Ghost("Export CSV");
        export.Click += (_, _) => ExportAll();

        System.Windows.UIElement Chart(string title, System.Windows.FrameworkElement chart, string file) => Kit.Card(Kit.Stack(4,
            new System.Windows.Controls.DockPanel { Children = { Kit.ImageButton(chart, file).Dock(System.Windows.Controls.Dock.Right), Kit.Caption(title) } },
            chart));
        Content = Kit.Stack(14,
            Kit.Bar(_range, export, _note),
            Kit.Tiles(_avg, _up, _drops, _roams),
            Chart("Signal (dBm)", _signal, "airwave-history-signal"),
            Chart("Link speed (Mbps, receive)", _speed, "airwave-history-speed"),
            Kit.Card(Kit.Stack(8, Kit.Caption("Average signal by hour of the day"), _hours, _hoursText)),
            Kit.Titled("Drop-outs", _outages),
            Kit.Titled("Connects, disconnects and moves between access points", _events),
            Kit.T("Airwave notes this PC's connection once a minute while it is running. Time when the PC was asleep or Airwave was closed shows as a gap, never as a drop-out.", 12, Kit.Faint, wrap: true));
    }

    /// <summary>
    /// Coming back to the page forces a fresh load.
    /// </summary>
    public override void Shown() => _loadedFor = "";

    /// <summary>
    /// Changes the range from outside the page and moves the pill selection to match. It triggers
    /// no refresh itself.
    /// </summary>
    public void SetRange(int days)
    {
        _days = days;
        Kit.SelectPill(_range, days);
        _loadedFor = "";
    }

    // The whole history, one CSV per kind, into a folder the person picks: readings, changes,
    // drop-outs, one line per room when recording a walk-around. Opens in any spreadsheet.
    void ExportAll()
    {
        if (!Licensing.Full) { Kit.Navigate?.Invoke("Licence"); return; }
        var d = new Microsoft.Win32.OpenFolderDialog { Title = "Choose a folder for Airwave's history (four CSV files)" };
        if (d.ShowDialog() != true) return;
        try
        {
            // A start of 0 with an end far past any timestamp takes in every stored row.
            var all = long.MaxValue >> 2;
            // Only the readings count is shown in the note. The other exports just write their
            // files.
            var n = Export.Samples(App.Data, 0, all, Path.Combine(d.FolderName, "airwave-connection.csv"));
            Export.Events(App.Data, 0, all, Path.Combine(d.FolderName, "airwave-events.csv"));
            Export.Outages(App.Data, 0, all, Path.Combine(d.FolderName, "airwave-dropouts.csv"));
            Export.Measures(App.Data, Path.Combine(d.FolderName, "airwave-rooms.csv"));
            _note.Foreground = Kit.Good;
            _note.Text = $"Saved the whole history ({n:N0} readings) as four files.";
        }
        catch (Exception ex) { _note.Foreground = Kit.Bad; _note.Text = "Could not save: " + ex.Message; }
    }

    public override void Update(LiveData d)
    {
        // The minute part of the key changes once a minute, so the page reloads at most about once
        // per minute for the same range.
        var key = $"{_days}/{d.Now / Time.Minute}";
        // The second test also skips a reload within 5 of the last one when the range has not
        // changed, so a minute that rolls over just after a load does not cause a second load.
        if (key == _loadedFor || (d.Now - _loadedAt < 5 && _loadedFor.StartsWith(_days + "/"))) return;
        _loadedFor = key;
        _loadedAt = d.Now;
        var to = d.Now;
        var from = to - _days * Time.Day;

        var all = App.Data.Samples(from, to);
        var connected = all.Where(r => r.Connected).ToList();
        var outages = App.Data.Outages(from, to);
        var events = App.Data.Events(from, to, 300);

        // With no connected readings the tile shows a dash and no subtitle or colour, which also
        // keeps Average and Min away from an empty list.
        _avg.Set(connected.Count == 0 ? "–" : Fmt.Dbm(connected.Average(r => r.Rssi)),
            connected.Count == 0 ? null : Verdict.Name(connected.Average(r => r.Rssi)).ToLowerInvariant() + "; lowest " + Fmt.Dbm(connected.Min(r => r.Rssi)),
            connected.Count == 0 ? null : Kit.Signal(connected.Average(r => r.Rssi)));
        // The share is connected readings over all readings, and each reading stands for one
        // minute of watching. For example, 1380 of 1440 readings shows "95.8%".
        _up.Set(all.Count == 0 ? "–" : (100.0 * connected.Count / all.Count).ToString("0.#") + "%",
            all.Count == 0 ? null : "of the " + Fmt.Span(all.Count * Time.Minute) + " Airwave was watching");
        // Only closed drop-outs add to the total time, and each is clipped to the window start. A
        // drop-out that began before the window counts only its part inside it. Open ones still
        // count in the number.
        var dropped = outages.Where(o => !o.Open).Sum(o => o.End - Math.Max(o.Start, from));
        _drops.Set(outages.Count.ToString(), outages.Count == 0 ? null : Fmt.Span(dropped) + " without Wi-Fi in all", outages.Count > 0 ? Kit.Watch : null);
        // Counted in the database, since the list of events stops at 300.
        _roams.Set(App.Data.CountEvents(Ev.Roam, from).ToString());

        // Bucket the chart: a minute apiece for a day (then it is nearly the raw readings), 10 minutes
        // for a week, half an hour for a month. Steady however long the window is.
        var bucket = _days == 1 ? Time.Minute : _days == 7 ? 10 * Time.Minute : 30 * Time.Minute;
        // Integer division rounds each timestamp down to the start of its bucket, so readings in
        // the same bucket share one key.
        var grouped = connected.GroupBy(r => r.Ts / bucket * bucket).OrderBy(g => g.Key).ToList();
        var xs = grouped.Select(g => g.Key).ToArray();
        // Breaks in the line longer than two and a half buckets are handed to the charts as gaps.
        _signal.GapSec = _speed.GapSec = bucket * 2.5;
        _signal.Refs = [(Verdict.Good, "good"), (Verdict.Weak, "weak")];
        // In the day view each bucket holds about one reading, so the series go unnamed and the
        // "Lowest" line is left empty.
        _signal.Set(xs, from, to,
            new ChartSeries { Name = bucket > Time.Minute ? "Average" : "", Stroke = Kit.Accent, Values = grouped.Select(g => g.Average(r => r.Rssi)).ToArray() },
            new ChartSeries { Name = bucket > Time.Minute ? "Lowest" : "", Stroke = Kit.Faint, Values = bucket > Time.Minute ? grouped.Select(g => (double)g.Min(r => r.Rssi)).ToArray() : [] });
        // Receive speed arrives in kbps and is divided by 1000 to plot as Mbps.
        _speed.Set(xs, from, to, new ChartSeries { Stroke = Kit.Series[0], Values = grouped.Select(g => g.Average(r => r.RxKbps) / 1000.0).ToArray(), Fill = true });

        // Average signal by hour of the day over the window: where the building is weak, or a busy
        // network floor, emerges from the readings Airwave was already collecting.
        var byHour = connected.GroupBy(r => Fmt.Local(r.Ts).Hour).Where(g => g.Count() >= 10).ToDictionary(g => g.Key, g => g.Average(r => (double)r.Rssi));
        // This gives 24 slots, one per hour, with NaN wherever an hour has no average.
        var buckets = Enumerable.Range(0, 24).Select(h => byHour.TryGetValue(h, out var v) ? v : double.NaN).ToArray();
        // At least two hours are needed; otherwise −1 marks "none" and the text below explains the
        // wait.
        var bestHour = byHour.Count >= 2 ? byHour.MaxBy(p => p.Value).Key : -1;
        var worstHour = byHour.Count >= 2 ? byHour.MinBy(p => p.Value).Key : -1;
        _hours.Set(buckets, bestHour, worstHour);
        // Drop-outs are counted by the local hour in which they started.
        var dropsByHour = outages.GroupBy(o => Fmt.Local(o.Start).Hour).ToDictionary(g => g.Key, g => g.Count());
        string DropsAt(int h) => dropsByHour.TryGetValue(h, out var n) ? $", {n} drop-out{(n == 1 ? "" : "s")}" : "";
        _hoursText.Text = bestHour < 0 ? "Best and worst hours appear once there are readings from at least two different hours of the day."
            : $"Best hour: {Hour(bestHour)}, averaging {Fmt.Dbm(byHour[bestHour])}{DropsAt(bestHour)}.  Worst hour: {Hour(worstHour)}, averaging {Fmt.Dbm(byHour[worstHour])}{DropsAt(worstHour)}."
              + (dropsByHour.Count > 0 ? $"  Most drop-outs start around {dropsByHour.MaxBy(p => p.Value).Key:00}:00." : "");

        // Only the first 200 drop-outs are listed. Open ones show the time since they began,
        // measured to now.
        _outages.SetRows(outages.Take(200).Select(o => new[] { Fmt.When(o.Start, d.Now), o.Open ? "still down" : Fmt.Local(o.End).ToString("HH:mm:ss"),
            o.Open ? Fmt.Span(d.Now - o.Start) + " so far" : Fmt.Span(o.End - o.Start), o.Ssid, o.Note }).ToList(),
            (_, col) => col == 2 ? Kit.Watch : col == 0 ? Kit.Fg : Kit.Dim,
            empty: "No drop-outs in this period.");
        // A roam shows the old and new access points. Disconnects are coloured as a warning, roams
        // in the accent colour and other events as good.
        _events.SetRows(events.Select(e => new[] { Fmt.When(e.Ts, d.Now), Export.EventName(e.Kind), e.Ssid, e.Kind == Ev.Roam ? e.FromBssid + " → " + e.Bssid : e.Bssid, e.Note }).ToList(),
            (row, col) => col == 1 ? events[row].Kind == Ev.Disconnect ? Kit.Watch : events[row].Kind == Ev.Roam ? Kit.Accent : Kit.Good : col == 0 ? Kit.Fg : Kit.Dim,
            empty: "Nothing in this period.");
    }

    /// <summary>
    /// The hour wraps at midnight, so 23 reads "23:00 to 00:00".
    /// </summary>
    internal static string Hour(int h) => $"{h:00}:00 to {(h + 1) % 24:00}:00";
}
