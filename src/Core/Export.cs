using System.Text;

namespace Airwave.Core;

// Writes what is on the Export page to a CSV file (spreadsheet) the customer can keep or send on.
public static class Export
{
    static StreamWriter Open(string file)
    {
        // UTF-8 with a byte-order mark, so Excel opens the file as UTF-8 and the punctuation in
        // manufacturer names and network names comes through properly
        return new StreamWriter(file, false, new UTF8Encoding(true));
    }

    static string Time(long ts)
    {
        // A timestamp of zero or less means "never", and the cell is left empty rather than
        // showing 1970.
        return ts > 0 ? Fmt.Local(ts).ToString("yyyy-MM-dd HH:mm:ss") : "";
    }

    // A value with a comma, quote or line break in it needs quoting, and a quote inside doubling
    static string Q(string s)
    {
        // The quote mark is added before the quoting check, so a value that starts with one of
        // these characters and also holds a comma ends up both prefixed and quoted.
        // A plain number such as a -60 dBm signal is no formula, and stays a number.
        if (s.Length > 0 && "=+-@".Contains(s[0]) && !decimal.TryParse(s, out _)) s = "'" + s;   // Excel would read it as a formula
        // A value with none of these characters goes out exactly as it is.
        if (s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0) return s;
        return "\"" + s.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Each row ends in CRLF, the line ending CSV readers such as Excel expect, whatever the
    /// platform.
    /// </summary>
    static string Line(params string[] cells) => string.Join(",", cells.Select(Q)) + "\r\n";

    // ===================================================================
    // The networks around here, one row each
    // ===================================================================
    public static int Networks(Snapshot s, string file)
    {
        using var w = Open(file);
        w.Write(Line("Scanned at", "Network name", "BSSID", "Signal (dBm)", "Signal (%)", "Channel",
                     "Band (GHz)", "Width (MHz)", "Security", "Wi-Fi generation", "Maker", "Mine"));
        foreach (var n in s.Networks)
            w.Write(Line(Time(s.LastScan), n.Name, n.Bssid,
                n.Rssi.ToString(), n.Quality.ToString(), n.Channel.ToString(), n.Band, n.Width.ToString(),
                n.Security, n.Gen == "" ? "" : "Wi-Fi " + n.Gen, n.Maker,
                n.Bssid == s.Link.Bssid ? "Connected" : (s.Home != "" && n.Ssid == s.Home ? "Same name" : "")));
        return s.Networks.Count;
    }

    // ===================================================================
    // The strength and speed readings over a period
    // ===================================================================
    public static int Samples(Db db, long from, long to, string file)
    {
        var rows = db.Samples(from, to);
        using var w = Open(file);
        w.Write(Line("Time", "Connected", "Network name", "Access point (BSSID)", "Signal (dBm)",
                     "Signal (%)", "Receive speed (Mbps)", "Transmit speed (Mbps)", "Channel", "Band (GHz)"));
        foreach (var r in rows)
            w.Write(r.Connected
                ? Line(Time(r.Ts), "Yes", r.Ssid, r.Bssid, r.Rssi.ToString(), r.Quality.ToString(),
                       (r.RxKbps / 1000.0).ToString("0.#"), (r.TxKbps / 1000.0).ToString("0.#"),
                       r.Channel == 0 ? "" : r.Channel.ToString(), r.Band)
                : Line(Time(r.Ts), "No", "", "", "", "", "", "", "", ""));
        return rows.Count;
    }

    // ===================================================================
    // The connection events
    // ===================================================================
    public static int Events(Db db, long from, long to, string file)
    {
        // At most 100000 events are exported from the period.
        var rows = db.Events(from, to, 100000);
        // Reverse only works if Db.Events hands them back newest first.
        rows.Reverse();   // oldest first reads better in a report
        using var w = Open(file);
        w.Write(Line("Time", "Event", "Network name", "Access point (BSSID)", "Previous access point", "Note"));
        foreach (var r in rows)
            w.Write(Line(Time(r.Ts), EventName(r.Kind), r.Ssid, r.Bssid, r.FromBssid, r.Note));
        return rows.Count;
    }

    public static string EventName(string kind) => kind switch
    {
        Ev.Disconnect => "Disconnected",
        Ev.Reconnect => "Connected",
        Ev.Roam => "Moved to another access point",
        _ => kind,
    };

    // ===================================================================
    // The drop-outs
    // ===================================================================
    public static int Outages(Db db, long from, long to, string file)
    {
        var rows = db.Outages(from, to);
        // Oldest first, the same as the events.
        rows.Reverse();
        using var w = Open(file);
        w.Write(Line("Dropped at", "Back at", "Duration (seconds)", "Network name", "Note"));
        foreach (var r in rows)
            w.Write(Line(Time(r.Start), Time(r.End), r.Open ? "" : (r.End - r.Start).ToString(), r.Ssid, r.Note));
        return rows.Count;
    }

    // ===================================================================
    // The spot readings
    // ===================================================================
    public static int Measures(Db db, string file)
    {
        var rows = db.Measures();
        rows.Reverse();   // oldest first
        using var w = Open(file);
        w.Write(Line("Time", "Spot", "Average signal (dBm)", "Lowest (dBm)", "Highest (dBm)", "Signal (%)",
                     "Receive speed (Mbps)", "Transmit speed (Mbps)", "Network name", "Access point (BSSID)",
                     "Channel", "Band (GHz)", "Readings"));
        foreach (var m in rows)
            w.Write(Line(Time(m.Ts), m.Spot, m.Rssi.ToString("0.0"), m.Min.ToString(), m.Max.ToString(),
                         m.Quality.ToString(), (m.RxKbps / 1000.0).ToString("0.#"), (m.TxKbps / 1000.0).ToString("0.#"),
                         m.Ssid, m.Bssid, m.Channel == 0 ? "" : m.Channel.ToString(), m.Band, m.Samples.ToString()));
        return rows.Count;
    }
}
