using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Airwave.Core;

/// <summary>A simulated neighbourhood for tests and screenshots: a fixed set of APs whose
/// levels wander over time, steered by the lines of a control file.</summary>
public sealed class SimWifi : IWifiSource
{
    public const string Home = "Maple House";
    public bool Simulated => true;

    static Dictionary<string, string> Control()
    {
        // key=value lines from the control file steer the simulation;
        // lines starting with # are skipped.
        var m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var f = Dev.SimFile;
            if (f is not null && File.Exists(f))
                foreach (var line in File.ReadAllLines(f))
                {
                    var kv = line.Split('=', 2);
                    if (kv.Length == 2 && !line.TrimStart().StartsWith('#')) m[kv[0].Trim()] = kv[1].Trim();
                }
        }
        catch { }
        return m;
    }

    static int Level(Ap ap, long ts)
    {
        // The salt depends only on the BSSID's characters, so each AP keeps its own phase from one
        // call to the next.
        var salt = ap.Bssid.Sum(c => (int)c) * 31 & 0xFFFF;
        // Wander: a slow lobe plus two faster ones, so live, smoothed and
        // the envelope all have something real to do.
        double wander = 3.2 * Math.Sin(ts / 97.0 + salt) + 1.8 * Math.Sin(ts / 23.0 + salt * 1.7)
                 + 1.1 * Math.Sin(ts / 7.0 + salt * 0.3);
        // Evening dip: the home network fades by up to 5 dB around half past eight.
        var hour = Fmt.Local(ts).Hour + Fmt.Local(ts).Minute / 60.0;
        // A Gaussian in the hour of day centred on 20.5 with width term 6: at 20:30 it gives the
        // full -5 dB, and at 18:30 about -2.6 dB.
        double dip = ap.Ssid == Home ? Math.Exp(-Math.Pow(hour - 20.5, 2) / 6.0) * -5 : 0;
        // Base plus wander plus dip, rounded; for Aps[0] at base -52, the wander of up to about
        // ±6.1 dB keeps it roughly between -58 and -46.
        return (int)Math.Round(ap.Base + wander + dip);
    }

    static Bss Make(Ap ap, long ts)
    {
        int rssi = Level(ap, ts);
        int freq = Chan.Freq(ap.Band, ap.Channel);
        return new Bss
        {
            Ssid = ap.Ssid, Bssid = ap.Bssid, Rssi = rssi,
            Quality = Math.Clamp(2 * (rssi + 100), 0, 100),
            Freq = freq, Channel = ap.Channel, Band = ap.Band,
            Width = ap.Width,
            // 40 and above sit around their centre channel, not on the primary
            Center = ap.CenterChannel != 0 ? Chan.Freq(ap.Band, ap.CenterChannel) : freq,
            Security = ap.Security, SecRank = ap.Rank, Gen = ap.Gen,
            Maker = Oui.Lookup(ap.Bssid),
        };
    }

    // The neighbourhood: the home network's radios and the neighbours around it.
    static readonly Ap[] Aps =
    [
        new(Home,                "3C:84:6A:1F:20:A1",  6, "2.4",   20, -52, "WPA2/WPA3 Personal", 4, "6"),
        new(Home,                "3C:84:6A:1F:20:A2", 44, "5",     80, -58, "WPA2/WPA3 Personal", 4, "6", 42),
        new(Home,                "3C:84:6A:2B:77:12",149, "5",     80, -71, "WPA2/WPA3 Personal", 4, "6", 155),
        new("Maple House Guest", "3E:84:6A:1F:20:A1",  6, "2.4",   20, -53, "WPA2 Personal",      3, "6"),
        new("NETGEAR-42",        "A0:40:A0:5C:11:08",  6, "2.4",   20, -66, "WPA2 Personal",      3, "4"),
        new("TP-Link_8F3C",      "50:C7:BF:8F:3C:10",  4, "2.4",   40, -74, "WPA2 Personal",      3, "4", 6),
        new("Airtel_Fiber_2G",   "D8:07:B6:44:9A:31",  1, "2.4",   20, -69, "WPA2 Personal",      3, "5"),
        new("JioFiber-kq7",      "A8:DA:0C:13:6E:52", 11, "2.4",   20, -78, "WPA2 Personal",      3, "5"),
        new("",                  "F4:F2:6D:90:0B:C4", 11, "2.4",   20, -81, "WPA2 Personal",      3, "4"),
        new("Cafe Free WiFi",    "B4:FB:E4:2D:51:77",  1, "2.4",   20, -84, "Open",               0, "4"),
        new("OldPrinter",        "00:1E:8F:65:3A:09",  9, "2.4",   20, -87, "WEP",                1, ""),
        new("Airtel_Fiber_5G",   "D8:07:B6:44:9A:35", 36, "5",     80, -72, "WPA2 Personal",      3, "5", 42),
        new("JioFiber-kq7_5G",   "A8:DA:0C:13:6E:56",149, "5",     80, -80, "WPA2 Personal",      3, "5", 155),
        new("Office-Mesh",       "E8:9F:80:71:C2:D4",100, "5",    160, -77, "WPA2 Enterprise",    3, "6", 114),
        new("Studio 6E",         "24:5A:4C:3B:8E:F0", 37, "6",    160, -75, "WPA3 Personal",      5, "6E", 47),
        new("Lab-7",             "9C:1E:95:A2:44:6B", 69, "6",    320, -83, "WPA3 Personal",      5, "7", 95),
    ];

    // A crowded building: flats on the same channels as the home network,
    // at strong levels.
    static readonly Ap[] Crowd =
    [
        new("Flat 12B", "50:C7:BF:21:9D:A0",    44, "5",  80, -49, "WPA2 Personal", 3, "5", 42),
        new("Flat 14A", "A0:40:A0:9E:02:6C",    40, "5",  80, -53, "WPA2 Personal", 3, "6", 42),
        new("Flat 9C",  "D8:07:B6:70:3B:1E",    48, "5",  80, -56, "WPA2 Personal", 3, "5", 42),
        new("Flat 11D", "A8:DA:0C:5F:C8:93",    36, "5",  80, -59, "WPA2 Personal", 3, "5", 42),
        new("Flat 12B-2G","50:C7:BF:21:9D:A1",   6, "2.4", 20, -47, "WPA2 Personal", 3, "5"),
        new("Flat 14A-2G","A0:40:A0:9E:02:6D",   5, "2.4", 40, -51, "WPA2 Personal", 3, "6", 7),
        new("Flat 9C-2G", "D8:07:B6:70:3B:1F",   7, "2.4", 20, -55, "WPA2 Personal", 3, "5"),
    ];

    // The same network name twice over: an open node on 6.
    static readonly Ap Twin = new(Home, "00:1E:8F:D3:60:4E", 6, "2.4", 20, -61, "Open", 0, "4");

    public static List<Bss> NetworksAt(long ts) => Aps.Select(a => Make(a, ts)).ToList();

    static Ap? Mine(Dictionary<string, string> c, string adapterId)
    {
        // The USB stick adapter is never joined, and a disconnected key in the control file drops
        // adapter 1 as well.
        if (c.ContainsKey("disconnected") || adapterId == "sim-2") return null;
        // ap=2 picks the home network's second 5 GHz radio on channel 149, and anything else picks
        // the one on 44.
        return c.TryGetValue("ap", out var ap) && ap == "2" ? Aps[2] : Aps[1];
    }

    public Link Current(string adapterId)
    {
        var c = Control();
        var m = Mine(c, adapterId);
        if (m is null) return new Link();
        var b = Make(m, Fmt.Now);
        // A forced signal replaces only the level; the link rate below is then read from that
        // forced value.
        if (c.TryGetValue("signal", out var sig) && int.TryParse(sig, out var v)) b.Rssi = v;
        return LinkFor(b);
    }

    public (List<Adapter> adapters, string problem) Adapters()
    {
        var c = Control();
        // Adapter 1 is the machine's ordinary one: 6 GHz capable, joined to
        // Maple House. Adapter 2 is a USB stick stuck on 2.4: it sees only the
        // 2.4 GHz part of the neighbourhood and is connected to nothing.
        var list = new List<Adapter> { new() { Id = "sim-1", Name = "Simulated Wi-Fi 6E adapter", Connected = !c.ContainsKey("disconnected") } };
        // The second adapter appears only when the control file says adapters=2, so Read for sim-2
        // otherwise serves an adapter that is not listed.
        if (c.TryGetValue("adapters", out var n) && n == "2")
            list.Add(new() { Id = "sim-2", Name = "Simulated USB Wi-Fi adapter (2.4 GHz)" });
        return (list, "");
    }

    public void RequestScan(string adapterId) { }

    public ScanResult Read(string adapterId)
    {
        var c = Control();
        // location=off reports the problem and no networks at all, as a location-blocked scan
        // would.
        if (c.TryGetValue("location", out var loc) && loc == "off")
            return new() { Problem = Problem.Location };
        var ts = Fmt.Now;
        IEnumerable<Ap> all = Aps;
        if (c.ContainsKey("crowd")) all = all.Concat(Crowd);
        if (c.ContainsKey("twin"))  all = all.Append(Twin);
        // The stick is on 2.4 and sees only the 2.4 part of the world.
        if (adapterId == "sim-2") all = all.Where(a => a.Band == "2.4");
        var nets = all.Select(a => Make(a, ts)).ToList();
        // Faint ones flap in and out, and always the same ones: a neighbour
        // down the corridor whose router has a flaky moment.
        nets.RemoveAll(b => b.Rssi < -88 &&
            (((ts / 20) + b.Bssid[^1]) % 3) == 0);
        // A forced level follows the adapter that is actually talking.
        var mine = Mine(c, adapterId);
        if (mine is not null && c.TryGetValue("signal", out var sig) && int.TryParse(sig, out var v))
            foreach (var b in nets.Where(b => b.Bssid == mine.Bssid))
            {
                // Quality is recomputed here too, so the row stays consistent with the forced
                // level.
                b.Rssi = v; b.Quality = Math.Clamp(2 * (v + 100), 0, 100);
            }
        return new() { Networks = nets };
    }

    /// <summary>The link at a moment, joined to the home network's first or second
    /// 5 GHz AP.</summary>
    public static Link LinkAt(long ts, bool second = false)
    {
        var ap = Make(second ? Aps[2] : Aps[1], ts);
        return LinkFor(ap);
    }

    static Link LinkFor(Bss b)
    {
        // A step table from level to rate in Mbit/s: -57 dBm falls in the -60 step and gives 1081,
        // and anything below -85 gives 36.
        int rate = b.Rssi >= -55 ? 1201 : b.Rssi >= -60 ? 1081 : b.Rssi >= -65 ? 865
                 : b.Rssi >= -70 ? 649 : b.Rssi >= -75 ? 433 : b.Rssi >= -80 ? 216
                 : b.Rssi >= -85 ? 108 : 36;
        return new Link
        {
            Connected = true, Ssid = b.Ssid, Bssid = b.Bssid, Rssi = b.Rssi,
            Quality = Math.Clamp(2 * (b.Rssi + 100), 0, 100),
            RxKbps = rate * 1000, TxKbps = rate * 1000,
            Channel = b.Channel, Band = b.Band, Freq = b.Freq, Width = b.Width,
            Security = b.Security, Gen = b.Gen, Maker = b.Maker,
        };
    }

    /// <summary>
    /// CenterChannel is 0 when the AP is 20 MHz wide or sits on its own centre, and Make then uses
    /// the primary's frequency.
    /// </summary>
    private sealed record Ap(string Ssid, string Bssid, int Channel, string Band, int Width, int Base, string Security, int Rank, string Gen, int CenterChannel = 0);
}
