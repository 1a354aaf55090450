namespace Airwave.Core;

// One network that was picked up nearby (usually one of several access points)
public sealed class Bss
{
    public string Ssid { get; set; } = "";
    public string Bssid { get; set; } = "";
    public int Rssi { get; set; }          // decibels, smaller is weaker
    public int Quality { get; set; }       // 0 to 100, what the OS tray shows
    public int Freq { get; set; }          // centre frequency in MHz
    public int Channel { get; set; }
    public string Band { get; set; } = "";
    /// <summary>
    /// Starts at 20 so that Low and High still give a span when the OS says nothing.
    /// </summary>
    public int Width { get; set; } = 20;   // channel width in MHz, when the OS tells us
    /// <summary>
    /// Low and High hang off this value. For example, Center 100 with Width 40 spans 80 to 120.
    /// </summary>
    public double Center { get; set; }     // how far along the band it sits, so overlap can be drawn
    public string Security { get; set; } = "";
    public int SecRank { get; set; }       // 0 open 1 weak 2 mixed 3 ok 4 strong
    public string Gen { get; set; } = "";  // WiFi generation (4 to 7), empty when the adapter does not say
    public string Maker { get; set; } = "";
    /// <summary>
    /// Only the text shown to people changes; Ssid itself stays empty for matching.
    /// </summary>
    public string Name => Ssid == "" ? "hidden network" : Ssid;
    public double Low => Center - Width / 2.0;
    public double High => Center + Width / 2.0;
}

public sealed class Adapter
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Connected { get; set; }
}

public sealed class Link
{
    public bool Connected { get; set; }
    public string Ssid { get; set; } = "";
    public string Bssid { get; set; } = "";
    public int Rssi { get; set; }
    public int Quality { get; set; }
    public int RxKbps { get; set; }
    public int TxKbps { get; set; }
    public int Channel { get; set; }
    public int Freq { get; set; }
    public string Band { get; set; } = "";
    public int Width { get; set; }
    public string Security { get; set; } = "";
    public string Gen { get; set; } = "";    // WiFi generation (4 to 7), empty when the adapter does not say
    public string Maker { get; set; } = "";
}

public sealed class ScanResult
{
    public List<Bss> Networks { get; set; } = new();
    public string Problem { get; set; } = "";   // empty when the scan worked
    public string Detail { get; set; } = "";
}

// Everything the page needs to draw one frame.
public sealed class Snapshot
{
    public long Ts;
    public bool Simulated;
    /// <summary>
    /// Unix seconds; 0 means no scan yet, and the export then leaves the time empty.
    /// </summary>
    public long LastScan;
    public List<Adapter> Adapters = new();
    public string AdapterId = "";
    public string Problem = "";   // a sentence to show instead of the chart, empty when all is well
    public string Detail = "";    // the technical reason, shown in the log and for support
    public Link Link = new();
    public List<Bss> Networks = new();
    /// <summary>
    /// Empty turns off the "Same name" match in the network export.
    /// </summary>
    public string Home = "";   // the name the connection was given, the customer's own
    public (long Ts, int Rssi)[] Recent = Array.Empty<(long Ts, int Rssi)>(); // connection strength over the last few minutes, for the history line
}

// What the customer has told us about how they want it to run. The background interval
// only applies while the window is closed.
public sealed class Settings
{
    public int OpenScanSec { get; set; } = 10;
    public int BackgroundScanSec { get; set; } = 60;
    public string AdapterId { get; set; } = "";        // remembered between runs, so the right adapter is picked again
    public string Theme { get; set; } = "system";      // light, dark or system, what the customer last picked
                                                       // system follows Windows' own appearance setting

    // The alerts the customer has switched on (Settings, Alerts). Each starts on, and
    // switching one off stops that alert only; the others keep going.
    public bool WeakOn { get; set; } = true;
    public int WeakDbm { get; set; } = -75;   // warn below this strength, once connected
    public int WeakMin { get; set; } = 3;     // ...for at least this many minutes, so a pass through a doorway does not fire
    public bool DropOn { get; set; } = true;
    public bool CrowdOn { get; set; } = true;
    public bool TwinOn { get; set; } = true;
}

public sealed class EventRow
{
    public long Ts;
    public string Kind = "";   // disconnect, reconnect, roam
    public string Ssid = "";
    public string Bssid = "";
    public string FromBssid = "";
    public string Note = "";
}

// One stretch of time the connection was down
public sealed class Outage
{
    public long Start;
    /// <summary>
    /// Open depends on this, so a real end time must never be 0.
    /// </summary>
    public long End;        // 0 while the connection is still down
    public bool Open => End == 0;
    public string Ssid = "";
    public string Note = "";
}

// A reading of the connection at one moment
public sealed class Sample
{
    public long Ts;
    public bool Connected;
    public int Rssi;
    public int Quality;
    public int RxKbps;
    public int TxKbps;
    public int Channel;
    public string Ssid = "";
    public string Bssid = "";
    public string Band = "";
}

// One network this computer has been on
public sealed class KnownBss
{
    public long Id;
    public string Bssid = "";
    public string Ssid = "";
    public string Band = "";
    public int Channel;
    public string Security = "";
    public string Maker = "";
    public long First;
    public long Last;
    public bool Ticked;
}

// A spot reading the customer has taken themselves: stand somewhere, press the button, let it
// sit for a while.
public sealed class Measure
{
    public long Id;
    public long Ts;
    public string Spot = "";
    /// <summary>
    /// A double, because it is the average of a number of whole-dBm readings.
    /// </summary>
    public double Rssi;
    public int Min;
    public int Max;
    public int Quality;
    public int RxKbps;
    public int TxKbps;
    public int Channel;
    /// <summary>
    /// The number of readings that were averaged into Rssi.
    /// </summary>
    public int Samples;
    public string Ssid = "";
    public string Bssid = "";
    public string Band = "";
}

// An alert that has been shown, kept with its words and the page it would take them to, so
// opening it again later puts them back where they were.
public sealed class AlertRow
{
    public long Id;
    public long Ts;
    public string Key = "";      // what happened, so it reads the same whether taken live or from the log
    public string Title = "";
    public string Message = "";
    public string Page = "";
}
