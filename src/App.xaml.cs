/*
 * Runs the app as a tray program with one copy per data folder. Startup claims a named mutex,
 * loads data, licence and theme, builds the main window and starts the recorder on its own thread.
 * The recorder keeps running whether the window is shown or hidden, and only Quit or the end of a
 * screenshot run stops it. A two-second dispatcher timer drives Poll, which reads the recorder
 * snapshot, settings and known networks on a worker, then hands the result to the window and
 * updates the tray tooltip, badge and balloons. A "--shot folder" argument instead captures every
 * page to PNG files and shuts down.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Linq;
using Airwave.Core;
using Airwave.Ui;
using Microsoft.Win32;
using Mint.Client;
using Forms = System.Windows.Forms;

namespace Airwave
{
    public partial class App : Application
    {
        /// <summary>
        /// Set once in OnStartup before the window, the timer and Read use it, so it is only null
        /// before that point.
        /// </summary>
        public static Db Data { get; private set; } = null!;
        public static Recorder Rec { get; } = new();  // one recorder, shared by the UI and any screenshots

        /// <summary>The page a click on the notification balloon opens.</summary>
        private string _balloonPage = "Networks";

        /// <summary>
        /// Kept in a field so the named mutex stays alive and owned for as long as the app runs.
        /// </summary>
        private Mutex _single = null!;
        private MainWindow _window = null!;
        /// <summary>
        /// Stays null in a screenshot run, which returns before SetupTray, hence the null checks
        /// wherever it is used.
        /// </summary>
        private Forms.NotifyIcon? _tray;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Closing the main window must not end the process; only Quit and the screenshot path
            // call Shutdown.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;   // she lives in the tray
            // Exceptions on the UI thread are logged and marked handled, so a faulting handler
            // does not take the tray process down.
            DispatcherUnhandledException += (_, ex) =>
            {
                Log.Write("UI: " + ex.Exception);
                ex.Handled = true;
            };

            // One running copy per data folder
            var dataDir = Environment.GetEnvironmentVariable("AIRWAVE_DATA_DIR");
            // With no AIRWAVE_DATA_DIR set, the name is the base name alone. With it set, a dot
            // and the first 10 hex characters of the SHA-1 of the lowercased path are appended, so
            // the same folder in any letter case maps to one name and different folders get
            // different names.
            var mutexName = @"Local\Airwave.Dashboard" + (!string.IsNullOrEmpty(dataDir)
                ? "." + Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(dataDir.ToLowerInvariant())))[..10]
                : "");
            // first is true only when this process created the mutex and so owns it.
            _single = new Mutex(true, mutexName, out var first);
            // An auto-reset event named after the mutex lets a later copy ask this one to show its
            // window.
            var show = new EventWaitHandle(false, EventResetMode.AutoReset, mutexName + ".Show");
            // A screenshot run goes ahead even when another copy is already open.
            var shotAt = Array.IndexOf(e.Args, "--shot");
            // A second plain launch signals the running copy and exits at once; a second copy
            // started with --shot carries on.
            if (!first && shotAt < 0)
            {
                show.Set();
                Shutdown();
                return;
            }
            // Only the owning copy listens. Each signal shows the window on the UI thread, and the
            // thread is a background one, so it never holds the process open.
            if (first)
                new Thread(() =>
                {
                    while (show.WaitOne())
                        Dispatcher.BeginInvoke(ShowWindow);
                }) { IsBackground = true }.Start();

            // Must come before ApplyTheme, which reads the saved settings through Data.
            Data = new Db();
            Licensing.Reload();
            // "--theme X" overrides the saved theme for this run only; a final "--theme" with no
            // value after it is ignored.
            var themeAt = Array.IndexOf(e.Args, "--theme");
            if (themeAt >= 0 && themeAt + 1 < e.Args.Length) _themeOverride = e.Args[themeAt + 1];
            ApplyTheme();
            // Run through the dispatcher so the theme is reapplied on the UI thread.
            SystemEvents.UserPreferenceChanged += (_, _) =>
                Dispatcher.BeginInvoke(ApplyTheme);
            _window = new MainWindow();
            // Lets UI code ask for a scan without holding a reference to the recorder.
            Kit.ScanNow = Rec.Wake;
            _window.IsVisibleChanged += (_, _) =>
            {
                // Keeps the recorder told whether the window is on screen.
                Rec.WindowOpen = _window.IsVisible;
                // First look takes a scan, then the rhythm takes over.
                if (_window.IsVisible) Rec.Wake();
            };

            // Record from here on: the window or tray being closed never pauses it.
            StartRecorder();

            // A screenshot run stops here, with no tray, timer, power hook or licence refresh, and
            // Screenshots shuts down when done. "--shot" as the last argument, with no folder
            // after it, falls through to a normal start.
            if (shotAt >= 0 && shotAt + 1 < e.Args.Length) { Screenshots(e.Args[shotAt + 1]); return; }

            // Laptop wakes: probe at once rather than making her wait out a full interval
            SystemEvents.PowerModeChanged += (_, a) =>
            {
                if (a.Mode == PowerModes.Resume) Rec.Wake();
            };
            SetupTray();
            SettingsPage.AutostartFirstRun();
            // The direct Poll fills the window and tray at once instead of after the first
            // two-second tick.
            _timer.Tick += (_, _) => Poll();
            _timer.Start();
            Poll();
            // "--tray" starts hidden in the tray.
            if (!e.Args.Contains("--tray")) ShowWindow();
            // Fire and forget; LicenceBackground catches its own exceptions.
            _ = LicenceBackground();
        }

        /// <summary>
        /// An explicit --theme wins over the saved setting.
        /// </summary>
        private void ApplyTheme() => Kit.ApplyTheme(_themeOverride ?? Data.LoadSettings().Theme);

        async Task LicenceBackground()
        {
            try
            {
                // A server refresh goes through Set, so listeners on Changed see it. The update
                // check follows 20 seconds later.
                Licensing.Set((await Licensing.Client.RefreshAsync()).Status);
                await Task.Delay(TimeSpan.FromSeconds(20));
                var update = (await Licensing.Client.CheckForUpdateAsync()).Update;
                if (update != null)
                {
                    Licensing.PendingUpdate = update;
                    // Points a click on the coming balloon at the Licence page.
                    _balloonPage = "Licence";
                    _tray?.ShowBalloonTip(10000, $"Airwave {update.Version} is available",
                        "Open Airwave and go to Licence to install it.", Forms.ToolTipIcon.Info);
                }
            }
            catch (MintUnreachableException) { /* cached answer stays */ }
            catch (Exception ex) { Log.Write("Licence check: " + ex.Message); }
        }
        /// <summary>
        /// Set from --theme; null means the saved setting is used.
        /// </summary>
        string? _themeOverride;

        /// <summary>Closes the app so the installed update can take its place.</summary>
        public static void QuitForUpdate() => ((App)Current).Quit();

        /// <summary>The UI asks for fresh state after it changes something itself (the dB setting),
        /// rather than waiting for the next two-second tick.</summary>
        public static void Refresh() => ((App)Current).Poll();

        // ---- window -------------------------------------------------------------------------------

        private void ShowWindow()
        {
            _window.Show();
            // Show alone leaves a minimised window minimised, so it is restored before being
            // activated.
            if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
            _window.Activate();
        }

        // ---- tray ---------------------------------------------------------------------------------

        private void SetupTray()
        {
            var menu = new Forms.ContextMenuStrip();
            menu.Items.Add("Open Airwave", null, (_, _) => ShowWindow());
            menu.Items.Add("Scan now", null, (_, _) => Rec.Wake());
            menu.Items.Add("Exit", null, (_, _) => Quit());
            _tray = new Forms.NotifyIcon { Text = "Airwave", Visible = true, ContextMenuStrip = menu };
            // Uses the executable's own icon, falling back to the generic application icon if
            // extraction fails.
            try { _tray.Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!); }
            catch { _tray.Icon = SystemIcons.Application; }
            _tray.MouseClick += (_, a) =>
            {
                // Only a left click opens the window; the right button brings up the context menu.
                if (a.Button == Forms.MouseButtons.Left) ShowWindow();
            };
            // Click the balloon and she opens on the thing she's telling you about
            _tray.BalloonTipClicked += (_, _) => { ShowWindow(); _window.Go(_balloonPage); };
        }

        /// <summary>
        /// Order matters: the timer stops first so no new Poll starts, then the recorder is
        /// stopped, then the tray icon is hidden before disposal so it leaves the notification
        /// area. Quitting is set before Close, as in the screenshot path.
        /// </summary>
        private void Quit()
        {
            _timer.Stop();
            StopRecorder();
            if (_tray != null)
            {
                _tray.Visible = false;
                _tray.Dispose();
            }
            _window.Quitting = true;
            _window.Close();
            Shutdown();
        }

        // ---- polling ------------------------------------------------------------------------------

        private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2) };
        /// <summary>
        /// Key of the badge last drawn. It starts empty so the first UpdateTray always draws.
        /// </summary>
        private string _trayKey = "";
        /// <summary>Reads on a worker and draws on the dispatcher. Polls can overlap when a read is
        /// slow, so only one read runs at a time.</summary>
        private bool _polling, _again, _wasStopped;
        /// <summary>
        /// Handle of the icon currently shown, freed when a newer badge replaces it.
        /// </summary>
        private nint _trayHandle;

        /// <summary>
        /// Runs on a pool thread. Running is true while the recorder's latest snapshot timestamp is
        /// within 15 of Fmt.Now, on the same scale as Ts. Without the full licence, Known stays
        /// empty.
        /// </summary>
        private static LiveData Read()
        {
            var now = Fmt.Now;
            var snap = Rec.Snap;
            var cfg = Data.LoadSettings();
            return new LiveData
            {
                Now = now, Snap = snap, Cfg = cfg,
                Running = now - snap.Ts < 15,
                // Airwave free: no trust, so no "this one I know" note
                Known = Licensing.Full
                    ? Data.Known().ToDictionary(k => k.Bssid)
                    : new Dictionary<string, KnownBss>(),
            };
        }

        private async void Poll()
        {
            // A call that arrives while a read is in flight only sets _again. Any number of such
            // calls collapse into one rerun from finally.
            if (_polling) { _again = true; return; }   // one read at a time; remembered, not lost
            _polling = true;
            try
            {
                // Both the read and the taking of pending alerts happen off the UI thread;
                // everything after the await runs back on the dispatcher.
                var (d, unshown) = await Task.Run(() => (Read(), Data.TakeUnshownAlerts()));
                _window.OnData(d);
                UpdateTray(d);
                // So she gets up to three of them
                foreach (var a in unshown.Where(a => Licensing.Full && d.Now - a.Ts < Time.Hour).TakeLast(3))
                {
                    // An alert with an empty page opens Networks.
                    _balloonPage = a.Page == "" ? "Networks" : a.Page;
                    _tray?.ShowBalloonTip(10000, a.Title, a.Message,
                        a.Key == "update" ? Forms.ToolTipIcon.Info : Forms.ToolTipIcon.Warning);
                    Log.Write($"Notification shown: {a.Title} - {a.Message}");
                }
            }
            catch (Exception ex) { Log.Write("Poll: " + ex.Message); }
            finally { _polling = false; if (_again) { _again = false; Poll(); } }
        }

        /// <summary>
        /// The tooltip is rewritten on every poll, but the badge is redrawn only when its key
        /// changes.
        /// </summary>
        private void UpdateTray(LiveData d)
        {
            if (_tray is null) return;
            var l = d.Link;
            var stopped = !Licensing.Full;

            // It's stopped: a balloon says so once, at the moment it happens
            if (stopped && !_wasStopped)
            {
                _balloonPage = "Licence";   // the balloon's first page should say why she's stopped
                _tray.ShowBalloonTip(10000, "Airwave has stopped",
                    "The free trial has ended. Enter a licence key to start scanning and logging again.",
                    Forms.ToolTipIcon.Warning);
            }
            // Running again: scan at once
            if (!stopped && _wasStopped) Rec.Wake();
            _wasStopped = stopped;

            // Checked in order: stopped, then recorder not yet running, then no adapter or
            // service, then location access, then not connected, and otherwise SSID, dBm and
            // verdict.
            var tip = stopped ? "Airwave  ·  stopped, the trial has ended"
                : !d.Running ? "Airwave  ·  starting"
                : d.Snap.Problem is Problem.NoAdapter or Problem.NoService ? "Airwave  ·  no Wi-Fi adapter"
                : d.Snap.Problem == Problem.Location ? "Airwave  ·  waiting for location access"
                : !d.Connected ? "Airwave  ·  not connected to Wi-Fi"
                : $"Airwave  ·  {l.Ssid}  ·  {Fmt.Dbm(l.Rssi)} ({Verdict.Name(l.Rssi).ToLowerInvariant()})";
            // Cut to 120 characters to stay within the NotifyIcon text limit, which a long SSID
            // could otherwise pass.
            _tray.Text = tip.Length > 120 ? tip[..120] : tip;

            var level = Verdict.Level(l.Rssi);
            // Stopped, not running or any problem gives "idle", not connected gives "off",
            // otherwise "on" plus the level, for example "on2".
            var key = stopped || !d.Running || d.Snap.Problem != "" ? "idle"
                : !d.Connected ? "off" : $"on{level}";
            // An unchanged key skips all the drawing and handle work below.
            if (key == _trayKey) return;
            _trayKey = key;
            try
            {
                // Badge: signal bars on a dark plate, with a red cross when not connected
                if (key == "idle")
                {
                    _tray.Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
                }
                else
                {
                    // 32×32 ARGB bitmap, cleared to transparent so only the plate shows.
                    using var bmp = new Bitmap(32, 32, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    using (var g = Graphics.FromImage(bmp))
                    {
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        g.Clear(System.Drawing.Color.Transparent);
                        using var plate = new GraphicsPath();
                        // Rounded square from four 14-pixel corner arcs spanning 0 to 31.
                        plate.AddArc(0, 0, 14, 14, 180, 90); plate.AddArc(17, 0, 14, 14, 270, 90);
                        plate.AddArc(17, 17, 14, 14, 0, 90); plate.AddArc(0, 17, 14, 14, 90, 90);
                        plate.CloseFigure();
                        using (var dark = new SolidBrush(System.Drawing.Color.FromArgb(30, 25, 34)))
                            g.FillPath(dark, plate);
                        // Lit bars are green at level 2 or more, amber at 1 and red below that.
                        // The "off" colour is never drawn, because no bar is lit then.
                        using var on = new SolidBrush(key == "off" ? System.Drawing.Color.Empty
                            : level >= 2 ? System.Drawing.Color.FromArgb(60, 203, 127)
                            : level == 1 ? System.Drawing.Color.FromArgb(240, 180, 41)
                            : System.Drawing.Color.FromArgb(239, 91, 91));
                        using var off = new SolidBrush(System.Drawing.Color.FromArgb(92, 80, 100));
                        // Example: level 1 lights two bars and level 0 lights one; the loop caps
                        // the lit count at four.
                        var lit = key == "off" ? 0 : level + 1;
                        for (var i = 0; i < 4; i++)
                        {
                            // Bars are 7, 12, 17 and 22 pixels high at x 5, 11, 17 and 23, all
                            // ending at y 26.
                            var h = 7 + i * 5;
                            g.FillRectangle(i < lit ? on : off, 5 + i * 6, 26 - h, 4, h);
                        }

                        // Not connected: a red cross in the top-left corner over four grey bars.
                        if (key == "off")
                        {
                            using var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(239, 91, 91), 2.4f);
                            g.DrawLine(pen, 6, 6, 14, 14);
                            g.DrawLine(pen, 14, 6, 6, 14);
                        }
                    }
                    // The new handle is assigned before the old one is destroyed, so the tray
                    // never points at a freed icon; _trayHandle keeps the current one for the next
                    // swap.
                    var hicon = bmp.GetHicon();
                    _tray.Icon = Icon.FromHandle(hicon);
                    if (_trayHandle != IntPtr.Zero) DestroyIcon(_trayHandle);
                    _trayHandle = hicon;
                }
            }
            catch (Exception ex) { Log.Write("Tray icon: " + ex.Message); }
        }

        [DllImport("user32.dll")] private static extern bool DestroyIcon(nint handle);

        // ---- recorder -----------------------------------------------------------------------------

        private CancellationTokenSource? _recorderStop;
        /// <summary>
        /// Background thread, so it cannot keep the process alive after Shutdown.
        /// </summary>
        private Thread? _recorderThread;

        private void StartRecorder()
        {
            _recorderStop = new CancellationTokenSource();
            var token = _recorderStop.Token;
            // Rec.Run gets the token, which StopRecorder cancels.
            _recorderThread = new Thread(() => Rec.Run(token)) { IsBackground = true, Name = "Airwave recorder" };
            _recorderThread.Start();
        }

        private void StopRecorder()
        {
            _recorderStop?.Cancel();
            // Waits at most three seconds and then goes on whether or not the thread has finished.
            _recorderThread?.Join(3000);
        }

        // ---- screenshots --------------------------------------------------------------------------

        private async void Screenshots(string folder)
        {
            try
            {
                Directory.CreateDirectory(folder);
                _window.Show();
                // Give the recorder time for its first scans.
                await Task.Delay(Recorder.Source.Simulated ? 5000 : 8000);
                foreach (var key in _window.PageKeys.ToList())
                {
                    // Each page is fed data twice, with pauses, before it is captured.
                    _window.Go(key);
                    _window.OnData(Read());
                    await Task.Delay(900);       // let the page settle
                    _window.OnData(Read());      // a second poll before the capture
                    await Task.Delay(300);
                    Capture(Path.Combine(folder, key + ".png"));
                }
                // Pages that need the full licence
                if (Licensing.Full)
                {
                    // History by month (top and scrolled) and by week, then scrolled views of other pages
                    foreach (var (page, range, offset, name) in new[] {
                        ("History", 30, 0.0, "History-month"),
                        ("History", 30, 1150.0, "History-month-2"),
                        ("History", 7, 0.0, "History-week"),
                        ("Advice", 0, 700.0, "Advice-2"),
                        ("Channels", 0, 600.0, "Channels-2"),
                        ("Connection", 0, 500.0, "Connection-2"),
                    })
                    {
                        _window.Go(page);
                        // A range of 0 leaves the History range as it is; 30 and 7 are passed to
                        // SetRange.
                        if (range > 0) ((HistoryPage)_window.Page("History")).SetRange(range);
                        _window.OnData(Read());
                        await Task.Delay(700);
                        _window.ScrollDown(offset);
                        await Task.Delay(500);
                        Capture(Path.Combine(folder, name + ".png"));
                    }
                    // e.Args is out of scope here, so the process arguments are searched again;
                    // index 0 is the executable, which the search skips over harmlessly.
                    var measureAt = Array.IndexOf(Environment.GetCommandLineArgs(), "--shot-measure");
                    if (measureAt >= 0 && measureAt + 1 < Environment.GetCommandLineArgs().Length)
                    {
                        _window.Go("Survey");
                        await ((SurveyPage)_window.Page("Survey")).MeasureNow(Environment.GetCommandLineArgs()[measureAt + 1]);
                        _window.OnData(Read());
                        await Task.Delay(700);
                        Capture(Path.Combine(folder, "Survey-measured.png"));
                    }
                }
                // Also the first graph exported as a standalone image
                _window.Go("Channels");
                _window.OnData(Read());
                await Task.Delay(600);
                // Written only when a graph exists and the full licence is on.
                if (_window.FirstGraph() is { } g && Licensing.Full) Kit.WritePng(g, Path.Combine(folder, "saved-graph.png"));
            }
            catch (Exception ex) { Log.Write("Screenshots: " + ex); }
            // Reached after the catch too, so a failed run still stops the recorder and exits.
            StopRecorder();
            _window.Quitting = true;
            Shutdown();
        }

        private void Capture(string file)
        {
            // Pixel size is the layout size times the DPI scale; for example, 1000 units wide at
            // 150% gives 1500 pixels, rendered at the monitor's DPI. File.Create overwrites an
            // existing file.
            var root = (FrameworkElement)_window.Content!;
            var dpi = VisualTreeHelper.GetDpi(root);
            var bmp = new RenderTargetBitmap(
                (int)(root.ActualWidth * dpi.DpiScaleX), (int)(root.ActualHeight * dpi.DpiScaleY),
                dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            bmp.Render(root);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using var fs = File.Create(file);
            enc.Save(fs);
        }
    }
}
