/*
 * Checks rules the jobs rest on that the self-test leaves unchecked: alerts handed out once and in
 * the order added, outage closing, pruning of old sightings, settings falling back when
 * unreadable, and the text Fmt produces for spans, times, signal, speed and size. The database
 * test reaches into the database file directly to store unreadable settings.
 */
using Airwave.Core;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Airwave.Tests;

/// <summary>The rules the jobs rest on that SelfTest does not already check.</summary>
public sealed class RuleTests : TestEnv
{
    [Fact]
    public void DbRules()
    {
        using var db = new Db();

        db.AddAlert("drop", "a", "b", "History");
        db.AddAlert("weak", "c", "d", "Connection");
        // Alerts come back in the order added and are marked shown, so the next call is empty.
        Assert.Equal(["drop", "weak"], db.TakeUnshownAlerts().Select(a => a.Key));
        Assert.Empty(db.TakeUnshownAlerts());
        db.AddAlert("crowd", "e", "f", "Advice");
        Assert.Equal("crowd", db.TakeUnshownAlerts().Single().Key);

        db.OpenOutage(1000, "Home");
        // A close time earlier than the open time leaves the end at the open time, 1000.
        db.CloseOutage(990);
        Assert.Equal(1000, db.Outages(0, All).Single().End);

        const long now = 1_000_000;
        var ap = new Bss { Ssid = "Home", Bssid = "AA:00:00:00:00:01" };
        // One sighting a second past the keep window, one exactly on it; pruning keeps only the
        // second.
        db.AddScan(now - Db.SeenKeepSec - 1, [ap]);
        db.AddScan(now - Db.SeenKeepSec, [ap]);
        db.PruneSeen(now);
        Assert.Equal([now - Db.SeenKeepSec], db.Seen(db.Known().Single().Id, 0, All).Select(r => r.Ts));

        db.SaveSettings(new Settings { OpenScanSec = 30 });
        Assert.Equal(30, db.LoadSettings().OpenScanSec);
        // A separate connection writes unreadable JSON straight into the state table.
        using (var c = new SqliteConnection("Data Source=" + Paths.DbFile))
        {
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "UPDATE state SET value = @v WHERE key = @k";
            cmd.Parameters.AddWithValue("@v", "{\"OpenScanSec\": ");
            cmd.Parameters.AddWithValue("@k", "settings");
            cmd.ExecuteNonQuery();
        }
        Assert.Null(db.GetState<Settings>("settings"));
        // Unreadable settings read as null, and LoadSettings falls back to the defaults.
        Assert.Equal(new Settings().OpenScanSec, db.LoadSettings().OpenScanSec);
    }

    [Fact]
    public void FmtRules()
    {
        // Negative spans show as 0s, and 86399 shows as 23h 59m, so units are cut down, not
        // rounded up.
        Assert.Equal(["0s", "0s", "59s", "1m", "1m 30s", "1h 0m", "23h 59m", "1d 0h", "1d 3h"],
            new long[] { -5, 0, 59, 60, 90, 3600, 86399, 86400, 97200 }.Select(Fmt.Span));

        // A fixed local noon so every expected label below is fixed.
        long now = new DateTimeOffset(new DateTime(2026, 6, 17, 12, 0, 0, DateTimeKind.Local)).ToUnixTimeSeconds();
        Assert.Equal("–", Fmt.When(0, now));
        Assert.Equal("09:30", Fmt.When(now - 9000, now));
        Assert.Equal("Yesterday 12:00", Fmt.When(now - Time.Day, now));
        // Within six days a weekday is shown, at seven the day and month, a year back the year
        // too.
        Assert.Equal("Thu 12:00", Fmt.When(now - 6 * Time.Day, now));
        Assert.Equal("10 Jun 12:00", Fmt.When(now - 7 * Time.Day, now));
        Assert.Equal("17 Jun 2025", Fmt.When(now - 365 * Time.Day, now));

        // dBm rounds to whole numbers and uses a true minus sign; NaN shows as a dash.
        Assert.Equal(["–", "−67 dBm", "0 dBm"], new[] { double.NaN, -67.4, 0 }.Select(Fmt.Dbm));
        // Input is in kbps: 6500 becomes 6.5 Mbps, 866700 rounds to 867, and 0 shows a dash.
        Assert.Equal(["–", "6.5 Mbps", "54 Mbps", "100 Mbps", "867 Mbps"],
            new double[] { 0, 6500, 54000, 100_000, 866_700 }.Select(Fmt.Mbps));
        // TB is the largest unit, so 1024⁵ bytes show as 1024 TB.
        Assert.Equal(["–", "1023 B", "1.0 KB", "1.5 KB", "146 KB", "1024 TB"],
            new[] { double.NaN, 1023, 1024, 1536, 150000, Math.Pow(1024, 5) }.Select(Fmt.Size));
    }
}
