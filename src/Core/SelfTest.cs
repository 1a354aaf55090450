using System.Collections.Generic;
using System.Linq;

namespace Airwave.Core;

/// <summary>Checks the unpicking of beacons and the adviser without opening a window.</summary>
public static class SelfTest
{
    // ----- Building beacons to order -----

    private static byte[] Ie(int id, params byte[] body)
    {
        var a = new byte[2 + body.Length]; a[0] = (byte)id; a[1] = (byte)body.Length;
        body.CopyTo(a, 2); return a;
    }
    private static byte[] Ext(int id, params byte[] body)
    {
        var p = new byte[1 + body.Length]; p[0] = (byte)id; body.CopyTo(p, 1);
        return Ie(255, p);
    }
    private static readonly byte[] Wpa1 =
        Ie(221, 0x00, 0x50, 0xF2, 0x01, 0x01, 0x00); // WPA element, version 1
    private static byte[] Rsn(params int[] akms)
    {
        var b = new List<byte> { 1, 0,
            0x00, 0x0F, 0xAC, 0x04, // group cipher CCMP (AES 128-bit)
            1, 0, 0x00, 0x0F, 0xAC, 0x04, // 1 pairwise cipher
            (byte)akms.Length, 0 };
        foreach (var a in akms) b.AddRange(new byte[] { 0x00, 0x0F, 0xAC, (byte)a });
        b.AddRange(new byte[2]); // capabilities
        return Ie(48, b.ToArray());
    }
    // Primary channel and secondary-channel offset, the rest zeroed.
    private static byte[] HtOp(int primary, int offset) => Ie(61,
        Fill(22, (byte)primary, (byte)offset));
    private static byte[] VhtOp(int width, int seg0, int seg1) => Ie(192,
        Fill(5, (byte)width, (byte)seg0, (byte)seg1, 0, 0));
    private static byte[] HeOp6(int primary, int width, int seg0, int seg1) => Ext(36,
        Fill(11, 0, 0, 2, 0, 0, 0, (byte)primary, (byte)width, (byte)seg0, (byte)seg1, 0x06));
    private static byte[] EhtOp(int width, int seg0, int seg1) => Ext(106,
        Fill(8, 1, 0, 0, 0, 0, (byte)width, (byte)seg0, (byte)seg1));
    private static byte[] Fill(int n, params byte[] start) { var l = new List<byte>(start); while (l.Count < n) l.Add(0); return l.ToArray(); }

    // Searching-only capability fields the readers ignore; sizes are all they must carry.
    private static readonly byte[] HtCaps = Ie(45, new byte[26]);
    private static readonly byte[] VhtCaps = Ie(191, new byte[12]);
    private static readonly byte[] HeCaps = Ext(35, new byte[21]);
    private static readonly byte[] EhtCaps = Ext(108, new byte[9]);

    /// <summary>Reads a beacon body and reports on the network it describes.</summary>
    private static Bss Read(int freq, int capability, params byte[][] ies)
    {
        var b = new Bss { Freq = freq, Band = Chan.Band(freq), Channel = Chan.Number(freq), Center = freq };
        Beacon.Apply(b, ies.SelectMany(x => x).ToArray(), capability);
        return b;
    }

    /// <summary>A fully described Bss for the adviser test.</summary>
    private static Bss Net(string ssid, string bssid, string band, int channel, int rssi, int width = 20, int centerChannel = 0) => new()
    {
        Ssid = ssid, Bssid = bssid, Band = band, Channel = channel, Freq = Chan.Freq(band, channel),
        Rssi = rssi, Width = width, Center = Chan.Freq(band, centerChannel == 0 ? channel : centerChannel),
        SecRank = 3, Security = "WPA2 Personal",
    };

    public static (bool Passed, List<string> Lines) Run()
    {
        var lines = new List<string>();
        var all = true;
        void Check(string what, object got, object want)
        {
            var ok = Equals(got, want);
            all &= ok;
            lines.Add((ok ? "ok   " : "FAIL ") + what + ": " + got + (ok ? "" : $" (wanted {want})"));
        }

        // ---------- Adding channels up ----------
        Check("2412 MHz channel", Chan.Number(2412), 1);
        Check("2484 MHz channel", Chan.Number(2484), 14);
        Check("5180 MHz channel", Chan.Number(5180), 36);
        Check("5825 MHz band", Chan.Band(5825), "5");
        Check("5955 MHz band", Chan.Band(5955), "6");
        // 5955 MHz is channel 1 in the 6 GHz plan, because that plan starts counting at 5950 MHz;
        // the 5 GHz formula (5955 − 5000) / 5 would give 191, so the band must be settled before
        // the number is worked out.
        Check("5955 MHz channel", Chan.Number(5955), 1);   // not 191 from the 5 GHz reading
        Check("5935 MHz channel", Chan.Number(5935), 2);
        Check("6 GHz channel 37 frequency", Chan.Freq("6", 37), 6135);
        Check("channel 100 needs radar check", Chan.Dfs("5", 100), true);
        Check("channel 149 needs radar check", Chan.Dfs("5", 149), false);

        // ---------- Security: the rank that decides which network wins ----------
        //            frequency  capability           beacon elements            expect width/centre/rank/text
        var n = Read(2437, 17, Rsn(2), HtCaps, HtOp(6, 1));
        Check("WPA2 HT40+ security", n.Security, "WPA2 Personal");
        Check("WPA2 HT40+ width", n.Width, 40);
        // An offset of 1 puts the secondary 20 MHz block above the primary, so the 40 MHz centre
        // sits 10 MHz higher: channel 6 at 2437 becomes 2447. An offset of 3 puts it below, which
        // is why channel 11 at 2462 gives 2452.
        Check("WPA2 HT40+ centre", n.Center, 2437 + 10d); // channel 6 with a block above: centre two channels up
        Check("WPA2 HT40+ generation", n.Gen, "4");

        n = Read(2462, 17, Rsn(2), HtCaps, HtOp(11, 3)); // block below
        Check("HT40- centre", n.Center, 2452d);

        n = Read(5220, 17, Rsn(8), HtCaps, HtOp(44, 1), VhtCaps, VhtOp(1, 42, 0));
        Check("WPA3 VHT80 security", n.Security, "WPA3 Personal");
        Check("WPA3 VHT80 rank", n.SecRank, 5);
        Check("WPA3 VHT80 width", n.Width, 80);
        // VHT width 1 with segment 0 = 42 and segment 1 = 0 means 80 MHz centred on channel 42,
        // which is 5000 + 42 × 5 = 5210 MHz.
        Check("WPA3 VHT80 centre", n.Center, 5180 + 30d); // channel 44, centre of 36–48
        Check("WPA3 VHT80 generation", n.Gen, "5");

        n = Read(5180, 17, Rsn(2, 8), HtCaps, HtOp(36, 1), VhtCaps, VhtOp(1, 42, 50), HeCaps);
        Check("transition-mode security", n.Security, "WPA2/WPA3 Personal");
        Check("VHT160 width", n.Width, 160);
        // When segment 1 is non-zero and 8 channels from segment 0 (42 to 50), it is the 160 MHz
        // centre: 5000 + 50 × 5 = 5250.
        Check("VHT160 centre", n.Center, 5250d); // 36–64, centre segment 50
        Check("HE on 5 GHz generation", n.Gen, "6");

        // 6 GHz: width and centre come from the operation element only, whatever the channel.
        n = Read(6135, 17, Rsn(8), HeCaps, HeOp6(37, 3, 39, 47)); // 160 MHz, block 6105–6265
        Check("6 GHz HE160 width", n.Width, 160);
        // Centre is 5950 + 47 × 5 = 6185 MHz, taken from segment 1.
        Check("6 GHz HE160 centre", n.Center, 6185d);
        Check("6 GHz generation", n.Gen, "6E");

        n = Read(6135, 17, Rsn(8), HeCaps, HeOp6(37, 2, 39, 0)); // second segment empty → 80 MHz
        Check("6 GHz HE80 width", n.Width, 80);
        // With segment 1 at zero, the centre falls back to segment 0: 5950 + 39 × 5 = 6145.
        Check("6 GHz HE80 centre", n.Center, 6145d); // block 6105–6185

        n = Read(6295, 17, Rsn(8, 24), HeCaps, HeOp6(69, 3, 71, 79), EhtCaps, EhtOp(4, 79, 95));
        Check("EHT320 width", n.Width, 320);
        // The EHT element overrides the HE one: width code 4 is 320 MHz, and the centre comes from
        // segment 95, giving 5950 + 95 × 5 = 6425.
        Check("EHT320 centre", n.Center, 6425d); // 6265–6585
        Check("EHT generation", n.Gen, "7");

        // ---------- Security names ----------
        Check("open network", Read(2412, 1).Security, "Open");
        // Capability 17 sets the privacy bit on top of bit 0, so with no RSN or WPA element
        // present the network reads as WEP. Capability 1 without that bit reads as open.
        Check("WEP network", Read(2412, 17).Security, "WEP");
        Check("WPA network", Read(2412, 17, Wpa1).Security, "WPA");
        Check("WPA/WPA2 mixed", Read(2412, 17, Wpa1, Rsn(2)).Security, "WPA/WPA2 Personal");
        Check("WPA2 Enterprise", Read(2412, 17, Rsn(1)).Security, "WPA2 Enterprise");
        Check("WPA3 Enterprise", Read(2412, 17, Rsn(12)).Security, "WPA3 Enterprise");
        // OWE is checked with the privacy bit clear, so the RSN element alone has to set the name.
        Check("Enhanced Open", Read(2412, 1, Rsn(18)).Security, "Enhanced Open (OWE)");
        Check("no-HT network generation", Read(2412, 17, Rsn(2)).Gen, "");
        Check("plain network width", Read(2412, 17, Rsn(2)).Width, 20);

        // A VHT block that does not hold the primary channel is ignored rather than believed.
        n = Read(5745, 17, Rsn(2), HtCaps, VhtCaps, VhtOp(1, 42, 0)); // 36–48 under 149
        // The 36–48 block does not hold channel 149, so the reader keeps the default 20 MHz and
        // does not trust it.
        Check("impossible VHT block falls back", n.Width, 20);

        // Truncated elements and lengths that lie are survived without an exception.
        try
        {
            // The stated length 200 runs far past the four bytes that are present, so the reader
            // has to bound each element by what actually remains.
            Beacon.Apply(new Bss { Freq = 2412, Band = "2.4" }, new byte[] { 48, 200, 1, 0 }, 0);
            Beacon.Apply(new Bss { Freq = 2412, Band = "2.4" }, new byte[] { 255, 1, 36 }, 0);
            // The pairwise count of 9 promises more suites than the eight-byte body holds.
            Beacon.Apply(new Bss { Freq = 2412, Band = "2.4" }, new byte[] { 48, 8, 1, 0, 0, 0x0F, 0xAC, 4, 9, 0 }, 0);
            // A lone id byte with no length byte.
            Beacon.Apply(new Bss { Freq = 2412, Band = "2.4" }, new byte[] { 61 }, 0);
            Check("damaged beacons are survived", true, true);
        }
        catch (Exception e) { Check("damaged beacons are survived", e.GetType().Name, "no exception"); }

        Check("maker list is bundled", Oui.Count > 30000, true);
        // These two addresses differ only in the locally administered bit (0x3C against 0x3E). The
        // lookup must clear that bit so that a guest BSSID maps back to its maker.
        Check("guest-network address finds the same maker",
            Oui.Lookup("3E:84:6A:1F:20:A1"), Oui.Lookup("3C:84:6A:1F:20:A1"));

        Check("verdict at -50", Verdict.Name(-50), "Excellent");
        Check("verdict at -60", Verdict.Name(-60), "Good");
        Check("verdict at -72", Verdict.Name(-72), "Weak");
        Check("verdict at -85", Verdict.Name(-85), "Unusable");

        // ---------- 2.4 GHz ----------
        var my24 = Net("Home", "AA:00:00:00:00:01", "2.4", 6, -50);
        var guest = Net("Home Guest", "AE:00:00:00:00:01", "2.4", 6, -50); // same router, guest network
        var near24 = new[] { Net("N1", "BB:01:11:21:31:01", "2.4", 6, -48), Net("N2", "BB:02:12:22:32:01", "2.4", 6, -55) };
        var a24 = Advisor.For(new List<Bss> { my24, guest, near24[0], near24[1],
            Net("N3", "BB:03:13:23:33:01", "2.4", 7, -52), Net("N4", "BB:04:14:24:34:01", "2.4", 1, -80) }, "Home", my24.Bssid);
        var b24 = a24.First(x => x.Band == "2.4");
        Check("2.4 GHz current channel", b24.Current?.Channel ?? 0, 6);
        // Of the four other networks on 2.4 GHz, the guest shares the router's address apart from
        // the local bit, so it drops out and three remain: N1, N2 and N3 on channel 7.
        Check("own guest network is not counted against it", b24.Current?.Others.Count ?? 0, 3);
        // Channel 11 is 25 MHz from channel 6, and 2.4 GHz channels spread 22 MHz, so the networks
        // on 6 do not reach it. Channel 7 sits only 20 MHz away, so N3's edge reaches 11, but that
        // weighs less than N4 filling channel 1.
        Check("2.4 GHz best channel", b24.Best?.Channel ?? 0, 11); // clear of channel 6's 22 MHz
        Check("2.4 GHz clearly better", b24.ClearlyBetter, true);
        Check("2.4 GHz current rating", b24.Current?.Rating ?? "", "Crowded");
        // Channel 1 hears N4 at -80 dBm, while channel 6 is 25 MHz away and so does not overlap.
        Check("channel 1 hears only the faint one", b24.All.First(c => c.Channel == 1).Others.Count, 1);
        Check("channel 7 spills onto channel 11", b24.All.First(c => c.Channel == 11).Others.Count, 1); // 4 apart

        // ---------- 5 GHz: block membership and radar twist ----------
        var my5 = Net("Home", "AA:00:00:00:00:02", "5", 44, -55, 80, 42);
        var block5 = new[]
        {
            Net("N5", "CC:01:11:21:31:01", "5", 36, -50, 80, 42), // inside 36–48
            Net("N6", "CC:02:12:22:32:01", "5", 48, -58, 80, 42), // inside 36–48
            Net("N7", "CC:03:13:23:33:01", "5", 100, -60, 80, 106), // different block
        };
        var a5 = Advisor.For(new List<Bss> { my5, block5[0], block5[1], block5[2] }, "Home", my5.Bssid);
        var b5 = a5.First(x => x.Band == "5");
        // The label shows the primary channel, then the 80 MHz block it sits in, worked out from
        // centre channel 42.
        Check("5 GHz current block", b5.Current?.Label ?? "", "44 (36–48, 80 MHz)");
        // N7 sits in the 100–112 block, so only N5 and N6 count against channel 44.
        Check("5 GHz networks sharing the block", b5.Current?.Others.Count ?? 0, 2);
        // Clear radar channels lose the tie, so the adviser prefers 149.
        Check("5 GHz best avoids radar channels on a tie", b5.Best?.Channel ?? 0, 149);
        Check("5 GHz clearly better", b5.ClearlyBetter, true);

        // A router on a quiet channel is left alone.
        var quiet = new List<Bss> { my5, Net("N8", "CC:04:14:24:34:01", "5", 149, -85, 80, 155) };
        var a52 = Advisor.For(quiet, "Home", my5.Bssid);
        var b52 = a52.First(x => x.Band == "5");
        // A single network at -85 dBm in another block is not enough to make moving worthwhile, so
        // the adviser picks the current channel.
        Check("a quiet channel is left alone", b52.Best?.Channel ?? 0, 44);
        Check("nothing clearly better when already clear", b52.ClearlyBetter, false);
        Check("6 GHz not heard", Advisor.For(quiet, "Home", my5.Bssid).First(x => x.Band == "6").Heard, false);

        lines.Add(all ? "ALL PASSED" : "SOME FAILED");
        return (all, lines);
    }
}
