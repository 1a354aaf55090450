using Microsoft.Data.Sqlite;
using System.IO;
using System.Text.Json;

namespace Airwave.Core;

/// <summary>Everything Airwave keeps, in one SQLite file under AppData.</summary>
public sealed class Db : IDisposable
{
    /// <summary>
    /// The one connection, opened in the constructor and kept open until Dispose; every statement
    /// on it runs while _gate is held.
    /// </summary>
    readonly SqliteConnection _c;
    /// <summary>
    /// Monitor lock around the connection; because it is re-entrant, Batch and TakeUnshownAlerts
    /// can call Exec and Query while already holding it.
    /// </summary>
    readonly object _gate = new();

    public Db()
    {
        // The data folder must exist before SQLite can create the database file in it.
        Paths.EnsureDataDir();
        _c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Paths.DbFile }.ToString());
        _c.Open();
        // WAL journaling is stored in the file itself; with synchronous=NORMAL, SQLite syncs at
        // checkpoints rather than on every commit; busy_timeout makes a locked database wait up to
        // 5000 ms before the call fails.
        Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000;");
        // IF NOT EXISTS lets this run on every start, but existing tables are never altered, so a
        // column added here will not reach older files. The samples table is keyed by ts, so there
        // is one row per timestamp. The seen table is keyed by (bss_id, ts). An outages row with
        // end_ts 0 is still open.
        Exec("""
             CREATE TABLE IF NOT EXISTS state (key TEXT PRIMARY KEY, value TEXT NOT NULL);
             CREATE TABLE IF NOT EXISTS samples (ts INTEGER PRIMARY KEY, connected INTEGER NOT NULL, ssid TEXT NOT NULL DEFAULT '', bssid TEXT NOT NULL DEFAULT '',
                 rssi INTEGER NOT NULL DEFAULT 0, quality INTEGER NOT NULL DEFAULT 0, rx INTEGER NOT NULL DEFAULT 0, tx INTEGER NOT NULL DEFAULT 0,
                 channel INTEGER NOT NULL DEFAULT 0, band TEXT NOT NULL DEFAULT '') WITHOUT ROWID;
             CREATE TABLE IF NOT EXISTS events (id INTEGER PRIMARY KEY AUTOINCREMENT, ts INTEGER NOT NULL, kind TEXT NOT NULL, ssid TEXT NOT NULL DEFAULT '',
                 bssid TEXT NOT NULL DEFAULT '', from_bssid TEXT NOT NULL DEFAULT '', note TEXT NOT NULL DEFAULT '');
             CREATE INDEX IF NOT EXISTS events_ts ON events (ts);
             CREATE TABLE IF NOT EXISTS outages (id INTEGER PRIMARY KEY AUTOINCREMENT, start_ts INTEGER NOT NULL, end_ts INTEGER NOT NULL DEFAULT 0,
                 ssid TEXT NOT NULL DEFAULT '', note TEXT NOT NULL DEFAULT '');
             CREATE INDEX IF NOT EXISTS outages_ts ON outages (start_ts);
             CREATE TABLE IF NOT EXISTS bss (id INTEGER PRIMARY KEY AUTOINCREMENT, bssid TEXT NOT NULL UNIQUE, ssid TEXT NOT NULL DEFAULT '', channel INTEGER NOT NULL DEFAULT 0,
                 band TEXT NOT NULL DEFAULT '', security TEXT NOT NULL DEFAULT '', maker TEXT NOT NULL DEFAULT '', first_ts INTEGER NOT NULL, last_ts INTEGER NOT NULL,
                 ticked INTEGER NOT NULL DEFAULT 0);
             CREATE TABLE IF NOT EXISTS seen (bss_id INTEGER NOT NULL, ts INTEGER NOT NULL, rssi INTEGER NOT NULL, PRIMARY KEY (bss_id, ts)) WITHOUT ROWID;
             CREATE INDEX IF NOT EXISTS seen_ts ON seen (ts);
             CREATE TABLE IF NOT EXISTS measures (id INTEGER PRIMARY KEY AUTOINCREMENT, ts INTEGER NOT NULL, spot TEXT NOT NULL, rssi REAL NOT NULL, min INTEGER NOT NULL, max INTEGER NOT NULL,
                 quality INTEGER NOT NULL, rx INTEGER NOT NULL, tx INTEGER NOT NULL, ssid TEXT NOT NULL, bssid TEXT NOT NULL, channel INTEGER NOT NULL, band TEXT NOT NULL, samples INTEGER NOT NULL);
             CREATE TABLE IF NOT EXISTS alerts (id INTEGER PRIMARY KEY AUTOINCREMENT, ts INTEGER NOT NULL, key TEXT NOT NULL, title TEXT NOT NULL, message TEXT NOT NULL,
                 page TEXT NOT NULL DEFAULT '', shown INTEGER NOT NULL DEFAULT 0);
             """);
    }

    public const int SeenKeepSec = 2 * Time.Day;   // seconds of radar blips kept: two days

    public void Dispose() => _c.Dispose();

    SqliteCommand Cmd(string sql, params (string Name, object? Value)[] args)
    {
        var cmd = _c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args)
            cmd.Parameters.AddWithValue(name, value is bool b ? (b ? 1 : 0) : value ?? DBNull.Value);
        return cmd;
    }

    void Exec(string sql, params (string Name, object? Value)[] args)
    {
        // The command is disposed inside the lock, before the lock is released.
        lock (_gate) { using var cmd = Cmd(sql, args); cmd.ExecuteNonQuery(); }
    }

    long Scalar(string sql, params (string Name, object? Value)[] args)
    {
        // Returns 0 whenever the first column is not a long, for example when no row matches or
        // the value is NULL; count(*) always yields a long.
        lock (_gate) { using var cmd = Cmd(sql, args); return cmd.ExecuteScalar() is long n ? n : 0; }
    }

    /// <summary>
    /// The whole result is read into the list while the lock is held, so map runs under the lock;
    /// the list is returned after the lock is released.
    /// </summary>
    List<T> Query<T>(string sql, Func<SqliteDataReader, T> map, params (string Name, object? Value)[] args)
    {
        var list = new List<T>();
        lock (_gate)
        {
            using var cmd = Cmd(sql, args);
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) list.Add(map(reader));
        }
        return list;
    }

    /// <summary>Many writes, one fsync.</summary>
    public void Batch(Action work)
    {
        // Holding the lock from BEGIN to COMMIT keeps other threads' writes out of this
        // transaction.
        lock (_gate)
        {
            Exec("BEGIN");
            // If work throws, the transaction is rolled back and the exception is rethrown. work
            // must not call Batch or AddScan, because SQLite rejects a BEGIN inside an open
            // transaction.
            try { work(); Exec("COMMIT"); }
            catch { Exec("ROLLBACK"); throw; }
        }
    }

    // ── state: small JSON blobs ───────────────────────────────────────
    public void SetState<T>(string key, T value) => Exec(
        "INSERT INTO state (key, value) VALUES (@k, @v) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
        ("@k", key), ("@v", JsonSerializer.Serialize(value)));

    /// <summary>
    /// The class constraint lets null stand for both a missing key and JSON that no longer
    /// deserializes into T.
    /// </summary>
    public T? GetState<T>(string key) where T : class
    {
        string? raw;
        lock (_gate)
        {
            using var cmd = Cmd("SELECT value FROM state WHERE key = @k", ("@k", key));
            // ExecuteScalar gives null when no row matches, and the cast to string keeps it null.
            raw = cmd.ExecuteScalar() as string;
        }
        if (raw is null) return null;
        // A deserialization failure is swallowed and treated as absent, so callers fall back to
        // their defaults.
        try { return JsonSerializer.Deserialize<T>(raw); } catch { return null; }
    }

    /// <summary>
    /// When the settings key is missing or unreadable, a default Settings object is returned;
    /// nothing is written until SaveSettings is called.
    /// </summary>
    public Settings LoadSettings() => GetState<Settings>("settings") ?? new Settings();
    public void SaveSettings(Settings s) => SetState("settings", s);

    // ── samples: one row a minute ─────────────────────────────────────
    public void AddSample(long ts, Link l) => Exec(
        "INSERT OR REPLACE INTO samples (ts, connected, ssid, bssid, rssi, quality, rx, tx, channel, band) " +
        "VALUES (@ts, @c, @s, @b, @r, @q, @rx, @tx, @ch, @band)",
        ("@ts", ts), ("@c", l.Connected), ("@s", l.Ssid), ("@b", l.Bssid),
        ("@r", l.Rssi), ("@q", l.Quality), ("@rx", l.RxKbps), ("@tx", l.TxKbps), ("@ch", l.Channel), ("@band", l.Band));

    /// <summary>
    /// Both ends of the range are inclusive, and rows come back oldest first.
    /// </summary>
    public List<Sample> Samples(long from, long to) => Query(
        "SELECT ts, connected, ssid, bssid, rssi, quality, rx, tx, channel, band FROM samples " +
        "WHERE ts >= @from AND ts <= @to ORDER BY ts",
        r => new Sample
        {
            Ts = r.GetInt64(0), Connected = r.GetInt64(1) != 0, Ssid = r.GetString(2), Bssid = r.GetString(3),
            Rssi = r.GetInt32(4), Quality = r.GetInt32(5), RxKbps = r.GetInt32(6), TxKbps = r.GetInt32(7),
            Channel = r.GetInt32(8), Band = r.GetString(9),
        }, ("@from", from), ("@to", to));

    // ── events: the network's own story ───────────────────────────────
    public void AddEvent(long ts, string kind, string ssid, string bssid, string fromBssid = "", string note = "") =>
        Exec("INSERT INTO events (ts, kind, ssid, bssid, from_bssid, note) VALUES (@ts, @k, @s, @b, @f, @n)",
            ("@ts", ts), ("@k", kind), ("@s", ssid), ("@b", bssid), ("@f", fromBssid), ("@n", note));

    /// <summary>
    /// Rows are ordered by insertion id, newest first, not by ts, so events inserted out of time
    /// order keep their insertion order; limit caps the count after that ordering.
    /// </summary>
    public List<EventRow> Events(long from, long to, int limit = 100_000) => Query(
        "SELECT ts, kind, ssid, bssid, from_bssid, note FROM events WHERE ts >= @from AND ts <= @to ORDER BY id DESC LIMIT @limit",
        r => new EventRow
        {
            Ts = r.GetInt64(0), Kind = r.GetString(1), Ssid = r.GetString(2), Bssid = r.GetString(3),
            FromBssid = r.GetString(4), Note = r.GetString(5),
        }, ("@from", from), ("@to", to), ("@limit", limit));

    /// <summary>
    /// Counts events of one kind from the given time onward, with no upper bound.
    /// </summary>
    public long CountEvents(string kind, long from) => Scalar(
        "SELECT count(*) FROM events WHERE kind = @k AND ts >= @from", ("@k", kind), ("@from", from));

    // ── outages: spans with no connection ─────────────────────────────
    public void OpenOutage(long ts, string ssid) =>
        Exec("INSERT INTO outages (start_ts, ssid) VALUES (@ts, @s)", ("@ts", ts), ("@s", ssid));

    /// <summary>
    /// Closes every open outage at once. The max() keeps the end from falling before the start:
    /// with start 1000 and ts 990, end_ts becomes 1000. With no open outage, nothing changes.
    /// </summary>
    public void CloseOutage(long ts, string note = "") => Exec(
        "UPDATE outages SET end_ts = max(@ts, start_ts), note = @n WHERE end_ts = 0",
        ("@ts", ts), ("@n", note));

    /// <summary>
    /// Overlap test: an outage counts if it starts at or before to and is either still open or ends
    /// at or after from. For example, 100–200 matches the window 150–300. Results come newest
    /// first.
    /// </summary>
    public List<Outage> Outages(long from, long to) => Query(
        "SELECT start_ts, end_ts, ssid, note FROM outages WHERE start_ts <= @to AND (end_ts = 0 OR end_ts >= @from) ORDER BY start_ts DESC",
        r => new Outage { Start = r.GetInt64(0), End = r.GetInt64(1), Ssid = r.GetString(2), Note = r.GetString(3) },
        ("@from", from), ("@to", to));

    // ── scans: who was on the air at a given minute ───────────────────
    public void AddScan(long ts, IReadOnlyList<Bss> networks) => Batch(() =>
    {
        // The whole scan is written in one transaction through Batch.
        foreach (var b in networks)
        {
            // The upsert keeps first_ts and ticked from the first sighting. An empty SSID does not
            // overwrite a name already stored. RETURNING id yields the row id whether the row was
            // inserted or updated.
            var id = Scalar("""
                INSERT INTO bss (bssid, ssid, channel, band, security, maker, first_ts, last_ts) VALUES (@b, @s, @ch, @band, @sec, @m, @ts, @ts)
                ON CONFLICT(bssid) DO UPDATE SET ssid = CASE WHEN excluded.ssid = '' THEN ssid ELSE excluded.ssid END, channel = excluded.channel, band = excluded.band,
                    security = excluded.security, maker = excluded.maker, last_ts = excluded.last_ts
                RETURNING id
                """, ("@b", b.Bssid), ("@s", b.Ssid), ("@ch", b.Channel), ("@band", b.Band),
                     ("@sec", b.Security), ("@m", b.Maker), ("@ts", ts));
            // INSERT OR REPLACE keeps one reading per access point per timestamp, so a second scan
            // at the same ts overwrites the first.
            Exec("INSERT OR REPLACE INTO seen (bss_id, ts, rssi) VALUES (@id, @ts, @r)",
                ("@id", id), ("@ts", ts), ("@r", b.Rssi));
        }
    });

    /// <summary>
    /// Deletes sightings older than now minus SeenKeepSec; the bss rows themselves stay, so Known
    /// still lists access points whose sightings are gone.
    /// </summary>
    public void PruneSeen(long now) => Exec("DELETE FROM seen WHERE ts < @t", ("@t", now - SeenKeepSec));

    /// <summary>Every access point ever seen, with whether it is ticked.</summary>
    public List<KnownBss> Known() => Query(
        "SELECT id, bssid, ssid, channel, band, security, maker, first_ts, last_ts, ticked FROM bss",
        r => new KnownBss
        {
            Id = r.GetInt64(0), Bssid = r.GetString(1), Ssid = r.GetString(2), Channel = r.GetInt32(3),
            Band = r.GetString(4), Security = r.GetString(5), Maker = r.GetString(6), First = r.GetInt64(7),
            Last = r.GetInt64(8), Ticked = r.GetInt64(9) != 0,
        });

    /// <summary>
    /// An unknown bssid matches no row and changes nothing without error.
    /// </summary>
    public void SetTicked(string bssid, bool on) =>
        Exec("UPDATE bss SET ticked = @t WHERE bssid = @b", ("@t", on), ("@b", bssid));

    /// <summary>
    /// bssId is the bss row id, as returned in KnownBss.Id, not the BSSID string; results are
    /// ascending by ts.
    /// </summary>
    public List<(long Ts, int Rssi)> Seen(long bssId, long from, long to) => Query(
        "SELECT ts, rssi FROM seen WHERE bss_id = @id AND ts >= @from AND ts <= @to ORDER BY ts",
        r => (r.GetInt64(0), r.GetInt32(1)), ("@id", bssId), ("@from", from), ("@to", to));

    // ── measurements ──────────────────────────────────────────────────
    public void AddMeasure(Measure m) => Exec(
        "INSERT INTO measures (ts, spot, rssi, min, max, quality, rx, tx, ssid, bssid, channel, band, samples) " +
        "VALUES (@ts, @spot, @r, @min, @max, @q, @rx, @tx, @s, @b, @ch, @band, @n)",
        ("@ts", m.Ts), ("@spot", m.Spot), ("@r", m.Rssi), ("@min", m.Min), ("@max", m.Max), ("@q", m.Quality),
        ("@rx", m.RxKbps), ("@tx", m.TxKbps), ("@s", m.Ssid), ("@b", m.Bssid), ("@ch", m.Channel), ("@band", m.Band), ("@n", m.Samples));

    /// <summary>
    /// Newest first, with id breaking ties between measurements that share a timestamp.
    /// </summary>
    public List<Measure> Measures() => Query(
        "SELECT id, ts, spot, rssi, min, max, quality, rx, tx, ssid, bssid, channel, band, samples FROM measures ORDER BY ts DESC, id DESC",
        r => new Measure
        {
            Id = r.GetInt64(0), Ts = r.GetInt64(1), Spot = r.GetString(2), Rssi = r.GetDouble(3), Min = r.GetInt32(4),
            Max = r.GetInt32(5), Quality = r.GetInt32(6), RxKbps = r.GetInt32(7), TxKbps = r.GetInt32(8),
            Ssid = r.GetString(9), Bssid = r.GetString(10), Channel = r.GetInt32(11), Band = r.GetString(12), Samples = r.GetInt32(13),
        });

    public void DeleteMeasure(long id) => Exec("DELETE FROM measures WHERE id = @id", ("@id", id));
    /// <summary>
    /// Removes every measurement whose spot name matches exactly.
    /// </summary>
    public void DeleteSpot(string spot) => Exec("DELETE FROM measures WHERE spot = @s", ("@s", spot));

    // ── alerts ────────────────────────────────────────────────────────
    public void AddAlert(string key, string title, string message, string page) => Exec(
        "INSERT INTO alerts (ts, key, title, message, page) VALUES (@ts, @k, @t, @m, @p)",
        ("@ts", Fmt.Now), ("@k", key), ("@t", title), ("@m", message), ("@p", page));

    /// <summary>New alerts not yet shown. Marks them as shown.</summary>
    public List<AlertRow> TakeUnshownAlerts()
    {
        // Holding the lock across both the select and the update means AddAlert, which also needs
        // the lock, cannot insert a row between them.
        lock (_gate)
        {
            var rows = Query(
                "SELECT id, ts, key, title, message, page FROM alerts WHERE shown = 0 ORDER BY id",
                r => new AlertRow { Id = r.GetInt64(0), Ts = r.GetInt64(1), Key = r.GetString(2), Title = r.GetString(3), Message = r.GetString(4), Page = r.GetString(5) });
            // The update marks everything up to the last id read. If ids 4, 5 and 7 were read, id
            // <= 7 is marked. The empty check avoids rows[^1] throwing.
            if (rows.Count > 0)
                Exec("UPDATE alerts SET shown = 1 WHERE id <= @id", ("@id", rows[^1].Id));
            return rows;
        }
    }

    /// <summary>
    /// Newest first by id, at most limit rows.
    /// </summary>
    public List<AlertRow> Alerts(int limit) => Query(
        "SELECT id, ts, key, title, message, page FROM alerts ORDER BY id DESC LIMIT @n",
        r => new AlertRow { Id = r.GetInt64(0), Ts = r.GetInt64(1), Key = r.GetString(2), Title = r.GetString(3), Message = r.GetString(4), Page = r.GetString(5) },
        ("@n", limit));

    /// <summary>Counts for the Settings meter: (samples, oldest sample, events, measurements).</summary>
    public (long Samples, long First, long Events, long Measures) Totals() => (
        Scalar("SELECT count(*) FROM samples"),
        Scalar("SELECT coalesce(min(ts), 0) FROM samples"),
        Scalar("SELECT count(*) FROM events"),
        Scalar("SELECT count(*) FROM measures"));

    /// <summary>Database plus its WAL file.</summary>
    public static long FileSize()
    {
        long total = 0;
        // Adds the size of the main file and its WAL file; other SQLite side files are not
        // counted.
        foreach (var suffix in new[] { "", "-wal" })
        {
            var f = new FileInfo(Paths.DbFile + suffix);
            // A file that does not exist adds nothing, so a missing database gives 0.
            if (f.Exists) total += f.Length;
        }
        return total;
    }
}
