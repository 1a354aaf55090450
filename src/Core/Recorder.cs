/*
 * Runs a polling loop that watches one Wi-Fi adapter and turns its readings into stored scans,
 * samples, events, outages and alerts, then publishes a Snapshot for other threads to read. Run
 * loads persisted state once and closes any outage left open, using the last heartbeat as its end.
 * It then calls Tick about every two seconds, or sooner when Wake signals. Tick picks an adapter
 * and drives a two-step scan: it requests a scan, then reads the result a few seconds later. It
 * then reads the current link and passes it through Transitions and Alerts, which compare it with
 * the previous tick's link. MeasureAsync runs apart from the loop and relies only on the published
 * snapshot and the shared source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Airwave.Core;

public sealed class Recorder
{

    /// <summary>
    /// Chosen once for the whole process: the simulated source when Dev.Sim is set, the native one
    /// otherwise.
    /// </summary>
    public static readonly IWifiSource Source = Dev.Sim ? new SimWifi() : new NativeWifi();

    /// <summary>
    /// Auto-reset, so each Set releases a single wait. Wake raises _scanNow before calling Set, so
    /// the tick that wakes up sees the request.
    /// </summary>
    private readonly AutoResetEvent _wake = new(false);
    /// <summary>
    /// Replaced as a whole object on every tick, so readers on other threads get either the old
    /// Snapshot or the new one, never a half-filled one.
    /// </summary>
    private volatile Snapshot _snap = new();
    private volatile bool _scanNow;
    /// <summary>
    /// Written from outside the loop. It picks between the open and the background scan interval in
    /// Tick.
    /// </summary>
    public volatile bool WindowOpen;

    private string _problem = "", _detail = "";
    private string _home = "";
    /// <summary>
    /// _prev is the link from the previous tick; null means there is no baseline, so Transitions
    /// ignores the next reading. _lost is the last connected link seen before a disconnect.
    /// </summary>
    private Link _prev = new(), _lost = new();
    /// <summary>
    /// _lostAt is the time the link was first seen down, and 0 means no loss is pending. _lastTick
    /// is used to spot gaps longer than 20 between ticks.
    /// </summary>
    private long _lastTick, _lostAt;
    private long _nextScan, _readAt, _lastLogged, _lastBeat, _lastPrune;
    private long _weakSince, _crowdSince, _lastDropAlert;
    private bool _outageOpen, _scanPending, _firstRead;
    private bool _weakAlerted;
    private long _lastScan;
    private List<Bss> _networks = [];
    /// <summary>
    /// Signal readings from connected ticks only, trimmed to those no older than 900 before the
    /// current tick.
    /// </summary>
    private readonly List<(long Ts, int Rssi)> _recent = [];
    /// <summary>
    /// BSSIDs this PC has been connected to, persisted under "own". _noticed holds same-name access
    /// points already reported, so each one is reported only once, even across restarts.
    /// </summary>
    private HashSet<string> _own = [];
    private HashSet<string> _noticed = [];

    public Snapshot Snap => _snap;

    public void Wake() { _scanNow = true; _wake.Set(); }

    public void Run(CancellationToken stop)
    {
        var db = App.Data;
        try
        {
            _home = db.GetState<Text>("home")?.Value ?? "";
            _own = new HashSet<string>(db.GetState<Names>("own")?.Items ?? []);
            _noticed = new HashSet<string>(db.GetState<Names>("twins_noticed")?.Items ?? []);
            // Closes any outage still open at the last heartbeat time, or at now if no heartbeat
            // was ever stored.
            db.CloseOutage(db.GetState<Beat>("beat")?.Ts ?? Fmt.Now, "Airwave was closed before the connection came back");
        }
        catch (Exception ex) { Log.Write("Recorder start: " + ex.Message); }

        Log.Write("Recorder started" + (Source.Simulated ? " (simulated Wi-Fi)" : "") + ".");

        while (!stop.IsCancellationRequested)
        {
            try { Tick(db); }
            catch (Exception ex) { Log.Write("Recorder: " + ex); }

            // Returns on cancellation, on Wake, or after 2000 ms, whichever comes first.
            WaitHandle.WaitAny([stop.WaitHandle, _wake], 2000);
        }
        // A final heartbeat, so the next start closes a leftover outage at the shutdown time.
        try { db.SetState("beat", new Beat { Ts = Fmt.Now }); } catch { }
    }

    private void Tick(Db db)
    {
        long now = Fmt.Now;

        if (!Licensing.Full)
        {
            // Without a licence the Wi-Fi is never touched (Airwave does not watch a network it is not allowed to run).
            if (_outageOpen) db.CloseOutage(now, "Airwave stopped");
            _prev = null; _outageOpen = false; _lostAt = 0; _scanPending = false;
            _firstRead = false; _weakSince = 0; _networks = []; _recent.Clear();
            _snap = new Snapshot { Ts = now, Simulated = Source.Simulated };
            _lastTick = now;
            return;
        }

        // PC woke up or clock jumped: forget transition state, the outage log covered the gap.
        if (_lastTick != 0 && now - _lastTick > 20)
        {
            // The outage is closed at _lastTick, the last moment the loop is known to have run.
            // Zeroing _nextScan makes a fresh scan go out on this same tick.
            if (_outageOpen) db.CloseOutage(_lastTick, "The PC went to sleep");
            _prev = null; _outageOpen = false; _lostAt = 0; _scanPending = false;
            _weakSince = 0; _crowdSince = 0; _nextScan = 0;
        }
        _lastTick = now;

        var cfg = db.LoadSettings();

        var (all, problem) = Source.Adapters();
        // Preference order: the configured adapter, then any connected adapter, then the first one
        // listed.
        var adapter = all.FirstOrDefault(a => a.Id == cfg.AdapterId)
                      ?? all.FirstOrDefault(a => a.Connected)
                      ?? all.FirstOrDefault();

        if (adapter == null)
        {
            if (_outageOpen) db.CloseOutage(now, "The Wi-Fi adapter went away");
            _prev = null; _outageOpen = false; _lostAt = 0; _firstRead = false; _networks = [];
            // Uses the source's own problem text when it gave one, otherwise Problem.NoAdapter.
            _snap = new Snapshot { Ts = now, Simulated = Source.Simulated, Problem = problem == "" ? Problem.NoAdapter : problem, Home = _home };
            return;
        }

        int interval = Dev.Fast ? 5 : (WindowOpen ? cfg.OpenScanSec : cfg.BackgroundScanSec);

        if (_scanNow)
        {
            // Asking again now would just come back within a few seconds; the pending answer still counts.
            _scanNow = false;
            // With no request outstanding, zeroing _nextScan lets the block below send one on this
            // same tick.
            if (!_scanPending) _nextScan = 0;
        }

        if (!_scanPending && now >= _nextScan)
        {
            Source.RequestScan(adapter.Id);
            _scanPending = true;
            // The first answer after a request can be the old one this adapter was already holding, and
            // nothing tells a program which is which. The documented move is to ask again after a few seconds.
            _readAt = now + (Source.Simulated ? 0 : 4);
            // Requests are spaced by at least 5, whatever the setting. For example, with an
            // interval of 3 the next request comes at now + 5. Because ticks are about two seconds
            // apart, the read happens on the first tick at or after _readAt.
            _nextScan = now + Math.Max(5, interval);
        }

        bool scanned = false;
        if (_scanPending && now >= _readAt)
        {
            _scanPending = false;
            var result = Source.Read(adapter.Id);
            _problem = result.Problem;
            _detail = result.Detail;
            // Set even when the read reports a problem, so the connection is watched from then on
            // unless the problem is Problem.Location.
            _firstRead = true;
            if (result.Problem == "")
            {
                _networks = result.Networks.OrderByDescending(n => n.Rssi).ToList();
                _lastScan = now;
                scanned = true;
                db.AddScan(now, _networks);
                // Pruning runs at most once per Time.Hour.
                if (now - _lastPrune > Time.Hour) { _lastPrune = now; db.PruneSeen(now); }
            }
            else
            {
                _networks = [];
            }
        }

        // While waiting, the link is a blank Link and _prev is cleared. The first real reading
        // then becomes a baseline instead of triggering a transition.
        bool waiting = !_firstRead || _problem == Problem.Location;

        var link = waiting ? new Link() : Source.Current(adapter.Id);
        if (waiting)
        {
            _prev = null;
            _lostAt = 0;
        }
        else
        {
            Transitions(db, cfg, now, link);
            // Updated only after Transitions, which needs the previous tick's link for its
            // comparison.
            _prev = link;

            if (link.Connected)
            {
                if (link.Ssid != _home) { _home = link.Ssid; db.SetState("home", new Text { Value = _home }); }
                // HashSet.Add returns false for a BSSID already known, so the set is saved only
                // when it grows.
                if (_own.Add(link.Bssid)) db.SetState("own", new Names { Items = [.. _own] });

                _recent.Add((now, link.Rssi));
                _recent.RemoveAll(r => r.Ts < now - 900);
            }

            int every = Dev.Fast ? 5 : Time.Minute;
            // Rounds down to the start of the bucket. For example, with every = 60 and now = 125,
            // the bucket is 120, giving at most one sample per bucket.
            long bucket = now / every * every;
            if (bucket != _lastLogged)
            {
                _lastLogged = bucket;
                db.AddSample(bucket, link);
            }

            Alerts(db, cfg, now, link, scanned);
        }

        // A heartbeat at most every 30. Run uses it at startup to date the end of an outage the
        // app never closed.
        if (now - _lastBeat >= 30) { _lastBeat = now; db.SetState("beat", new Beat { Ts = now }); }

        _snap = new Snapshot
        {
            Ts = now,
            Simulated = Source.Simulated,
            Adapters = all,
            AdapterId = adapter.Id,
            Problem = _problem,
            Detail = _detail,
            Link = link,
            Networks = _networks,
            LastScan = _lastScan,
            Home = _home,
            Recent = _recent.ToArray()
        };
    }

    // ---- transitions

    private void Transitions(Db db, Settings cfg, long now, Link link)
    {
        if (_prev == null) return;

        // Connected to disconnected: only the time and the last good link are recorded. Nothing is
        // written yet, because a quick roam can follow.
        if (_prev.Connected && !link.Connected)
        {
            _lostAt = now;
            _lost = _prev;
            return;
        }

        if (!link.Connected)
        {
            // Still down: once 6 have passed since the loss, the drop is recorded a single time,
            // guarded by _outageOpen. A loss at 100 opens an outage on the first tick at 106 or
            // later.
            if (_lostAt != 0 && !_outageOpen && now - _lostAt >= 6) Dropped(db, cfg);
            return;
        }

        if (_lostAt != 0)
        {
            // Back within 6 on the same name but a different BSSID counts as a roam, not a drop.
            // Anything else records the drop if it was not opened yet, then the reconnect.
            if (!_outageOpen && link.Ssid == _lost.Ssid && link.Bssid != _lost.Bssid)
                Roamed(db, now, _lost, link);
            else
            {
                if (!_outageOpen) Dropped(db, cfg);
                db.AddEvent(now, Ev.Reconnect, link.Ssid, link.Bssid, "",
                    link.Ssid == _lost.Ssid ? "" : $"Joined a different network (was on {_lost.Ssid})");
                db.CloseOutage(now);
                _outageOpen = false;
                Log.Write($"Reconnected to {link.Ssid} ({link.Bssid}) after {Fmt.Span(now - _lostAt)}.");
            }
            _lostAt = 0;
            return;
        }

        // First connection seen after a baseline that was disconnected with no pending loss, for
        // example just after startup.
        if (!_prev.Connected)
        {
            db.AddEvent(now, Ev.Reconnect, link.Ssid, link.Bssid, "", "Connected");
            return;
        }

        if (link.Bssid != _prev.Bssid)
        {
            // Both ticks connected but on a different BSSID: a roam when the name is the same,
            // otherwise a move to another network.
            if (link.Ssid == _prev.Ssid) Roamed(db, now, _prev, link);
            else db.AddEvent(now, Ev.Reconnect, link.Ssid, link.Bssid, "", $"Joined a different network (was on {_prev.Ssid})");
        }
    }

    private void Roamed(Db db, long now, Link from, Link to)
    {
        db.AddEvent(now, Ev.Roam, to.Ssid, to.Bssid, from.Bssid,
            $"{Fmt.Dbm(from.Rssi)} on channel {from.Channel} to {Fmt.Dbm(to.Rssi)} on channel {to.Channel}");
        Log.Write($"Roamed on {to.Ssid}: {from.Bssid} to {to.Bssid}.");
    }

    private void Dropped(Db db, Settings cfg)
    {
        // Timestamped at the moment of loss, not at the tick that noticed it, so the event and the
        // outage start line up.
        db.AddEvent(_lostAt, Ev.Disconnect, _lost.Ssid, _lost.Bssid, "", $"Signal was {Fmt.Dbm(_lost.Rssi)} just before");
        db.OpenOutage(_lostAt, _lost.Ssid);
        _outageOpen = true;
        Log.Write($"Disconnected from {_lost.Ssid} ({_lost.Bssid}).");

        // Throttled by loss times. For example, a loss at 1000 followed by one at 1100 still
        // records the second event, but raises no second alert. No alert is raised at all when
        // DropOn is off.
        if (!cfg.DropOn || _lostAt - _lastDropAlert < (Dev.Fast ? 5 : 120)) return;
        _lastDropAlert = _lostAt;

        long drops = db.CountEvents(Ev.Disconnect, _lostAt - Time.Hour);
        // The extra sentence appears only when the count for the hour before the loss is above
        // one.
        string more = drops > 1 ? $" That is {drops} drop-outs in the last hour." : "";
        db.AddAlert("drop", "Wi-Fi disconnected",
            $"This PC lost its connection to {_lost.Ssid} at {Fmt.Local(_lostAt):HH:mm}.{more}", "History");
    }

    private void Alerts(Db db, Settings cfg, long now, Link link, bool scanned)
    {
        // ---- the connection went weak

        int unit = Dev.Fast ? 1 : Time.Minute;
        // Hysteresis band. With WeakDbm = -75, a reading of -74 keeps the timer running, while -72
        // resets it and re-arms the alert.
        if (!link.Connected || link.Rssi >= cfg.WeakDbm + 3)
        {
            _weakSince = 0;
            _weakAlerted = false;
        }
        else if (link.Rssi < cfg.WeakDbm)
        {
            if (_weakSince == 0) _weakSince = now;
            // Raises one alert per weak spell, once the signal has stayed below WeakDbm for
            // WeakMin units.
            if (cfg.WeakOn && !_weakAlerted && now - _weakSince >= cfg.WeakMin * unit)
            {
                _weakAlerted = true;
                db.AddAlert("weak", "Wi-Fi signal is weak",
                    $"The signal from {link.Ssid} has been below {Fmt.Dbm(cfg.WeakDbm)} for {cfg.WeakMin} minute{(cfg.WeakMin == 1 ? "" : "s")} (now {Fmt.Dbm(link.Rssi)}, {Verdict.Name(link.Rssi).ToLowerInvariant()}).",
                    "Connection");
            }
        }

        // The checks below run only on ticks that produced a fresh scan while connected.
        if (!scanned || !link.Connected) return;
        var cur = _networks.FirstOrDefault(n => n.Bssid == link.Bssid);

        // ---- this PC sits on a crowded channel

        var advice = Advisor.For(_networks, _home, link.Bssid);
        // Takes the advice entry for the band the link is on.
        var me = advice.FirstOrDefault(a => a.Band == link.Band);
        if (me is { ClearlyBetter: true, Current: not null, Best: not null })
        {
            if (_crowdSince == 0) _crowdSince = now;
            string key = $"{link.Bssid}/{me.Current.Channel}";
            var last = db.GetState<Mark>("crowd_alert");
            // The alert needs 10 units of sustained crowding. It repeats only when the BSSID and
            // channel key changes or a Time.Day has passed since the stored mark.
            if (cfg.CrowdOn && now - _crowdSince >= 10 * unit && (last == null || last.Key != key || now - last.Ts >= Time.Day))
            {
                db.SetState("crowd_alert", new Mark { Key = key, Ts = now });
                int n = me.Current.Others.Count;
                db.AddAlert("crowd", $"Channel {me.Current.Channel} is crowded",
                    $"{n} other network{(n == 1 ? "" : "s")} now overlap{(n == 1 ? "s" : "")} {link.Ssid}'s channel. From where this PC sits, channel {me.Best.Channel} looks clearly quieter. Open Channel advice for the reasoning.",
                    "Advice");
            }
        }
        else _crowdSince = 0;

        // ---- another neighbour's router is using one of the names already at home (extenders arrive this way)

        if (cur == null) return;
        // Makers of this PC's own access points that appear in the current scan.
        var mine = _networks.Where(n => _own.Contains(n.Bssid) && n.Maker != "").Select(n => n.Maker).ToHashSet();
        // Same name as the current link, not one of ours, and not already reported.
        var twins = _networks.Where(n => n.Ssid == link.Ssid && n.Ssid != "" && !_own.Contains(n.Bssid) && !_noticed.Contains(n.Bssid));
        foreach (var twin in twins)
        {
            // Skipped when Advisor.SameRadio pairs it with one of our own access points.
            if (_networks.Any(o => _own.Contains(o.Bssid) && Advisor.SameRadio(o, twin))) continue;

            // A maker mismatch counts only when both makers are known. A lower SecRank than the
            // current network counts as weaker security.
            bool maker = twin.Maker != "" && mine.Count > 0 && !mine.Contains(twin.Maker);
            bool security = twin.SecRank < cur.SecRank;
            if (!maker && !security) continue;

            // Recorded as noticed even when TwinOn is off, so turning alerts on later does not
            // report old access points.
            _noticed.Add(twin.Bssid);
            db.SetState("twins_noticed", new Names { Items = [.. _noticed] });
            if (!cfg.TwinOn) continue;

            var diffs = new List<string>();
            if (maker) diffs.Add($"it is made by {twin.Maker}, yours by {string.Join(" / ", mine)}");
            if (security) diffs.Add($"its security is {twin.Security}, yours is {cur.Security}");

            db.AddAlert("twin", $"Another access point is using the name {twin.Ssid}",
                $"A network called {twin.Ssid} has appeared on channel {twin.Channel} ({twin.Bssid}): {string.Join(", and ", diffs)}. It may be an extender you added or a neighbour with the same name. If you do not recognise it, it is safest not to join it.",
                "Networks");
        }
    }

    public bool Noticed(string bssid) => _noticed.Contains(bssid);

    // ---- signal measurement

    public async Task<(Measure? Saved, string Why)> MeasureAsync(string spot, Action<int, int, int> progress, CancellationToken stop)
    {
        if (!Licensing.Full) return (null, "Airwave is stopped until a licence is active.");

        // Read once, so the whole run uses one adapter even if the loop swaps snapshots in the
        // meantime.
        var snap = _snap;
        if (snap.AdapterId == "") return (null, "There is no Wi-Fi adapter to measure with.");

        var readings = new List<Link>();
        for (int i = 0; i < 30; i++)
        {
            // Takes 30 readings about a second apart, each on a pool thread. Cancellation makes
            // Task.Run or Task.Delay throw.
            var link = await Task.Run(() => Source.Current(snap.AdapterId), stop);
            if (link.Connected) readings.Add(link);

            // Reports readings done, the total, and the RSSI, or 0 when that reading was not
            // connected.
            progress(i + 1, 30, link.Connected ? link.Rssi : 0);
            await Task.Delay(1000, stop);
        }

        // At least half of the 30 readings must be connected.
        if (readings.Count < 15)
            return (null, "This PC was not connected to Wi-Fi for most of the measurement, so nothing was saved.");

        // The network identity comes from the last connected reading; the figures are averages.
        // For example, readings of -60 and -61 give an Rssi of -60.5.
        var last = readings[^1];
        var m = new Measure
        {
            Ts = Fmt.Now,
            Spot = spot,
            Rssi = Math.Round(readings.Average(r => r.Rssi), 1),
            Min = readings.Min(r => r.Rssi),
            Max = readings.Max(r => r.Rssi),
            Quality = (int)Math.Round(readings.Average(r => r.Quality)),
            RxKbps = (int)readings.Average(r => r.RxKbps),
            TxKbps = (int)readings.Average(r => r.TxKbps),
            Ssid = last.Ssid,
            Bssid = last.Bssid,
            Channel = last.Channel,
            Band = last.Band,
            Samples = readings.Count
        };
        App.Data.AddMeasure(m);
        return (m, "");
    }

    // ---- tiny state blobs

    private sealed class Beat { public long Ts { get; set; } }
    private sealed class Text { public string Value { get; set; } = ""; }
    private sealed class Names { public List<string> Items { get; set; } = []; }
    /// <summary>
    /// Stored under "crowd_alert": which BSSID and channel was last reported, and when.
    /// </summary>
    private sealed class Mark { public long Ts { get; set; } public string Key { get; set; } = ""; }
}
