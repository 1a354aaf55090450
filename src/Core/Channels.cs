using System.Collections.Generic;
using System.Linq;

namespace Airwave.Core;

// What one channel is worth on one band. A 6 GHz reading says nothing about 2.4 GHz or 5 GHz, so the band is part of the answer.
public sealed class ChannelScore
{
    public string Band = "";
    public int Channel, Width;
    public double Center;
    public int First, LastCh;
    public double Score;
    public int SameChannel;
    public bool Dfs;                        // 5 GHz, where the PC must listen before using it and move off when radar appears
    public List<Bss> Others = new();
    /// <summary>
    /// A channel that spans more than one, for example 36 at 80 MHz, shows as "36 (36–48, 80 MHz)".
    /// </summary>
    public string Label => Width <= 20 || First == LastCh ? Channel.ToString() : $"{Channel} ({First}–{LastCh}, {Width} MHz)";
    /// <summary>
    /// Score bands: below 0.25 is Clear, below 0.9 is Lightly used, below 2 is Busy, and anything
    /// higher is Crowded. Level maps these to 3, 2, 1 and 0, with higher meaning better.
    /// </summary>
    public string Rating => Score < 0.25 ? "Clear" : Score < 0.9 ? "Lightly used" : Score < 2 ? "Busy" : "Crowded";
    public int Level => Score < 0.25 ? 3 : Score < 0.9 ? 2 : Score < 2 ? 1 : 0;
    // The same score said in one sentence, ending with the strongest network.
    public string Why()
    {
        if (Others.Count == 0) return "No other network heard on it.";
        // The sentence calls the first entry the strongest, so Others must be ordered loudest
        // first.
        var loudest = Others[0];
        // Signals of -67 dBm or stronger count as strong.
        var close = Others.Count(o => o.Rssi >= Verdict.Good);
        var kind = SameChannel == Others.Count ? ""
            : SameChannel == 0 ? ", all from neighbouring channels"
            : $", {SameChannel} on the same channel and {Others.Count - SameChannel} spilling over from neighbouring ones";
        var strength = close switch
        {
            0 => "none of them strong here",
            1 => "1 of them strong here",
            _ => $"{close} of them strong here",
        };
        return $"{(Others.Count == 1 ? "1 other network overlaps it" : $"{Others.Count} other networks overlap it")}{kind}; {strength}. The strongest is {loudest.Name} at {Fmt.Dbm(loudest.Rssi)}.";
    }
}

public sealed class BandAdvice
{
    public bool Heard;
    public ChannelScore? Current;           // null when the router is not on this band
    public Bss? Mine;
    public ChannelScore? Best;
    public bool ClearlyBetter;
    public string Band = "";
    public List<ChannelScore> All = new();
}
