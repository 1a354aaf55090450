namespace Airwave.Core;

// Formatting shared across the app: sizes, durations, times, signal strength and speed.
public static class Fmt
{
    // A number of bytes in binary units
    public static string Size(double bytes)
    {
        if (double.IsNaN(bytes)) return "–";
        string[] u = { "B", "KB", "MB", "GB", "TB" };
        int i = 0;
        // Stops at TB. For example, 1536 gives "1.5 KB", and 150000 gives "146 KB".
        for (; bytes >= 1024 && i < u.Length - 1; bytes /= 1024, i++) { }
        return bytes.ToString(i == 0 || bytes >= 100 ? "0" : "0.0") + " " + u[i];
    }

    // Durations read as "12s", "4m", "4m 30s", "2h 5m", "1d 3h"
    public static string Span(long seconds)
    {
        // Negative values are treated as 0s.
        TimeSpan t = TimeSpan.FromSeconds(Math.Max(0, seconds));
        // Beyond a day the minutes are dropped. For example, 97200 gives "1d 3h".
        if (t.TotalDays >= 1) return $"{(int)t.TotalDays}d {t.Hours}h";
        if (t.TotalHours >= 1) return $"{t.Hours}h {t.Minutes}m";
        if (t.TotalMinutes >= 1) return t.Seconds == 0 ? $"{t.Minutes}m" : $"{t.Minutes}m {t.Seconds}s";
        return $"{t.Seconds}s";
    }

    // The unix time, in terms the customer will recognise: 09:12, yesterday 14:05, Mon 14:05, 5 May 14:05.
    // now is passed in so this stays a pure function and gives the same answer in tests.
    public static string When(long ts, long now)
    {
        // Zero means never seen.
        if (ts <= 0) return "–";
        var d = Local(ts);
        var today = Local(now).Date;
        if (d.Date == today) return d.ToString("HH:mm");
        if (d.Date == today.AddDays(-1)) return "Yesterday " + d.ToString("HH:mm");
        // Only covers the last six days, so the day name can never point to the same weekday a
        // week ago.
        if (d.Date > today.AddDays(-7)) return d.ToString("ddd HH:mm");
        // Entries from an earlier year show the year but not the time.
        return d.ToString(d.Year == today.Year ? "d MMM HH:mm" : "d MMM yyyy");
    }

    // Always the whole thing, for a tooltip or a report header
    public static string Full(long ts) => ts <= 0 ? "–" : Local(ts).ToString("ddd d MMM yyyy, HH:mm");

    public static DateTime Local(long unix) => DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime;

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    // Signal strength, and link speed in kilobits (1 Mbps = 1000 kbps, as Wi-Fi measures)
    public static string Dbm(double rssi) => double.IsNaN(rssi) ? "–" : (rssi < 0 ? "−" : "") + Math.Abs(Math.Round(rssi)).ToString("0") + " dBm";
    /// <summary>
    /// At 100 Mbps and over, no decimal is shown. For example, 866700 gives "867 Mbps", and 54000
    /// gives "54 Mbps".
    /// </summary>
    public static string Mbps(double kbps) => kbps <= 0 ? "–" : (kbps / 1000).ToString(kbps >= 100_000 ? "0" : "0.#") + " Mbps";
}

// Hardware addresses of access points
public static class Mac
{
    public static string Format(ReadOnlySpan<byte> mac) => string.Join(":", mac.ToArray().Select(b => b.ToString("X2")));
    /// <summary>
    /// The first two characters must be hex, or Convert throws.
    /// </summary>
    public static bool IsLocal(string mac) => mac.Length >= 2 && (Convert.ToByte(mac[..2], 16) & 0x02) != 0;

    // Clear the locally administered bit, so a modern phone's randomised address that is really one of
    // that maker's blocks can still be recognised as one
    public static string Universal(string mac) => mac.Length < 2 ? mac : (Convert.ToByte(mac[..2], 16) & ~0x02).ToString("X2") + mac[2..];
}
