/*
 * The page builds a fixed layout once in its constructor and refills it on every Update call from
 * a LiveData. Update branches on whether the PC is connected. When it is not, it blanks the tiles,
 * scale, table and chart and says why. When it is, it fills the verdict, tiles, a 900-second
 * signal chart and a details table from the current link and snapshot, and rebuilds the four-band
 * scale through Scale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Airwave.Core;

namespace Airwave.Ui
{
    /// <summary>Where this PC stood on Wi-Fi right now.</summary>
    public sealed class ConnectionPage : PageBase
    {
        public override string Title => "Connection";

        private readonly Stat _signal  = new Stat("Signal", 24);
        private readonly Stat _speed   = new Stat("Link speed", 24);
        private readonly Stat _band    = new Stat("Band and channel", 24);
        private readonly Stat _ap      = new Stat("Access point", 18);
        private readonly TextBlock _verdict = Kit.T("", 22, null, true);
        private readonly TextBlock _explain = Kit.T("", 13, Kit.Dim, false, true);
        /// <summary>
        /// The Y axis spans −100 to −20 (the RSSI range). Format prints the magnitude rounded with
        /// a typographic minus, so −67.4 shows as "−67".
        /// </summary>
        private readonly LineChart _chart = new LineChart
        {
            Height = 190, YMin = -100, YMax = -20, GapSec = 10,
            Format = v => "−" + Math.Abs(v).ToString("0"),
        };
        private readonly Table _details = new Table(("", 1, false), ("", 2.6, false));
        /// <summary>
        /// This holds the grid from Scale while connected and is emptied when the connection drops.
        /// </summary>
        private readonly Border _scale = new Border();

        public ConnectionPage()
        {
            var head = new DockPanel();
            var btn = Kit.ImageButton(_chart, "airwave-connection");
            // The button is docked right and added before the caption, because the DockPanel's
            // last child fills the space that is left.
            DockPanel.SetDock(btn, Dock.Right);
            head.Children.Add(btn);
            head.Children.Add(Kit.Caption("Signal, last 15 minutes"));
            Content = Kit.Stack(14,
                Kit.Card(Kit.Stack(8, _verdict, _explain, _scale), 20),
                Kit.Tiles(_signal, _speed, _band, _ap),
                Kit.Card(Kit.Stack(4, head, _chart), 16),
                Kit.Titled("Details", _details));
        }

        /// <summary>Four marks for where on the scale the signal band falls.</summary>
        private static UIElement Scale(int rssi)
        {
            var g = new Grid { Margin = new Thickness(0, 8, 0, 0), MaxWidth = 620, HorizontalAlignment = HorizontalAlignment.Left };
            var parts = new[]
            {
                ("Unusable", "below −78",   Kit.Bad,   0),
                ("Weak",     "−78 to −68",  Kit.Watch, 1),
                ("Good",     "−67 to −56",  Kit.Good,  2),
                ("Excellent","−55 and up",  Kit.Good,  3),
            };
            for (var i = 0; i < parts.Length; i++)
            {
                // Each of the four columns is at least 120 wide, so the grid needs 480 of its 620
                // maximum.
                g.ColumnDefinitions.Add(new ColumnDefinition { MinWidth = 120 });
                // Exactly one column lights up when Verdict.Level returns 0–3. For example, a
                // level of 2 paints the "Good" bar in Kit.Good and its label in Kit.Fg. Any other
                // level leaves every column faint.
                var here = Verdict.Level(rssi) == parts[i].Item4;
                var cell = Kit.Stack(3,
                    new Border { Height = 6, CornerRadius = new CornerRadius(3), Background = here ? parts[i].Item3 : Kit.Panel2,
                                 Margin = new Thickness(0, 0, 6, 0) },
                    Kit.T(parts[i].Item1, 12, here ? Kit.Fg : Kit.Faint, here),
                    Kit.T(parts[i].Item2 + " dBm", 11, Kit.Faint));
                Grid.SetColumn(cell, i);
                g.Children.Add(cell);
            }
            return g;
        }

        public override void Update(LiveData d)
        {
            var l = d.Link;
            if (!d.Connected)
            {
                _verdict.Text = "Not connected to Wi-Fi";
                _verdict.Foreground = Kit.Dim;
                // A reported problem takes precedence over the last-used network name. The name is
                // mentioned only when Snap.Problem is empty.
                _explain.Text = d.Snap.Problem != ""
                    ? "Airwave cannot see this PC's Wi-Fi connection at the moment."
                    : d.Snap.Home != ""
                        ? "This PC is not on a Wi-Fi network right now. The last one it used was " + d.Snap.Home + "."
                        : "This PC is not on a Wi-Fi network right now.";
                _scale.Child = null;
                _signal.Set("–"); _speed.Set("–"); _band.Set("–"); _ap.Set("–");
                _details.SetRows(Array.Empty<string[]>(), null, "Details appear once this PC is on Wi-Fi.");
                // Even with no samples, the chart keeps the same 15-minute window, so its axis
                // does not jump on reconnect.
                _chart.Set(Array.Empty<long>(), d.Now - 900, d.Now);
                return;
            }

            _verdict.Text = Verdict.Name(l.Rssi) + " signal on " + l.Ssid;
            _verdict.Foreground = Kit.Signal(l.Rssi);
            _explain.Text = Verdict.Explain(l.Rssi);
            _scale.Child = Scale(l.Rssi);

            _signal.Set(Fmt.Dbm(l.Rssi), $"{l.Quality}% as Windows shows it", Kit.Signal(l.Rssi));
            _speed.Set(Fmt.Mbps(l.RxKbps), "receive  ·  " + Fmt.Mbps(l.TxKbps) + " transmit");
            // A channel of 0 is treated as not yet known. A width of 0 drops the subtitle, and the
            // DFS note appears only when Chan.Dfs reports the channel as radar-shared.
            _band.Set(l.Channel != 0 ? Kit.BandName(l.Band) + "  ·  ch " + l.Channel : "–",
                l.Width != 0 ? l.Width + " MHz wide" + (Chan.Dfs(l.Band, l.Channel) ? ", radar-shared (DFS)" : "") : null);
            _ap.Set(l.Bssid, l.Maker == "" ? "maker not in the registry" : l.Maker);

            var recent = d.Snap.Recent;
            // The window runs from 900 seconds before now to now, the 15 minutes the caption
            // promises; with GapSec at 10, samples more than 10 seconds apart break the
            // line.
            _chart.Set(recent.Select(r => r.Ts).ToArray(), d.Now - 900, d.Now,
                new ChartSeries { Stroke = Kit.Accent, Values = recent.Select(r => (double)r.Rssi).ToArray(), Fill = false });
            // The reference lines are set on every connected update at the two Verdict thresholds,
            // labelled "good" and "weak".
            _chart.Refs = new List<(double, string)> { (Verdict.Good, "good"), (Verdict.Weak, "weak") };

            // The adapter is matched by the snapshot's AdapterId. If none matches, the row shows
            // "–".
            var adapter = d.Snap.Adapters.FirstOrDefault(a => a.Id == d.Snap.AdapterId);
            // These are other BSSIDs advertising the same SSID, strongest first. For example, APs
            // heard at −72 and −60 are listed −60 first, joined by ";  ".
            var others = d.Snap.Networks.Where(n => n.Ssid == l.Ssid && n.Bssid != l.Bssid).OrderByDescending(n => n.Rssi).ToList();
            // The colour callback dims the label column (column 0) and draws the value column in
            // the normal foreground.
            _details.SetRows(new[]
            {
                new[] { "Network name", l.Ssid },
                new[] { "Access point (BSSID)", l.Bssid + (l.Maker == "" ? "" : "  ·  " + l.Maker) },
                new[] { "Security", l.Security == "" ? "–" : l.Security },
                new[] { "Wi-Fi generation", l.Gen == "" ? "Not reported by the access point" : "Wi-Fi " + l.Gen },
                new[] { "Channel", l.Channel != 0 ? $"{l.Channel} on {Kit.BandName(l.Band)} ({l.Freq} MHz), {l.Width} MHz wide" : "Known after the next scan" },
                new[] { "Link speed", Fmt.Mbps(l.RxKbps) + " receive, " + Fmt.Mbps(l.TxKbps) + " transmit. This is the rate the adapter and access point agreed on, not the speed of the internet line." },
                new[] { "Other access points of this network", others.Count == 0 ? "None heard" : string.Join(";  ", others.Select(o => $"{o.Bssid} on ch {o.Channel} at {Fmt.Dbm(o.Rssi)}")) },
                new[] { "Adapter", adapter?.Name ?? "–" },
            }, (i, c) => c == 0 ? Kit.Dim : Kit.Fg, "Nothing to show yet.", true);
        }
    }
}
