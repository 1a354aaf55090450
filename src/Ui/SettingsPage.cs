/*
 * Builds the settings page for scan intervals, adapter choice, alerts, theme, start-up and an
 * about table. Shown reloads the saved settings into the controls and clears the caches. Save
 * checks the form and writes it back. Update rebuilds the adapter list only when its signature
 * changes, and it refreshes the about table at most once a minute. Every write loads the stored
 * settings first and changes only its own fields, so fields this page does not edit keep their
 * stored values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Airwave.Core;

namespace Airwave.Ui;

public sealed class SettingsPage : PageBase
{
    /// <summary>
    /// This is the per-user Windows Run key; a value named Airwave here makes Windows start the app
    /// at sign-in.
    /// </summary>
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// The index matches the theme pill order below: 0 is Match Windows, 1 is Light, 2 is Dark.
    /// </summary>
    static readonly string[] ThemeNames = { "system", "light", "dark" };

    public override string Title => "Settings";

    static TextBox Box() => new() { Width = 56 };
    /// <summary>
    /// Lays the parts out in one horizontal row. Strings become 13-point text; anything else must
    /// already be a FrameworkElement, or the string cast throws.
    /// </summary>
    static FrameworkElement Line(params object[] parts)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        foreach (var p in parts)
        {
            var el = p as FrameworkElement ?? Kit.T((string)p, 13);
            el.VerticalAlignment = VerticalAlignment.Center;
            el.Margin = new Thickness(0, 0, 8, 0);
            sp.Children.Add(el);
        }
        return sp;
    }

    readonly CheckBox _weakOn = Kit.Check("Tell me when my signal stays below");
    readonly CheckBox _dropOn = Kit.Check("Tell me when Wi-Fi disconnects, with a count if it keeps happening");
    readonly CheckBox _crowdOn = Kit.Check("Tell me when my router's channel has become crowded and a clearly better one exists");
    readonly CheckBox _twinOn = Kit.Check("Tell me when a network appears with my network's name but a different maker or weaker security");
    readonly CheckBox _autostart = Kit.Check("Start Airwave in the notification area when I sign in");
    readonly TextBox _open = Box(), _background = Box(), _weakDbm = Box(), _weakMin = Box();
    readonly TextBlock _saved = Kit.T("", 12.5, Kit.Good, wrap: true);
    readonly StackPanel _adapters = new();
    /// <summary>
    /// Assigned in the constructor because its callback reads _loaded and ThemeNames.
    /// </summary>
    readonly WrapPanel _themes;
    readonly Table _about = new(("", 1, false), ("", 3, false));
    /// <summary>
    /// The last adapter signature drawn; emptying it forces the next Update to rebuild the adapter
    /// list.
    /// </summary>
    string _adapterSig = "";
    /// <summary>
    /// Stays false while Shown fills the controls, so a theme selection made during loading is not
    /// saved back.
    /// </summary>
    bool _loaded;
    /// <summary>
    /// The time of the last about-table refresh; zero makes the next Update refresh it.
    /// </summary>
    long _aboutAt;

    public SettingsPage()
    {
        var save = new Button { Content = "Save", HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 96 };
        save.Click += (_, _) => Save();
        // Autostart is written to the registry as soon as the box is clicked, not by Save.
        _autostart.Click += (_, _) => SetAutostart(_autostart.IsChecked == true);
        _saved.VerticalAlignment = VerticalAlignment.Center;
        _themes = Kit.Pills([("Match Windows", 0), ("Light", 1), ("Dark", 2)], 0, c =>
        {
            // Ignores selections made before or during loading in Shown.
            if (!_loaded) return;
            var s = App.Data.LoadSettings();
            // c is the pill value from 0 to 2, used as an index into ThemeNames.
            s.Theme = ThemeNames[c]; App.Data.SaveSettings(s);
            Kit.ApplyTheme(s.Theme);
        });
        // Both column names are empty, so SetRows draws no header for this table.
        var honesty = new Table(("", 1, false), ("", 3.2, false));
        honesty.SetRows(new[]
        {
            new[] { "Listening only", "Airwave asks Windows to scan and reads back what the adapter heard. It never connects to, probes or tests a network that is not yours, and it has no password features of any kind." },
            new[] { "One vantage point", "Every figure is what this PC's adapter hears from where it sits. A network that is strong at the router can be faint here, and the other way round." },
            new[] { "Faint networks come and go", "A network at the edge of hearing appears in some scans and not in others. That is normal and says nothing about the network itself." },
            new[] { "Hidden networks", "A network that hides its name is listed as \"hidden network\". Its channel, signal and maker are still known." },
            new[] { "Maker names", "The maker comes from the access point's address and a list built into the app. Some access points use made-up addresses, and then no maker can be shown." },
            new[] { "Width and generation", "Channel width and Wi-Fi generation are read from what the access point announces. Old or unusual access points announce little, and the columns then show the safe minimum." },
            new[] { "Only while running", "The connection log is kept only while Airwave is running. Time when the PC was asleep or Airwave was closed is a gap in the charts, never a drop-out." },
            new[] { "Stays on this PC", "Nothing Airwave hears or records leaves this PC. The only things it contacts are the licence server and the update check." },
        }, (_, c) => c == 0 ? Kit.Fg : Kit.Dim, "Nothing to show yet.", true);

        Content = Kit.Stack(14,
            Kit.Titled("Scanning", Kit.Stack(0, Line("Scan every", _open, "seconds while the window is open"),
                Line("Scan every", _background, "seconds while Airwave is only in the notification area"),
                Kit.T("A scan takes about four seconds. Scanning more often than every 10 seconds can make the PC's own Wi-Fi a little less responsive while it listens on other channels.", 12, Kit.Faint, wrap: true))),
            Kit.Titled("Wi-Fi adapter", _adapters),
            Kit.Titled("Alerts", Kit.Stack(0, Line(_weakOn, _weakDbm, "dBm for", _weakMin, "minutes"), Line(_dropOn), Line(_crowdOn), Line(_twinOn),
                Kit.T("Each alert is a Windows notification and can be switched off by itself. The last one is a notice, not an accusation: a new extender of your own, or a neighbour who chose the same name, looks the same from here.",
                    12, Kit.Faint, wrap: true))),
            Kit.Row(14, [0.3, 2], save, _saved),
            Kit.Titled("Appearance", _themes),
            Kit.Titled("Start-up", Kit.Stack(8, _autostart, Kit.T("The connection log is only kept while Airwave is running, so leave this on to keep the history complete.", 12, Kit.Faint, wrap: true))),
            Kit.Titled("What Airwave can and cannot tell", honesty),
            Kit.Titled("About this installation", _about));
    }

    public override void Shown()
    {
        // Blocks Save and the theme callback until every control holds the stored values.
        _loaded = false;
        var s = App.Data.LoadSettings();
        _open.Text = s.OpenScanSec.ToString();
        _background.Text = s.BackgroundScanSec.ToString();
        _weakOn.IsChecked = s.WeakOn;
        _weakDbm.Text = s.WeakDbm.ToString();
        _weakMin.Text = s.WeakMin.ToString();
        _dropOn.IsChecked = s.DropOn;
        _crowdOn.IsChecked = s.CrowdOn;
        _twinOn.IsChecked = s.TwinOn;
        // An unknown stored theme gives IndexOf -1, which is clamped to 0, so Match Windows is
        // selected.
        Kit.SelectPill(_themes, Math.Max(0, Array.IndexOf(ThemeNames, s.Theme)));
        // Read from the registry rather than from settings, so the box reflects the Run key as it
        // is now.
        _autostart.IsChecked = AutostartOn();
        _saved.Text = "";
        _loaded = true;
        // Resetting both caches makes the next Update redraw the adapter list and the about table.
        _aboutAt = 0;
        _adapterSig = "";
    }

    void Save()
    {
        // Nothing is saved until Shown has loaded the form.
        if (!_loaded) return;
        (TextBox Box, int Min, int Max)[] checks =
        [
            (_open, 5, 300), (_background, 15, Time.Hour),
            (_weakDbm, -95, -40), (_weakMin, 1, 120),
        ];
        // Values are collected here and written only after all four boxes pass, so one bad box
        // saves nothing.
        var value = new int[checks.Length];
        for (var i = 0; i < checks.Length; i++)
        {
            // Replaces the Unicode minus sign with a hyphen so that a pasted value still parses.
            var raw = checks[i].Box.Text.Trim().Replace('−', '-');
            // A signal is negative; if the minus was left out, keep it for them.
            if (i == 2 && int.TryParse(raw, out var typed) && typed > 0) raw = "-" + raw;
            // For example, a weak signal typed as 70 becomes -70 and passes, while -30 parses but
            // is above -40 and is rejected. The first failing box stops the loop, shows the
            // message and takes focus.
            if (!int.TryParse(raw, out value[i]) || value[i] < checks[i].Min || value[i] > checks[i].Max)
            {
                _saved.Foreground = Kit.Bad;
                _saved.Text = $"\"{checks[i].Box.Text}\" is not valid. Enter a whole number from {checks[i].Min} to {checks[i].Max}.";
                checks[i].Box.Focus();
                return;
            }
        }
        // Loaded again here so that theme, adapter and any other stored fields keep their values.
        var s = App.Data.LoadSettings();
        s.OpenScanSec = value[0]; s.BackgroundScanSec = value[1];
        s.WeakDbm = value[2]; s.WeakMin = value[3];
        s.WeakOn = _weakOn.IsChecked == true; s.DropOn = _dropOn.IsChecked == true;
        s.CrowdOn = _crowdOn.IsChecked == true; s.TwinOn = _twinOn.IsChecked == true;
        App.Data.SaveSettings(s);
        // Shows the minus that may have been added above, so 70 reads as -70 after saving.
        _weakDbm.Text = s.WeakDbm.ToString();
        _saved.Foreground = Kit.Good;
        _saved.Text = "Saved.";
    }

    public override void Update(LiveData d)
    {
        var snap = d.Snap;
        // The signature joins each adapter id with its connected flag, then the chosen adapter id
        // and the problem text; a change in any of them rebuilds the list.
        var sig = string.Join("|", snap.Adapters.Select(a => a.Id + a.Connected)) + "/" + snap.AdapterId + "/" + snap.Problem;
        if (sig != _adapterSig)
        {
            _adapterSig = sig;
            _adapters.Children.Clear();
            if (snap.Adapters.Count == 0) _adapters.Children.Add(Kit.T("No Wi-Fi adapter found on this PC.", 13, Kit.Dim));
            else
            {
                foreach (var a in snap.Adapters)
                {
                    // The radio buttons are disabled when there is only one adapter, since there
                    // is nothing to choose.
                    var choice = new RadioButton
                    {
                        Content = a.Name + (a.Connected ? "  (connected)" : ""), GroupName = "Adapter",
                        IsChecked = a.Id == snap.AdapterId, Foreground = Kit.Fg, FontSize = 13,
                        Margin = new Thickness(0, 0, 0, 8), VerticalContentAlignment = VerticalAlignment.Center,
                        IsEnabled = snap.Adapters.Count > 1,
                    };
                    // Choosing an adapter stores its id and asks for a scan at once if a handler
                    // is set. The checked button then follows the AdapterId of the next snapshot.
                    choice.Click += (_, _) =>
                    {
                        var s = App.Data.LoadSettings(); s.AdapterId = a.Id; App.Data.SaveSettings(s);
                        Kit.ScanNow?.Invoke();
                    };
                    _adapters.Children.Add(choice);
                }
                _adapters.Children.Add(Kit.T(snap.Adapters.Count > 1
                    ? "Airwave listens with the adapter chosen here. The network list, the connection log and the alerts all follow it."
                    : "This PC has one Wi-Fi adapter. If another is plugged in, the choice appears here.", 12, Kit.Faint, wrap: true));
            }
        }
        // Refreshes the about table at most once per Time.Minute of d.Now, because it queries
        // database totals and file size.
        if (d.Now - _aboutAt < Time.Minute) return;
        _aboutAt = d.Now;
        // Totals gives the reading count, the time of the first reading, the event count and the
        // room count; a count of zero shows None yet.
        var (count, since, events, rooms) = App.Data.Totals();
        _about.SetRows(new[]
        {
            new[] { "Version", Licensing.Version },
            new[] { "Licence", Licensing.ShortLabel(Licensing.Status) },
            new[] { "Wi-Fi source", snap.Simulated ? "Simulated networks (developer mode). Nothing shown is real." : "This PC's adapters, through the Windows Native Wifi API" },
            new[] { "History kept", count == 0 ? "None yet" : $"{count:N0} readings of the connection, {events:N0} events and {rooms:N0} room measurements since {Fmt.Local(since):d MMM yyyy}. These are never deleted. Signals of other networks are kept for two days." },
            new[] { "Maker list", $"{Oui.Count:N0} address blocks from the IEEE registry, built into the app" },
            new[] { "Data file", Paths.DbFile },
            new[] { "Data size", Fmt.Size(Db.FileSize()) },
        }, (_, c) => c == 0 ? Kit.Dim : Kit.Fg, "Nothing to show yet.", true);
    }

    /// <summary>
    /// True when the Run key holds an Airwave value, whatever path it points to; a missing key
    /// reads as off.
    /// </summary>
    public static bool AutostartOn()
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey);
        return key?.GetValue("Airwave") != null;
    }

    /// <summary>
    /// Writes the value or removes it. Deleting an absent value is not an error, because the second
    /// argument is false. Failures are logged and not thrown.
    /// </summary>
    public static void SetAutostart(bool on)
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey);
            // The path is quoted so that a path with spaces still parses, and --tray is added
            // after it.
            if (on) key.SetValue("Airwave", "\"" + Environment.ProcessPath + "\" --tray");
            else key.DeleteValue("Airwave", false);
        }
        catch (Exception ex) { Log.Write("Autostart: " + ex.Message); }
    }

    // Turn on start with Windows the first time it runs from an installation.
    public static void AutostartFirstRun()
    {
        try
        {
            // Does nothing unless an uninstaller sits in the application's own folder.
            if (!File.Exists(Path.Combine(AppContext.BaseDirectory, "unins000.exe"))) return;
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Airwave");
            // The AutostartSet marker makes this a one-time step: once it is set, a user who later
            // turns autostart off is not overridden.
            if (key.GetValue("AutostartSet") != null) return;
            key.SetValue("AutostartSet", 1);
            SetAutostart(true);
        }
        catch { }
    }
}
