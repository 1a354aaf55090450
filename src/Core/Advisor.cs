namespace Airwave.Core;

public static class Advisor
{
    /// <summary>
    /// Signal strength maps linearly from -95 dBm (floored at 0.03) to -45 dBm (1.0), then is
    /// raised to the 1.5 power. For example, -70 dBm gives 0.5^1.5 ≈ 0.35.
    /// </summary>
    static double Weight(int rssi) => Math.Pow(Math.Clamp((rssi + 95) / 50.0, 0.03, 1.0), 1.5);

    /// <summary>Radios that are very likely the same physical router or its mesh peer.</summary>
    public static bool SameRadio(Bss a, Bss b)
        => a.Freq == b.Freq && a.Bssid.Length == 17 && b.Bssid.Length == 17
           && a.Bssid[3..14] == b.Bssid[3..14];

    /// <summary>How much one band at one position would swamp us.</summary>
    public static ChannelScore Score(string band, int channel, int width, double center,
        IEnumerable<Bss> networks, Bss? mine)
    {
        var s = new ChannelScore { Band = band, Channel = channel, Width = width, Center = center };
        double lo = center - width / 2.0, hi = center + width / 2.0;
        // leave 10 MHz of each edge for side2side: that is where our signal really lives,
        // and a neighbour sitting there can still garble us while not overlapping our main block
        s.First = Chan.Number((int)(lo + 10)); s.LastCh = Chan.Number((int)(hi - 10));
        // Channel numbers advance by 4 for each 20 MHz.
        for (int k = s.First; k <= s.LastCh; k += 4) s.Dfs |= Chan.Dfs(band, k);

        var radios = new List<Bss>();
        // Strongest first, so each grouped radio is counted at its loudest BSSID and the quieter
        // ones are skipped below.
        foreach (var n in networks.Where(n => n.Band == band).OrderByDescending(n => n.Rssi))
        {
            if (mine is not null && (n.Bssid == mine.Bssid || SameRadio(n, mine))) continue;
            if (radios.Any(r => SameRadio(r, n))) continue; // already counted this radio
            // 2.4 GHz channels spread 22 MHz, a megahertz past each edge of their 20, so channels
            // four apart, such as 7 and 11, still touch.
            double overlap = Math.Min(hi, n.High) - Math.Max(lo, n.Low) + (band == "2.4" ? 2 : 0);
            if (overlap <= 0) continue;
            radios.Add(n);
            // Overlap is measured against the narrower of the two widths and capped at 1. A 20 MHz
            // neighbour fully inside our 80 MHz block counts as 1.
            double f = Math.Min(1, overlap / Math.Min(width, n.Width));
            // Outside 2.4 GHz, any overlap counts as sharing the channel.
            bool colocated = band != "2.4" || n.Channel == channel;
            double c = colocated ? 1.0 : 1.3;        // off-centre 2.4 damages even more
            s.Score += Weight(n.Rssi) * f * c;
            s.Others.Add(n);
            if (colocated) s.SameChannel++;
        }
        return s;
    }

    static IEnumerable<(int ch, double center)> Candidates(string band, int width)
    {
        if (band == "2.4")
        {
            foreach (int c in new[] { 1, 6, 11 }) yield return (c, Chan.Freq(band, c)); // non-overlapping 20 MHz only
            yield break;
        }
        // This is the number of 20 MHz channels per candidate, so an 80 MHz width gives 4. Blocks
        // too short for a full run, such as 149 to 165 at 160 MHz, yield nothing.
        int step = width / 20;
        if (band == "5")
        {
            int[][] block = new[] { new[] { 36, 40, 44, 48, 52, 56, 60, 64 }, new[] { 100, 104, 108, 112, 116, 120, 124, 128, 132, 136, 140, 144 }, new[] { 149, 153, 157, 161, 165 } };
            foreach (var b in block)
                for (int i = 0; i + step <= b.Length; i += step)
                    yield return (b[i], (Chan.Freq(band, b[i]) + Chan.Freq(band, b[i + step - 1])) / 2.0);
            yield break;
        }
        // 6 GHz: consecutive blocks of 20 MHz channels, named by the one on the 16-step grid if the block holds one
        for (int first = 1; first + (step - 1) * 4 <= 233; first += step * 4)
        {
            int ch = Enumerable.Range(0, step).Select(k => first + k * 4).FirstOrDefault(c => (c - 5) % 16 == 0, first);
            yield return (ch, (Chan.Freq(band, first) + Chan.Freq(band, first + (step - 1) * 4)) / 2.0);
        }
    }

    public static List<BandAdvice> For(IReadOnlyList<Bss> networks, string home, string connectedBssid)
    {
        var bands = new List<BandAdvice>();
        foreach (var band in new[] { "2.4", "5", "6" })
        {
            var here = networks.Where(n => n.Band == band).ToList();
            var a = new BandAdvice { Band = band, Heard = here.Count > 0 };
            // the radio we are standing at: the exact one, else the strongest of our network
            // (we may be between access points, so the BSSID will not match one we heard)
            a.Mine = here.FirstOrDefault(n => n.Bssid == connectedBssid)
                     ?? (home == "" ? null : here.Where(n => n.Ssid == home).OrderByDescending(n => n.Rssi).FirstOrDefault());
            // With no radio of ours, 80 MHz is assumed. Width is capped at 160 on 5 GHz and 320 on
            // 6 GHz.
            int width = band == "2.4" ? 20 : Math.Min(a.Mine?.Width ?? 80, band == "5" ? 160 : 320);
            if (a.Mine is not null)
                a.Current = Score(band, a.Mine.Channel, a.Mine.Width, a.Mine.Center, networks, a.Mine);
            if (a.Heard || a.Mine is not null)
            {
                a.All = Candidates(band, width)
                    .Select(c => Score(band, c.ch, width, c.center, networks, a.Mine)).ToList();
                // a mesh node must keep its own spectrum: other bands are the same device,
                // not congestion, so the advice stays on our channel there
                foreach (var c in a.All.Where(c => a.Current is not null && a.Mine is not null
                        && Math.Abs(c.Center - a.Current.Center) < 1 && c.Width == a.Current.Width))
                    c.Channel = a.Mine.Channel;
                // Rounding to two decimals makes near-equal scores tie. Ties then prefer the
                // current position, then non-DFS channels, then the lowest channel number.
                a.Best = a.All.OrderBy(c => Math.Round(c.Score, 2))
                    .ThenBy(c => a.Current is not null && Math.Abs(c.Center - a.Current.Center) < 1 ? 0 : 1)
                    .ThenBy(c => c.Dfs ? 1 : 0)
                    .ThenBy(c => c.Channel).FirstOrDefault();
                // Both conditions must hold: at least 0.8 lower and at most half. Current 2.0
                // against best 1.0 passes; current 1.0 against best 0.3 fails the 0.8 test.
                a.ClearlyBetter = a.Current is not null && a.Best is not null
                    && Math.Abs(a.Best.Center - a.Current.Center) >= 1
                    && a.Current.Score - a.Best.Score >= 0.8 && a.Best.Score <= a.Current.Score * 0.5;
            }
            bands.Add(a);
        }
        return bands;
    }
}
