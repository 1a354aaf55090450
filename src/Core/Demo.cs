namespace Airwave.Core;

/// <summary>
/// A believable history for screenshots, built by the same simulator that answers the radio,
/// so every page has something to show. Runs only under <see cref="Dev.Sim"/> and only into an
/// empty database.
/// </summary>
public static class Demo
{
    /// <summary>
    /// Returns a one-line message instead of throwing; it refuses unless simulation and a separate
    /// data folder are both on, and refuses any store that already has samples.
    /// </summary>
    public static string Seed(Db db, int days)
    {
        if (!Dev.Sim || !Paths.Overridden) return "Refused: set AIRWAVE_SIM=1 and AIRWAVE_DATA_DIR first.";
        if (db.Totals().Samples > 0) return "Refused: this data folder already has a history.";

        // Fixed seed, so the same day count gives the same history each run.
        var rng = new Random(51);
        // Rounded down to a whole minute so sample timestamps line up with minutes.
        long now = Fmt.Now / Time.Minute * Time.Minute;
        long start = now - days * Time.Day;

        // Drop-outs: a few a week, mostly short, some a few minutes long.
        var outages = new List<(long Start, long End)>();
        // Steps whole days from the day boundary before start; drops outside the range are
        // filtered below.
        for (long d = start / Time.Day * Time.Day; d < now; d += Time.Day)
        {
            int n = rng.Next(100) < 45 ? rng.Next(1, 3) : 0;
            for (int i = 0; i < n; i++)
            {
                long at = d + (rng.Next(100) < 70 ? rng.Next(18 * Time.Hour, 23 * Time.Hour) : rng.Next(0, Time.Day));
                // Shifts the evening bias from local clock time to the stored epoch time, using
                // today's offset.
                at -= (long)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalSeconds;
                long len = rng.Next(100) < 60 ? rng.Next(8, 70) : rng.Next(90, 420);
                // Keeps drops inside the range and at least half an hour before now, so every
                // outage is closed.
                if (at > start && at + len < now - 1800) outages.Add((at, at + len));
            }
        }
        outages.Sort();

        // A stretch of each day spent on the other access point.
        var away = new List<(long Start, long End)>();
        for (long d = start / Time.Day * Time.Day; d < now; d += Time.Day)
        {
            long at = d + rng.Next(7 * Time.Hour, 15 * Time.Hour);
            if (at > start) away.Add((at, Math.Min(now - Time.Hour, at + rng.Next(40 * Time.Minute, 120 * Time.Minute))));
        }

        db.Batch(() =>
        {
            bool wasAway = false;
            for (long ts = start; ts <= now; ts += Time.Minute)
            {
                // Drops shorter than 45 seconds leave no gap in the samples but still get events
                // below. The minus-one-minute start makes a drop that begins between two minutes
                // cover the sample before it.
                bool down = outages.Any(o => ts >= o.Start - Time.Minute + 1 && ts <= o.End && o.End - o.Start >= 45);
                bool isAway = away.Any(a => ts >= a.Start && ts <= a.End);
                var link = down ? new Link() : SimWifi.LinkAt(ts, isAway);
                db.AddSample(ts, link);

                // Each switch between APs.
                if (isAway != wasAway && !down)
                {
                    var before = SimWifi.LinkAt(ts, wasAway);
                    db.AddEvent(ts, Ev.Roam, link.Ssid, link.Bssid, before.Bssid,
                        $"{Fmt.Dbm(before.Rssi)} on channel {before.Channel} to {Fmt.Dbm(link.Rssi)} on channel {link.Channel}");
                    wasAway = isAway;
                }
            }

            // Every drop and its return.
            foreach (var (lo, hi) in outages)
            {
                // Opening then closing straight away works because each outage is the only open
                // one at that moment.
                var was = SimWifi.LinkAt(lo, away.Any(a => lo >= a.Start && lo <= a.End));
                db.AddEvent(lo, Ev.Disconnect, was.Ssid, was.Bssid, "", "Signal was " + Fmt.Dbm(was.Rssi) + " just before");
                db.OpenOutage(lo, was.Ssid);
                db.CloseOutage(hi);
                db.AddEvent(hi, Ev.Reconnect, was.Ssid, was.Bssid);
            }
        });

        // Spectrum: the last day of scans, every minute, so Analyse has a first look too.
        for (long ts = now - Time.Day; ts <= now; ts += Time.Minute)
            db.AddScan(ts, SimWifi.NetworksAt(ts));
        // Ticks three access points so the radar has lines drawn; these must be among the
        // addresses the simulator reports, or SetTicked finds no row.
        foreach (var b in new[] { "3C:84:6A:1F:20:A1", "A0:40:A0:5C:11:08", "D8:07:B6:44:9A:35" }) db.SetTicked(b, true);

        // Walking survey: five spots measured nine days ago, three of them again two days ago.
        var spots = new[] { ("Office desk", -52, -50), ("Living room", -61, -55), ("Bedroom", -76, -66), ("Kitchen", -70, 0), ("Balcony", -83, 0) };
        foreach (var (name, indoor, outdoor) in spots)
        {
            // An outdoor value of 0 means no second visit for that spot.
            foreach (var (rssi, ts) in new[] { (indoor, now - 9 * Time.Day + rng.Next(Time.Hour)), (outdoor, now - 2 * Time.Day + rng.Next(Time.Hour)) })
            {
                if (rssi == 0) continue;
                // Weaker spots, below -72 dBm, are measured on the other access point.
                var l = SimWifi.LinkAt(ts, rssi < -72);
                // Speed steps by signal, in Mbit/s, stored as kbit/s; e.g. -61 gives 865, so
                // 865000.
                int speed = rssi >= -55 ? 1201 : rssi >= -65 ? 865 : rssi >= -75 ? 433 : 108;
                db.AddMeasure(new Measure
                {
                    Ts = ts, Spot = name, Rssi = rssi + rng.Next(-4, 5) / 10.0, Min = rssi - rng.Next(2, 5), Max = rssi + rng.Next(1, 4),
                    Quality = Math.Clamp(2 * (rssi + 100), 0, 100), RxKbps = speed * 1000, TxKbps = speed * 1000,
                    Ssid = l.Ssid, Bssid = l.Bssid, Channel = l.Channel, Band = l.Band, Samples = 30,
                });
            }
        }

        return $"Seeded {days} days: {outages.Count} drop-outs, {spots.Length} spots.";
    }
}
