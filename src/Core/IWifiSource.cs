/*
 * Contract for a Wi-Fi data source keyed by adapter id, plus the Problem codes it reports.
 */
using System.Collections.Generic;

namespace Airwave.Core;

public interface IWifiSource
{
    bool Simulated { get; }

    (List<Adapter> adapters, string problem) Adapters();
    void RequestScan(string adapterId);
    ScanResult Read(string adapterId);
    Link Current(string adapterId);
}

public static class Problem
{
    /// <summary>
    /// None is the empty string, so callers treat any non-empty problem as failure.
    /// </summary>
    public const string None = "";
    public const string NoService = "service";
    public const string NoAdapter = "adapter";
    public const string Location = "location";
    public const string Other = "other";
}
