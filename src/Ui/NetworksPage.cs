/*
 * Renders a searchable, sortable table of access points from the latest snapshot, with a scan
 * button and CSV export. Update builds a signature from everything that affects the table and
 * rebuilds all rows only when that signature changes; Redraw and Shown clear it so the next pass
 * redraws. Search filters on several text fields, and Key supplies each column's sort value, with
 * signal strength as the tie-breaker. Row lays out one grid per access point using the shared
 * column layout in Cols. The last LiveData is kept so search and sort changes can redraw without
 * waiting for a new update.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Airwave.Core;

namespace Airwave.Ui;

/// <summary>Lists every access point in range, searchable and sortable by column.</summary>
public sealed class NetworksPage : PageBase
{
    public override string Title => "Networks";

    private readonly TextBox _search = new() { Width = 220 };
    private readonly TextBlock _count = Kit.T("", 12.5, Kit.Dim);
    private readonly TextBlock _note = Kit.T("", 12.5, Kit.Dim);
    private readonly StackPanel _rows = new();
    private readonly Grid _header = NewGrid();
    /// <summary>
    /// _sort holds a key from Cols; _sig is the signature of the last drawn state, and an empty
    /// _sig means the next Update redraws, since a built signature always contains slashes.
    /// </summary>
    private string _sort = "signal", _sig = "";
    private bool _desc = true;
    /// <summary>
    /// Null until the first Update; until then Redraw does nothing and export falls back to an
    /// empty Snapshot.
    /// </summary>
    private LiveData? _last;

    /// <summary>
    /// The order here fixes the column indexes used by the header cells and by Row; column 0 holds
    /// the tick box and has no header text.
    /// </summary>
    private static readonly (string Key, string Text, GridLength Width)[] Cols =
    [
        ("tick", "", new GridLength(30)),
        ("name", "Network", new GridLength(2.3, GridUnitType.Star)),
        ("bssid", "BSSID", new GridLength(128)),
        ("signal", "Signal", new GridLength(176)),
        ("channel", "Ch", new GridLength(46)),
        ("band", "Band", new GridLength(64)),
        ("width", "Width", new GridLength(68)),
        ("security", "Security", new GridLength(1.5, GridUnitType.Star)),
        ("gen", "Wi-Fi", new GridLength(50)),
        ("maker", "Maker", new GridLength(1.5, GridUnitType.Star)),
    ];

    /// <summary>
    /// The header and every row each get their own Grid with identical column definitions, so their
    /// columns line up when the grids share a width.
    /// </summary>
    private static Grid NewGrid()
    {
        Grid g = new();
        foreach ((_, _, GridLength width) in Cols)
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        return g;
    }

    public NetworksPage()
    {
        _search.TextChanged += (_, _) => Redraw();
        // The hint sits in the same Grid cell as the TextBox and ignores hit testing, so clicks
        // pass through to the box underneath.
        TextBlock hint = Kit.T("Search name, maker, channel…", 12.5, Kit.Faint);
        hint.IsHitTestVisible = false;
        hint.Margin = new Thickness(10, 0, 0, 0);
        hint.VerticalAlignment = VerticalAlignment.Center;
        _search.TextChanged += (_, _) => hint.Visibility = _search.Text == "" ? Visibility.Visible : Visibility.Collapsed;
        Grid box = new() { Width = 220 };
        box.Children.Add(_search);
        box.Children.Add(hint);

        Button scan = Kit.Ghost("Scan now");
        scan.Click += (_, _) => Kit.ScanNow?.Invoke();
        Button export = Kit.Ghost("Export CSV");
        export.Click += (_, _) => Kit.RunExport(_note, "airwave-networks", "networks", file => Export.Networks(_last?.Snap ?? new Snapshot(), file));

        // Starts at 1 because the tick column gets no header cell.
        for (int i = 1; i < Cols.Length; i++)
        {
            string key = Cols[i].Key;
            TextBlock cell = Kit.T(Cols[i].Text, 11.5, Kit.Dim, bold: true);
            cell.Cursor = Cursors.Hand;
            cell.Margin = new Thickness(i == 1 ? 0 : 8, 0, 0, 8);
            // The Tag keeps the column key, which Update reads back to set the sort arrow and
            // colour.
            cell.Tag = key;
            cell.MouseLeftButtonUp += (_, _) =>
            {
                (_sort, _desc) = (key, _sort == key ? !_desc : key == "signal");
                Redraw();
            };
            Grid.SetColumn(cell, i);
            _header.Children.Add(cell);
        }
        _header.Margin = new Thickness(8, 0, 8, 0);

        Content = Kit.Stack(14,
            Kit.Bar(Kit.Across(12, box, scan, _count), export, _note),
            Kit.Card(Kit.Stack(0, _header, new Border { Height = 1, Background = Kit.Line }, _rows), 16),
            Kit.T("Tick a network to follow it on the Signal page. Airwave only listens: it never connects to, probes or tests a network. Signal is what this PC's adapter hears from where it sits.", 12, Kit.Faint, italic: true));
    }

    public override void Shown() => _sig = "";

    private void Redraw()
    {
        // Clearing the signature forces a rebuild even when the data itself has not changed, as
        // after a search edit or a header click.
        _sig = "";
        if (_last is not null) Update(_last);
    }

    public override void Update(LiveData d)
    {
        _last = d;
        Snapshot s = d.Snap;
        string q = _search.Text.Trim();
        // Combines scan time, count, sort, search text, link, connection, home network and ticked
        // ids, so ticking a box or typing rebuilds the table while a repeated update for the same
        // state returns early.
        string sig = $"{s.LastScan}/{s.Networks.Count}/{_sort}/{_desc}/{q}/{s.Link.Bssid}/{d.Connected}/{s.Home}/{string.Join(",", d.Known.Values.Where(k => k.Ticked).Select(k => k.Id))}";
        if (sig == _sig) return;
        _sig = sig;

        foreach (TextBlock cell in _header.Children.OfType<TextBlock>())
        {
            int col = Array.FindIndex(Cols, c => c.Key == (string)cell.Tag);
            // Sorting by signal in descending order, for example, labels that header "Signal  ▾"
            // and draws it in the foreground colour.
            cell.Text = Cols[col].Text + ((string)cell.Tag == _sort ? (_desc ? "  ▾" : "  ▴") : "");
            cell.Foreground = (string)cell.Tag == _sort ? Kit.Fg : Kit.Dim;
        }

        // Matches case-insensitively against name, BSSID, maker, security, channel, the band with
        // " GHz" appended and "Wi-Fi " plus the generation, so typing "6 GHz" or "Wi-Fi 6" finds
        // entries.
        var shown = s.Networks.Where(b => q == "" || new[] { b.Name, b.Bssid, b.Maker, b.Security, b.Channel.ToString(), b.Band + " GHz", "Wi-Fi " + b.Gen }
            .Any(v => v.Contains(q, StringComparison.OrdinalIgnoreCase))).ToList();
        // Ties in the chosen key fall back to the strongest signal first, whichever direction is
        // selected.
        var ordered = (_desc ? shown.OrderByDescending(b => Key(b, _sort)) : shown.OrderBy(b => Key(b, _sort))).ThenByDescending(b => b.Rssi).ToList();
        // Counts distinct non-empty SSIDs, so hidden networks add no name and several access
        // points sharing one name count once.
        int names = s.Networks.Select(b => b.Ssid).Where(n => n != "").Distinct().Count();
        _count.Text = s.Networks.Count == 0 ? "" : q == "" ? $"{s.Networks.Count} access points, {names} network names" : $"{ordered.Count} of {s.Networks.Count} access points";

        _rows.Children.Clear();
        foreach (Bss b in ordered) _rows.Children.Add(Row(b, d));
        if (ordered.Count == 0)
        {
            // Message precedence: a scan problem first, then no scan yet, then a search with no
            // hits, then an empty scan.
            TextBlock empty = Kit.T(s.Problem != "" ? "Nothing to list." : s.LastScan == 0 ? "Listening for the first scan…" : q != "" ? "No network matches the search." : "No networks in range.", 12.5, Kit.Faint);
            empty.Margin = new Thickness(8, 12, 0, 6);
            _rows.Children.Add(empty);
        }
    }

    /// <summary>
    /// Returns a comparable key per column; channel and band both sort by frequency. For security,
    /// SecRank dominates and the text length modulo 100 orders only equal ranks, so rank 3 with
    /// "WPA2-Personal" (13 characters) gives 313. Generations map to 0–5, so 7 sorts above 6E,
    /// which sorts above 6, and an unknown or empty generation gives 0.
    /// </summary>
    private static object Key(Bss b, string sort) => sort switch
    {
        "name" => b.Name.ToLowerInvariant(),
        "bssid" => b.Bssid,
        "channel" or "band" => b.Freq,
        "width" => b.Width,
        "security" => b.SecRank * 100 + b.Security.Length % 100,
        "gen" => b.Gen switch { "7" => 5, "6E" => 4, "6" => 3, "5" => 2, "4" => 1, _ => 0 },
        "maker" => b.Maker == "" ? "\uFFFF" : b.Maker.ToLowerInvariant(),
        _ => b.Rssi,
    };

    private static UIElement Row(Bss b, LiveData d)
    {
        Grid g = NewGrid();

        void At(FrameworkElement el, int col)
        {
            el.VerticalAlignment = VerticalAlignment.Center;
            if (col > 1) el.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(el, col);
            g.Children.Add(el);
        }

        // Needs both a matching BSSID and an active connection, so the link's BSSID alone does not
        // mark a row while disconnected.
        bool connected = b.Bssid == d.Link.Bssid && d.Connected;
        bool mine = connected || d.Mine(b);
        // A row counted as mine but not connected gets the "same name" tag when App.Rec.Noticed
        // reports its BSSID; at most one of the three tags is shown.
        bool decoy = mine && !connected && App.Rec.Noticed(b.Bssid);

        CheckBox tick = new() { IsChecked = d.Known.TryGetValue(b.Bssid, out KnownBss? k) && k.Ticked, ToolTip = "Follow this network on the Signal page" };
        // Saves the tick through App.Data, then calls App.Refresh; the ticked ids are part of the
        // signature, so the next Update rebuilds with the new state.
        tick.Click += (_, _) => { App.Data.SetTicked(b.Bssid, tick.IsChecked == true); App.Refresh(); };
        At(tick, 0);

        List<UIElement> tags = [];
        if (connected) tags.Add(Kit.Tag("connected", Kit.Accent, "The access point this PC is connected to"));
        else if (decoy) tags.Add(Kit.Tag("same name", Kit.Watch, "This access point uses your network's name but comes from a different maker or has weaker security than yours. It may be an extender of yours or a neighbour's network with the same name."));
        else if (mine) tags.Add(Kit.Tag("yours", Kit.Accent, "Another access point or band of the network you are connected to"));
        // An empty Ssid still shows b.Name, drawn faint and italic.
        TextBlock name = Kit.T(b.Name, 13, b.Ssid == "" ? Kit.Faint : null, bold: mine);
        if (b.Ssid == "") name.FontStyle = FontStyles.Italic;
        At(Kit.Named(name, tags), 1);

        At(Kit.T(b.Bssid, 12, Kit.Dim), 2);
        TextBlock q = Kit.T(b.Quality + "%", 12, Kit.Faint);
        At(Kit.Across(8, Kit.SignalBar(b.Rssi, 58), Kit.T(Fmt.Dbm(b.Rssi), 12.5), q), 3);
        At(Kit.T(b.Channel.ToString(), 12.5), 4);
        At(Kit.T(Kit.BandName(b.Band), 12.5, Kit.Dim), 5);
        At(Kit.T(b.Width + " MHz", 12.5, Kit.Dim), 6);
        // Rank 0 is drawn in the Watch colour, ranks up to 2 in orange and higher ranks dimmed;
        // the tooltip below follows the same split.
        TextBlock sec = Kit.T(b.Security, 12.5, b.SecRank == 0 ? Kit.Watch : b.SecRank <= 2 ? Kit.Orange : Kit.Dim);
        sec.ToolTip = b.SecRank == 0 ? "No password: anyone in range can join and traffic is not encrypted by the network." : b.SecRank <= 2 ? "An old kind of security that is no longer considered safe." : null;
        At(sec, 7);
        At(Kit.T(b.Gen == "" ? "–" : b.Gen, 12.5, Kit.Dim), 8);
        TextBlock maker = Kit.T(b.Maker == "" ? "–" : b.Maker, 12.5, Kit.Dim);
        maker.ToolTip = b.Maker == "" ? "The address is not in the makers' registry." : b.Maker;
        At(maker, 9);

        Border row = new()
        {
            Child = g,
            Background = mine ? Kit.Alpha(Kit.Accent, 26) : Brushes.Transparent,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 7, 8, 7),
            Margin = new Thickness(0, 2, 0, 0),
        };
        // Own rows keep their tinted background, so hover handlers go only on other rows; on an
        // own row, MouseLeave would reset the tint to transparent.
        if (!mine)
        {
            row.MouseEnter += (_, _) => row.Background = Kit.RowHover;
            row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
        }
        return row;
    }
}
