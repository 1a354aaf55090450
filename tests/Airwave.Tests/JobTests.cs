/*
 * Exercises each job end to end through the program's own classes: the self-test, the simulated
 * scan source steered by the control file, the CSV exports, demo seeding, and single recorder
 * passes. Each test inherits a fresh data folder and control file from TestEnv. The recorder tests
 * first set the process-wide licence status, because an expired status makes a pass touch nothing.
 * Recorder's private Tick is reached by reflection so one loop pass can run without the window
 * app, and tests that need time to pass sleep real milliseconds between passes.
 */
using System.Reflection;
using System.Text;
using Airwave.Core;
using Mint.Client;
using Xunit;

namespace Airwave.Tests;

/// <summary>One test for each job of Program.Main and the recorder, through the classes the program uses.</summary>
public sealed class JobTests : TestEnv
{
    [Fact]
    public void SelfTestPassesEveryCheck()
    {
        // The lines double as the failure message, so a failed run shows every check's result.
        var (passed, lines) = SelfTest.Run();
        Assert.True(passed, string.Join("\n", lines));
        // Every line but the last must start with "ok"; the last line is left out of this check.
        Assert.All(lines.SkipLast(1), l => Assert.StartsWith("ok", l));
    }

    [Fact]
    public void ScanFollowsTheControlFile()
    {
        var src = Recorder.Source;
        // Simulated because TestEnv turned AIRWAVE_SIM on before Recorder was first touched.
        Assert.True(src.Simulated);

        // Control overwrites the whole file each call, so "adapters=2" no longer holds once the
        // next Control call runs.
        Control("adapters=2");
        var (adapters, _) = src.Adapters();
        Assert.Equal(["sim-1", "sim-2"], adapters.Select(a => a.Id));
        var stick = src.Read("sim-2");
        Assert.NotEmpty(stick.Networks);
        Assert.All(stick.Networks, n => Assert.Equal("2.4", n.Band));
        Assert.False(src.Current("sim-2").Connected);

        Control("location=off");
        var blocked = src.Read("sim-1");
        Assert.Equal("location", blocked.Problem);
        Assert.Empty(blocked.Networks);

        Control("signal=-80");
        var link = src.Current("sim-1");
        Assert.Equal(-80, link.Rssi);
        // The connected BSSID's scanned signal must match the link's, so the scan and the link
        // agree.
        Assert.Equal(-80, src.Read("sim-1").Networks.Single(n => n.Bssid == link.Bssid).Rssi);

        Control("crowd=1", "twin=1");
        var heard = src.Read("sim-1").Networks.Select(n => n.Bssid).ToList();
        Assert.Contains("50:C7:BF:21:9D:A0", heard);    // a flat of the crowd
        Assert.Contains("00:1E:8F:D3:60:4E", heard);    // the open twin of the home network
    }

    [Fact]
    public void ExportWritesTheFourFiles()
    {
        // A fixed time in seconds; every row below is placed at an offset from it.
        const long t = 1_780_000_000;
        using (var db = new Db())
        {
            db.AddSample(t, new Link { Connected = true, Ssid = "Cafe, \"Bob\"", Bssid = "AA:00:00:00:00:01", Rssi = -60, RxKbps = 866700, Channel = 44, Band = "5" });
            db.AddSample(t + 60, new Link());
            db.AddEvent(t + 10, Ev.Reconnect, "Home", "AA:00:00:00:00:01");
            db.AddEvent(t + 20, Ev.Roam, "Home", "AA:00:00:00:00:02", "AA:00:00:00:00:01");
            db.OpenOutage(t, "Home");
            db.CloseOutage(t + 30);
            db.OpenOutage(t + 100, "Home");
            db.AddMeasure(new Measure { Ts = t, Spot = "=SUM(A1)", Rssi = -61.5, Samples = 30 });

            // Two samples, two events, two outages (one closed, one left open) and one room
            // measure, so each count matches what was added.
            Assert.Equal(2, Export.Samples(db, 0, All, Path.Combine(Dir, "samples.csv")));
            Assert.Equal(2, Export.Events(db, 0, All, Path.Combine(Dir, "events.csv")));
            Assert.Equal(2, Export.Outages(db, 0, All, Path.Combine(Dir, "outages.csv")));
            Assert.Equal(1, Export.Measures(db, Path.Combine(Dir, "rooms.csv")));
        }

        var samples = Rows("samples.csv");
        Assert.StartsWith("Time,Connected,Network name,", samples[0]);
        // A signal is a number, not a formula: it goes out as -60, with no apostrophe.
        Assert.Contains(",Yes,\"Cafe, \"\"Bob\"\"\",AA:00:00:00:00:01,-60,", samples[1]);
        // A disconnected sample writes "No" and leaves every later field empty.
        Assert.EndsWith(",No,,,,,,,,", samples[2]);

        var events = Rows("events.csv");
        Assert.StartsWith("Time,Event,", events[0]);
        Assert.Equal(["Connected", "Moved to another access point"], events.Skip(1).Select(r => r.Split(',')[1]));

        var outages = Rows("outages.csv");
        Assert.Equal("Dropped at,Back at,Duration (seconds),Network name,Note", outages[0]);
        // The closed outage ran from t to t + 30, giving 30 seconds.
        Assert.Equal("30", outages[1].Split(',')[2]);
        // The outage still open has no "Back at" time and no duration.
        Assert.Equal(["", ""], outages[2].Split(',')[1..3]);

        var rooms = Rows("rooms.csv");
        Assert.StartsWith("Time,Spot,Average signal (dBm),", rooms[0]);
        // A spot name starting with "=" goes out with a leading apostrophe so a spreadsheet shows
        // it as text.
        Assert.Equal("'=SUM(A1)", rooms[1].Split(',')[1]);

        var snap = new Snapshot
        {
            Home = "Home", Link = new Link { Connected = true, Ssid = "Home", Bssid = "AA:00:00:00:00:01" },
            Networks = [new Bss { Ssid = "Home", Bssid = "AA:00:00:00:00:01" }, new Bss { Ssid = "Home", Bssid = "AA:00:00:00:00:02" }, new Bss { Ssid = "Other", Bssid = "BB:00:00:00:00:01" }],
        };
        Assert.Equal(3, Export.Networks(snap, Path.Combine(Dir, "networks.csv")));
        // Rows include the header, whose last column is "Mine"; the three networks follow: the
        // connected one, one sharing the home name, and an unrelated one.
        Assert.Equal(["Mine", "Connected", "Same name", ""], Rows("networks.csv").Select(r => r.Split(',')[^1]));
    }

    /// <summary>The rows of an export, after checking it is UTF-8 with a BOM and every line ends in CRLF.</summary>
    List<string> Rows(string name)
    {
        var bytes = File.ReadAllBytes(Path.Combine(Dir, name));
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
        var text = Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3);
        Assert.EndsWith("\r\n", text);
        // With every CRLF pair removed, any remaining "\n" would be a bare line feed.
        Assert.DoesNotContain("\n", text.Replace("\r\n", ""));
        // Dropping the final CRLF before splitting keeps Split from adding an empty last row.
        return [.. text[..^2].Split("\r\n")];
    }

    [Fact]
    public void SeedDemoBuildsAHistoryOnceAndOnlyWhereAllowed()
    {
        using var db = new Db();
        // Seeding is refused unless the simulation is on and a data folder is set explicitly.
        Environment.SetEnvironmentVariable("AIRWAVE_SIM", null);
        Assert.StartsWith("Refused", Demo.Seed(db, 2));
        Environment.SetEnvironmentVariable("AIRWAVE_SIM", "1");
        Environment.SetEnvironmentVariable("AIRWAVE_DATA_DIR", null);
        Assert.StartsWith("Refused", Demo.Seed(db, 2));
        Environment.SetEnvironmentVariable("AIRWAVE_DATA_DIR", Dir);

        Assert.StartsWith("Seeded 2 days", Demo.Seed(db, 2));
        var samples = db.Samples(0, All);
        // One sample a minute over two days, both ends included: 2 × 1440 + 1 = 2881.
        Assert.Equal(2 * 1440 + 1, samples.Count);
        Assert.All(samples.Zip(samples.Skip(1)), p => Assert.Equal(60, p.Second.Ts - p.First.Ts));

        var outages = db.Outages(0, All);
        // Every seeded outage is closed, and each one has exactly one disconnect and one reconnect
        // event.
        Assert.All(outages, o => Assert.False(o.Open));
        var events = db.Events(0, All);
        Assert.Equal(outages.Count, events.Count(e => e.Kind == Ev.Disconnect));
        Assert.Equal(outages.Count, events.Count(e => e.Kind == Ev.Reconnect));

        var measures = db.Measures();
        Assert.Equal(8, measures.Count);
        Assert.Equal(5, measures.Select(m => m.Spot).Distinct().Count());
        Assert.Equal(3, db.Known().Count(k => k.Ticked));

        // A second seed into the same data folder is refused.
        Assert.Equal("Refused: this data folder already has a history.", Demo.Seed(db, 2));
    }

    /// <summary>
    /// If Tick is renamed this is null, and every recorder test then fails at Invoke.
    /// </summary>
    static readonly MethodInfo TickMethod = typeof(Recorder).GetMethod("Tick", BindingFlags.NonPublic | BindingFlags.Instance)!;

    /// <summary>One pass of the recorder's loop; Run itself needs the window app.</summary>
    static void Tick(Recorder rec, Db db) => TickMethod.Invoke(rec, [db]);

    /// <summary>
    /// A trial with 14 days left makes CanRun true; Licensing is process-wide, so an earlier test
    /// may have left it expired.
    /// </summary>
    static void Trial() => Licensing.Set(new LicenceStatus(LicenceState.Trial, "", 14));

    [Fact]
    public void RecorderLogsDropOutsAndTheReturn()
    {
        Trial();
        using var db = new Db();
        var rec = new Recorder();
        Tick(rec, db);
        // With an empty control file the simulation starts connected.
        Assert.True(rec.Snap.Link.Connected);
        Assert.True(db.Samples(0, All).Single().Connected);
        var known = db.Known().Select(k => k.Bssid).ToList();
        Assert.Contains(rec.Snap.Link.Bssid, known);
        // Each network heard on the first pass is stored once among the known networks.
        Assert.Equal(rec.Snap.Networks.Count, known.Count);

        Control("disconnected=1");
        Tick(rec, db);
        // The test reads Events newest first, so this is still only the start-up reconnect.
        Assert.Equal([Ev.Reconnect], db.Events(0, All).Select(e => e.Kind));   // the start-up link only
        Assert.Empty(db.Outages(0, All));               // a loss waits six seconds before it is a drop-out
        // 200 ms past the six-second wait so the next pass counts the loss as a drop-out.
        Thread.Sleep(6200);
        Tick(rec, db);
        Assert.Equal(Ev.Disconnect, db.Events(0, All)[0].Kind);
        Assert.True(db.Outages(0, All).Single().Open);
        Assert.Equal("drop", db.TakeUnshownAlerts().Single().Key);

        // An empty control file puts the simulation back to its connected default.
        Control();
        Tick(rec, db);
        Assert.Equal(Ev.Reconnect, db.Events(0, All)[0].Kind);
        Assert.False(db.Outages(0, All).Single().Open);
    }

    [Fact]
    public void RecorderLogsARoamBetweenTheHomeRadios()
    {
        Trial();
        using var db = new Db();
        var rec = new Recorder();
        Tick(rec, db);
        Control("ap=2");
        Tick(rec, db);
        var roam = db.Events(0, All)[0];
        Assert.Equal(Ev.Roam, roam.Kind);
        Assert.Equal("3C:84:6A:1F:20:A2", roam.FromBssid);
        Assert.Equal("3C:84:6A:2B:77:12", roam.Bssid);
    }

    [Fact]
    public void RecorderAlertsOnceAWeakSpell()
    {
        Trial();
        Environment.SetEnvironmentVariable("AIRWAVE_FAST", "1");
        Control("signal=-85");
        using var db = new Db();
        var rec = new Recorder();
        Tick(rec, db);
        Assert.Empty(db.TakeUnshownAlerts());            // weak, but not yet for WeakMin
        // WeakMin is in seconds; 200 ms more makes sure the spell is past it.
        Thread.Sleep(db.LoadSettings().WeakMin * 1000 + 200);
        Tick(rec, db);
        // Two passes inside the same weak spell must still yield a single alert.
        Tick(rec, db);
        Assert.Equal("weak", db.TakeUnshownAlerts().Single().Key);
    }

    [Fact]
    public void AnEndedTrialTouchesNoWifi()
    {
        // An expired status gives CanRun false, so the pass must leave adapters, networks, samples
        // and known networks empty.
        Licensing.Set(new LicenceStatus(LicenceState.Expired, "ended"));
        using var db = new Db();
        var rec = new Recorder();
        Tick(rec, db);
        Assert.Empty(rec.Snap.Adapters);
        Assert.Empty(rec.Snap.Networks);
        Assert.Empty(db.Samples(0, All));
        Assert.Empty(db.Known());
    }
}
