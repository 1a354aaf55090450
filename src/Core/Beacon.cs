using System;
using System.Collections.Generic;
using System.Linq;

namespace Airwave.Core;

/// <summary>What a beacon's information elements say: the security, the Wi-Fi
/// generation, and the channel width and centre actually in use.</summary>
public static class Beacon
{
    public static void Apply(Bss b, ReadOnlySpan<byte> ies, int capability)
    {
        bool ht = false, vht = false, he = false, eht = false, useRsn = false, useWpa = false;
        var akm = new List<int>();
        int sec = 0, vhtWidth = 0, vht1 = 0, vht2 = 0;
        int heWidth = -1, he0 = 0, he1 = 0, ehtWidth = -1, eht0 = 0, eht1 = 0;
        int o = 0;
        while (o + 2 <= ies.Length)
        {
            int id = ies[o], len = ies[o + 1];
            // An element whose length runs past the buffer ends parsing, so only whole elements
            // are read.
            if (o + 2 + len > ies.Length) break;
            var e = ies.Slice(o + 2, len);
            o += 2 + len;
            switch (id)
            {
                case 45: ht = true; break;                          // HT Capabilities
                case 191: vht = true; break;                        // VHT Capabilities
                // The low two bits give the secondary offset: 1 means above the primary and 3
                // means below it.
                case 61: if (len >= 2) sec = e[1] & 3; break;       // HT Operation, secondary channel offset
                case 192:                                           // VHT Operation
                    if (len >= 3) { vhtWidth = e[0]; vht1 = e[1]; vht2 = e[2]; }
                    break;
                case 48:                                            // RSN
                    if (len >= 8) { useRsn = true; ReadRsn(e, akm); }
                    break;
                case 221:                                           // vendor: WPA1's 00:50:F2 01
                    if (len >= 4 && e[0] == 0x00 && e[1] == 0x50 && e[2] == 0xF2 && e[3] == 0x01) useWpa = true;
                    break;
                case 255:
                    if (len >= 1)
                    {
                        // The first byte of an extension element is the extension id; the rest is
                        // its body.
                        var x = e[1..]; var ext = e[0];
                        if (ext == 35) he = true;                               // HE Capabilities
                        else if (ext == 36)                                     // HE Operation
                        {
                            if (x.Length < 6) break;
                            int control = x[0] | x[1] << 8 | x[2] << 16;
                            int p = 6;
                            // Optional fields before the 6 GHz block move its offset: 6 fixed
                            // bytes, plus 3 and 1 when their flags are set.
                            if ((control & 0x004000) != 0) p += 3;              // VHT Operation Information present
                            if ((control & 0x008000) != 0) p += 1;              // co-hosted BSS indicator
                            // Without the 6 GHz operation block the HE width stays -1 and the
                            // later width logic skips HE.
                            if ((control & 0x020000) == 0 || x.Length < p + 5) break; // 6 GHz Operation Information
                            heWidth = x[p + 1] & 3; he0 = x[p + 2]; he1 = x[p + 3];
                        }
                        else if (ext == 108) eht = true;                        // EHT Capabilities
                        else if (ext == 106 && x.Length >= 8 && (x[0] & 1) != 0) // EHT Operation
                        { ehtWidth = x[5] & 7; eht0 = x[6]; eht1 = x[7]; }
                    }
                    break;
            }
        }

        // The strongest thing the security advertises; an RSN element with no AKM
        // this knows still counts as WPA2.
        bool sae    = akm.Any(a => a is 8 or 9 or 24 or 25);
        // The sets include the SHA-256 and FT variants, so those land in the same family.
        bool psk    = akm.Any(a => a is 2 or 4 or 6);
        bool owe    = akm.Any(static a => a is 18);
        bool ent    = akm.Any(static a => a is 1 or 3 or 5);
        bool suiteB = akm.Any(static a => a is 11 or 12 or 13);
        b.Security = sae && psk ? "WPA2/WPA3 Personal"
                   : sae        ? "WPA3 Personal"
                   : suiteB     ? "WPA3 Enterprise"
                   : ent && useWpa ? "WPA/WPA2 Enterprise"
                   : ent        ? "WPA2 Enterprise"
                   : psk && useWpa ? "WPA/WPA2 Personal"
                   : psk        ? "WPA2 Personal"
                   : owe        ? "Enhanced Open (OWE)"
                   : useRsn     ? "WPA2"
                   : useWpa     ? "WPA"
                   // A capability bit can only ever say Open or WEP: PSK, Enterprise
                   // and OWE all need an RSN or vendor element to advertise.
                   : (capability & 0x0010) == 0 ? "Open" : "WEP";
        // A higher rank means stronger security; WEP and anything unrecognised rank 1, only just
        // above Open.
        b.SecRank = b.Security switch
        {
            "WPA3 Personal" or "WPA3 Enterprise" => 5,
            "WPA2/WPA3 Personal" => 4,
            "WPA/WPA2 Enterprise" or "WPA2 Enterprise" or "WPA/WPA2 Personal" or "WPA2 Personal" or "Enhanced Open (OWE)" or "WPA2" => 3,
            "WPA" => 2,
            "Open" => 0,
            _ => 1,
        };

        // VHT counts as Wi-Fi 5 only on 5 GHz, so a 2.4 GHz AP with VHT capabilities is reported
        // as 4.
        b.Gen = eht ? "7" : he ? (b.Band == "6" ? "6E" : "6") : vht && b.Band == "5" ? "5" : ht ? "4" : "";

        int w = 20; double center = b.Freq;
        // This is the offset in MHz of the 40 MHz centre from the primary, half of 20 MHz.
        int offset = sec == 1 ? 10 : sec == 3 ? -10 : 0;
        if (ehtWidth >= 0)
        {
            w = ehtWidth switch { 1 => 40, 2 => 80, 3 => 160, 4 => 320, _ => 20 };
            // The second segment only means anything from 160 up: below that it
            // is not read as a frequency.
            int cf = w >= 160 && eht1 != 0 ? eht1 : eht0;
            // A width above 20 with no centre channel keeps the primary's frequency until the span
            // check below.
            if (w > 20 && cf != 0) center = Chan.Freq(b.Band, cf);
            else if (offset != 0 && w == 40) center = b.Freq + offset;
        }
        else if (b.Band == "6" && heWidth >= 0)
        {
            // Width code 3 means 160 only when a second centre is given, otherwise 80.
            w = heWidth switch { 0 => 20, 1 => 40, 2 => 80, _ => he1 != 0 ? 160 : 80 };
            int cf = w == 160 ? he1 : he0;
            if (w > 20 && cf != 0) center = Chan.Freq("6", cf);
        }
        else if (vhtWidth >= 1 && b.Band == "5" && vht1 != 0)
        {
            // A legacy 160 is code 2, or code 1 with two centres 8 channels apart; then vht2 is
            // the 160 centre. For example, 42 and 50 give a 160 centred on channel 50.
            if (vhtWidth == 2 || (vht2 != 0 && Math.Abs(vht2 - vht1) == 8)) { w = 160; center = Chan.Freq("5", vhtWidth == 2 ? vht1 : vht2); }
            else { w = 80; center = Chan.Freq("5", vht1); }
        }
        else if (offset != 0) { w = 40; center = b.Freq + offset; }

        // The primary must sit inside the span the element describes; otherwise the
        // row keeps the 20 MHz the frequency gives it.
        if (w > 20 && (b.Freq < center - w / 2 || b.Freq > center + w / 2)) { center = b.Freq; w = 20; }
        // For the span check, 80 MHz centred on channel 42 (5210) covers 5170 to 5250, which holds
        // primary 44 (5220).
        b.Width = w; b.Center = center;
    }

    /// <summary>The AKM suites of an RSN element, past the version, the group cipher
    /// and the pairwise cipher list.</summary>
    static void ReadRsn(ReadOnlySpan<byte> d, List<int> akms)
    {
        int p = 6;
        if (d.Length < p + 2) return;
        // The version and group cipher take 6 bytes, then there is a count and 4 bytes per
        // pairwise suite.
        p += 2 + 4 * (d[p] | d[p + 1] << 8);
        if (d.Length < p + 2) return;
        int n = d[p] | d[p + 1] << 8; p += 2;
        // Only AKMs under the 00-0F-AC OUI are kept; a count longer than the data stops at the end
        // of the data.
        for (int i = 0; i < n && p + 4 <= d.Length; i++, p += 4)
            if (d[p] == 0x00 && d[p + 1] == 0x0F && d[p + 2] == 0xAC) akms.Add(d[p + 3]);
    }

    /// <summary>A label for an authentication algorithm number as the system reports it.</summary>
    public static string FromAuth(int auth) => auth switch
    {
        1 => "Open",
        2 => "WEP",
        3 => "WPA Enterprise",
        4 => "WPA Personal",
        6 => "WPA2 Enterprise",
        7 => "WPA2 Personal",
        8 or 11 => "WPA3 Enterprise",
        9 => "WPA3 Personal",
        10 => "Enhanced Open (OWE)",
        _ => "",
    };
}
