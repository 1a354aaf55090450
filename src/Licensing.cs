/*
 * Holds one lazily built licensing client and caches its latest licence status. The client gets
 * its settings from the constants here and a clock from Now. Status reloads from the client once
 * the cached value is a minute old, while Set replaces it with a server answer and raises Changed.
 * Now never runs backwards: it returns the highest UTC time seen, and saves that to the registry
 * key the trial also uses.
 */
using System;
using System.Globalization;
using Microsoft.Win32;
using Mint.Client;

namespace Airwave
{
    /// <summary>The wiring every Mint app repeats.</summary>
    public static class Licensing
    {
        public const string ServerUrl = "https://apps.example";
        public const string Product = "airwave";
        public const string LicencePublicKey = "UVB1j+gBV3N1b+HFydoLSoglJbXs/1JuZw2ghFX5E3g=";
        public const string ReleasePublicKey = "8mbRCyjm3vg641S9pdPJEd0MPu9y5sFVQ1qZavb9Nec=";
        public const int TrialDays = 14;
        private const string RegistryKey = @"Software\Mint\airwave";

        public static readonly DateOnly ReleasedOn = new(2026, 10, 10);

        private static MintClient? _client;
        /// <summary>
        /// Trial until the first Reload; a failed Reload keeps whatever value was here before.
        /// </summary>
        private static LicenceStatus _status = new(LicenceState.Trial, "");
        /// <summary>
        /// Tick count of the last Reload or Set.
        /// </summary>
        private static long _statusAt;

        public static event Action? Changed;
        public static string StoreUrl => $"{ServerUrl}/p/{Product}";
        public static string ManageUrl => $"{ServerUrl}/licence";
        public static string Version
        {
            get
            {
                var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!;
                // Major, minor and build only; the revision is dropped.
                return $"{v.Major}.{v.Minor}.{v.Build}";
            }
        }
        public static UpdateInfo? PendingUpdate { get; set; }

        /// <summary>
        /// Built on first use and reused after that. Clock is Now, so all trial time runs through
        /// the forward-only clock.
        /// </summary>
        public static MintClient Client => _client ??= new MintClient(new MintOptions {
            ServerUrl = ServerUrl, Product = Product, AppVersion = Version, ReleasedOn = ReleasedOn,
            LicencePublicKey = LicencePublicKey, ReleasePublicKey = ReleasePublicKey,
            TrialDays = TrialDays,
            DataDirectory = Core.Paths.LicenceDir,
            TrialRegistryKey = RegistryKey,
            Clock = Now });

        /// <summary>
        /// Serialises Now's reads and updates of the two high-water fields.
        /// </summary>
        static readonly object ClockGate = new();
        static DateTimeOffset _highWater, _highWaterSaved;

        /// <summary>The trial ticks by the system clock, so wind the clock back and the trial
        /// never ends. Time only moves forward: this is the real time, never less than the highest
        /// time Airwave has seen, and the saved part of that is kept on disk so it survives a restart.</summary>
        private static DateTimeOffset Now()
        {
            var now = DateTimeOffset.UtcNow;
            lock (ClockGate)
            {
                try
                {
                    // The registry is read only while no high-water time is held. After the first
                    // call sets one, it is never read again.
                    if (_highWater == default)
                    {
                        using var key = Registry.CurrentUser.OpenSubKey(RegistryKey);
                        if (key?.GetValue("LastSeen") is string saved
                            && DateTimeOffset.TryParse(saved, CultureInfo.InvariantCulture,
                                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                                out var seen))
                            _highWater = _highWaterSaved = seen;
                    }
                    if (now > _highWater) _highWater = now;
                    // Saves only once the mark has moved more than ten minutes past the saved one:
                    // saved at T, a call at T+9 minutes writes nothing, a call at T+11 writes. A
                    // restart can therefore lose up to ten minutes of progress.
                    if (_highWater - _highWaterSaved > TimeSpan.FromMinutes(10))
                    {
                        using var key = Registry.CurrentUser.CreateSubKey(RegistryKey);
                        // Written as UTC in a fixed invariant format, which the read above parses
                        // back with AssumeUniversal.
                        key.SetValue("LastSeen", _highWater.UtcDateTime
                            .ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
                        _highWaterSaved = _highWater;
                    }
                }
                catch (Exception ex) when (ex is System.UnauthorizedAccessException or System.IO.IOException or System.Security.SecurityException) { }
                return now > _highWater ? now : _highWater;
            }
        }

        public static LicenceStatus Status
        {
            // Reloads once 60,000 ms or more have passed since the last load or Set.
            get { if (Environment.TickCount64 - _statusAt >= 60_000) Reload(); return _status; }
        }
        public static bool Full => Status.CanRun;

        public static void Reload()
        {
            // Stamped before the attempt, so a failing client is tried again only after another
            // minute.
            _statusAt = Environment.TickCount64;
            try { _status = Client.GetStatus(); }
            catch (Exception ex) { Core.Log.Write("Licence: " + ex.Message); }
        }

        public static void Set(LicenceStatus status)
        {
            _status = status;
            _statusAt = Environment.TickCount64;
            Changed?.Invoke();
        }

        /// <summary>
        /// Singular wording for one day left; any state not listed falls back to its enum name.
        /// </summary>
        public static string ShortLabel(LicenceStatus s) => s.State switch
        {
            LicenceState.Licensed => "Licensed",
            LicenceState.Trial => s.TrialDaysLeft == 1 ? "Trial: 1 day left" : $"Trial: {s.TrialDaysLeft} days left",
            LicenceState.Expired => "Trial ended",
            LicenceState.Revoked => "Licence revoked",
            LicenceState.Unverifiable => "Licence needs a check",
            LicenceState.Superseded => "Version not covered",
            _ => s.State.ToString(),
        };
    }
}
