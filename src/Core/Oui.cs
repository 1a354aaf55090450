namespace Airwave.Core;

// Who made a particular Wi-Fi device. The first part of a Wi-Fi network's address says which maker built it;
// the rest says which particular unit. The list ships compressed inside the app and is only read the first
// time somebody asks rather than at start up.
public static class Oui
{
    static Dictionary<string, string> Load()
    {
        // The size given is a starting capacity only; it does not cap the number of entries.
        var map = new Dictionary<string, string>(60000, StringComparer.Ordinal);
        try
        {
            using var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("oui.txt.gz")!;
            using var gz = new System.IO.Compression.GZipStream(s, System.IO.Compression.CompressionMode.Decompress);
            using var r = new StreamReader(gz);
            string? line;
            while ((line = r.ReadLine()) != null)
            {
                var t = line.IndexOf('\t');
                // Lines with no tab, or one at the very start, are skipped. If a prefix turns up
                // twice, the later line wins.
                if (t > 0) map[line[..t]] = line[(t + 1)..];
            }
        }
        catch (Exception e) { Log.Write("Manufacturer list: " + e.Message); }
        return map;
    }

    /// <summary>
    /// Lazy runs Load only once, even when several threads ask at the same time.
    /// </summary>
    static readonly Lazy<Dictionary<string, string>> Blocks = new(Load);

    public static int Count => Blocks.Value.Count;

    public static string Lookup(string mac)
    {
        // Anything shorter than "AA:BB:CC" cannot hold a maker prefix.
        if (mac.Length < 8) return "";
        // Once the colons are gone, 6, 7 and 9 hex digits stand for 24, 28 and 36 bits.
        var hex = Mac.Universal(mac).Replace(":", "");
        // blocks come in 36, 28 and 24 bit sizes, so try the longest first and then the shorter ones
        foreach (var n in new[] { 9, 7, 6 })
            if (hex.Length >= n && Blocks.Value.TryGetValue(hex[..n], out var who)) return who;
        return "";
    }
}
