/*
 * Builds one card per Wi-Fi band, each with a channel graph, a status line and an image button,
 * and refreshes them from live updates. Update takes the latest scan's networks band by band. It
 * hides empty 5 and 6 GHz cards and names those bands in a closing note. _shown and _link remember
 * the scan and the connected access point last drawn, so repeated updates skip the work, and Shown
 * resets _shown to force a redraw.
 */
using System.Windows;
using System.Windows.Controls;
using Airwave.Core;

namespace Airwave.Ui;

/// <summary>Shows, band by band, which channels the access points in range use.</summary>
public sealed class ChannelsPage : PageBase
{
    public override string Title => "Channels";

    /// <summary>
    /// One tuple per band, built once in the constructor in the order 2.4, 5, 6; Update walks them
    /// in that same order.
    /// </summary>
    private readonly (string Band, ChannelGraph Graph, Border Card, TextBlock Status)[] _bands;
    private readonly TextBlock _missing = Kit.T("", 12, Kit.Faint, italic: true);
    /// <summary>
    /// Shown resets this to -1 so that the next Update does not match the last drawn scan and
    /// redraws.
    /// </summary>
    private long _shown = -1;
    // The access point the graphs last highlighted; a drop or a roam redraws them before the next scan.
    private string _link = "";

    public ChannelsPage()
    {
        _bands = new[] { "2.4", "5", "6" }.Select(band =>
        {
            ChannelGraph graph = new(band);
            TextBlock status = Kit.T("", 12, Kit.Dim);
            DockPanel head = new();
            // The export name drops the dot, so band 2.4 gives airwave-channels-24ghz.
            FrameworkElement view = Kit.ImageButton(graph, "airwave-channels-" + band.Replace(".", "") + "ghz");
            DockPanel.SetDock(view, Dock.Right);
            head.Children.Add(view);
            head.Children.Add(Kit.Stack(2, Kit.T(band + " GHz", 15, bold: true), status));
            Border card = Kit.Card(Kit.Stack(10, head, graph), 16);
            return (band, graph, card, status);
        }).ToArray();

        StackPanel body = Kit.Stack(14, _bands.Select(b => (UIElement)b.Card).ToArray());
        body.Children.Add(_missing);
        _missing.Margin = new Thickness(0, 14, 0, 0);
        body.Children.Add(Kit.T("Each hump is one access point: as wide as the channel it uses and as tall as its signal here. Humps that overlap share or disturb each other's airtime. Your own network is drawn in pink.", 12, Kit.Faint, italic: true));
        Content = body;
    }

    public override void Shown() => _shown = -1;

    public override void Update(LiveData d)
    {
        Snapshot s = d.Snap;
        // Skips repeated updates for the same scan and connection, but while LastScan is 0 (no
        // scan yet) it redraws every time.
        if (s.LastScan == _shown && s.LastScan != 0 && _link == (d.Connected ? d.Link.Bssid : "")) return;
        _shown = s.LastScan;
        _link = d.Connected ? d.Link.Bssid : "";

        var missing = new List<string>();
        foreach ((string band, ChannelGraph graph, Border card, TextBlock status) in _bands)
        {
            var nets = s.Networks.Where(n => n.Band == band).ToList();
            // The 2.4 GHz card stays visible even when empty, so the page always shows at least
            // one card; empty 5 and 6 GHz cards collapse and are named in the _missing note
            // instead.
            card.Visibility = nets.Count > 0 || band == "2.4" ? Visibility.Visible : Visibility.Collapsed;
            if (nets.Count == 0 && band != "2.4") missing.Add(band + " GHz");
            // Every graph receives the full network list rather than the band-filtered nets; each
            // graph was constructed with its own band.
            graph.Set(s.Networks, s.Home, d.Connected ? d.Link.Bssid : "");
            // Max is reached only when nets is non-empty, so an empty band cannot throw; three
            // networks give "3 access points, strongest" followed by the formatted strongest RSSI.
            status.Text = nets.Count == 0 ? "Nothing heard" : $"{nets.Count} access point{(nets.Count == 1 ? "" : "s")}, strongest {Fmt.Dbm(nets.Max(n => n.Rssi))}";
        }
        // Before the first scan (LastScan 0) the note stays empty because nothing has been
        // listened to yet; two missing bands read "Nothing heard on 5 GHz or 6 GHz."
        _missing.Text = missing.Count == 0 || s.LastScan == 0 ? "" : "Nothing heard on " + string.Join(" or ", missing) + ". Either no network nearby uses it, or this PC's adapter cannot receive it.";
        _missing.Visibility = _missing.Text == "" ? Visibility.Collapsed : Visibility.Visible;
    }
}
