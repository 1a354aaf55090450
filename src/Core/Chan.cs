/*
 * Converts between MHz and channel numbers for each band, treating 2484 and 5935 as special cases,
 * and marks 5 GHz channels 52 to 144 as Dfs.
 */
namespace Airwave.Core;

/// <summary>Channel and frequency arithmetic for the 2.4, 5 and 6 GHz bands.</summary>
public static class Chan
{
    public static string Band(int mhz) => mhz < 3000 ? "2.4" : mhz >= 5925 ? "6" : "5";
    /// <summary>
    /// Example: 5180 gives (5180 - 5000) / 5 = 36; 5955 is at or above 5925, so it gives (5955 -
    /// 5950) / 5 = 1.
    /// </summary>
    public static int Number(int mhz) => mhz == 2484 ? 14 : mhz < 3000 ? (mhz - 2407) / 5 : mhz < 5925 ? (mhz - 5000) / 5 : mhz == 5935 ? 2 : (mhz - 5950) / 5;
    public static int Freq(string band, int channel) => band == "2.4" ? (channel == 14 ? 2484 : 2407 + 5 * channel)
                                          : band == "5" ? 5000 + 5 * channel : channel == 2 ? 5935 : 5950 + 5 * channel;
    public static bool Dfs(string band, int channel) => band == "5" && channel is >= 52 and <= 144;
}
