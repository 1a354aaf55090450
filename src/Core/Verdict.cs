namespace Airwave.Core;

// Turns a received signal strength (decibels, always negative) into something a
// customer can act on. The cut offs are the usual ones for judging Wi-Fi and the
// wording tells them what to do, not what the number is.
public static class Verdict
{
    public const int Excellent = -55;   // -30 is about as strong as it gets
    public const int Good = -67;        // plenty for streaming, work and video calls
    public const int Weak = -78;        // browsing works, video calls struggle

    /// <summary>
    /// Each cut-off counts as its upper level. For example, exactly -67 is Good (2), and -67.5 is
    /// Weak (1).
    /// </summary>
    public static int Level(double rssi)
    {
        // The checks must go strongest first, because each test only sets the lower limit.
        if (rssi >= Excellent) return 3;
        if (rssi >= Good) return 2;
        if (rssi >= Weak) return 1;
        return 0;
    }

    public static string Name(double rssi)
    {
        return Level(rssi) switch
        {
            3 => "Excellent",
            2 => "Good",
            1 => "Weak",
            _ => "Unusable",
        };
    }

    public static string Explain(double rssi)
    {
        return Level(rssi) switch
        {
            3 => "The signal is strong. Video calls, streaming and large downloads should all run at the full speed of the connection.",
            2 => "The signal is solid. Everyday use, streaming and video calls should work without trouble; very large transfers may run a little below top speed.",
            1 => "The signal is weak. Web pages and messages will work, but video calls may stutter and speeds will drop, more so when other networks are busy. Moving closer to the access point, or moving it, should help.",
            _ => "The signal is too weak to rely on. Expect pages that stall, calls that drop and the connection falling off altogether. This spot needs the access point closer, or a second one.",
        };
    }
}
