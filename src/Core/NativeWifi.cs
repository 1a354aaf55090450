/*
 * Reads Wi-Fi adapters, scan lists and the current connection from the Windows Native Wifi API as
 * the non-simulated IWifiSource. Every public method locks _gate and opens the one shared client
 * handle lazily through Open. When a call reports an invalid handle or a stopped service, Reset
 * drops the handle so the next call opens a new one. Read parses each raw network entry by fixed
 * byte offsets and caches the list in _last. Current reuses that cache for channel, band, width,
 * security and generation, so it only gets those after a Read has listed the connected BSSID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Airwave.Core;

// The Native Wifi client API, wlanapi.dll. It ships with Windows: no extra install.
public sealed class NativeWifi : IWifiSource
{
    public bool Simulated => false;

    private const int ErrorAccessDenied = 5;
    private const int ErrorInvalidHandle = 6;
    private const int ErrorServiceNotActive = 1062;

    /// <summary>
    /// Zero means no open handle; Open sets it and Reset clears it, always under _gate.
    /// </summary>
    private nint _handle;
    private readonly object _gate = new();
    /// <summary>
    /// Networks from the last successful Read of any adapter; starts empty, so Current before any
    /// Read finds no match.
    /// </summary>
    private List<Bss> _last = new();

    [DllImport("wlanapi.dll")]
    private static extern int WlanOpenHandle(uint version, nint reserved, out uint negotiated, out nint handle);

    [DllImport("wlanapi.dll")] private static extern int WlanCloseHandle(nint handle, nint reserved);
    [DllImport("wlanapi.dll")] private static extern int WlanEnumInterfaces(nint handle, nint reserved, out nint list);
    [DllImport("wlanapi.dll")] private static extern int WlanScan(nint handle, ref Guid iface, nint ssid, nint ie, nint reserved);

    [DllImport("wlanapi.dll")] private static extern int WlanGetNetworkBssList(
        nint handle,
        ref Guid iface,
        nint ssid,
        int bssType,
        [MarshalAs(UnmanagedType.Bool)] bool security,
        nint reserved,
        out nint list);

    [DllImport("wlanapi.dll")] private static extern int WlanQueryInterface(
        nint handle,
        ref Guid iface,
        int opCode,
        nint reserved,
        out int size,
        out nint data,
        out int type);

    [DllImport("wlanapi.dll")] private static extern void WlanFreeMemory(nint memory);

    private const int OpCurrentConnection = 7;
    private const int OpRssi = 0x10000102;

    /// <summary>
    /// Returns the empty string when a handle is already open or opens now, otherwise a Problem
    /// code; a stopped service or a wlanapi.dll that cannot be loaded both give NoService.
    /// </summary>
    private string Open()
    {
        if (_handle != 0)
        {
            return "";
        }

        try
        {
            // Asks for client version 2; the negotiated version is discarded.
            var result = WlanOpenHandle(2, 0, out _, out _handle);
            if (result == 0)
            {
                return "";
            }

            // A failed open may still have written the out handle, so zero it to keep the rule
            // that nonzero means open.
            _handle = 0;
            return result == ErrorServiceNotActive ? Problem.NoService : Problem.Other;
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            return Problem.NoService;
        }
    }

    private const int BssEntrySize = 360;

    // InterfaceGuid 16, InterfaceDescription 512 (WCHAR[256]), state 4.
    private const int InterfaceInfoSize = 532;

    /// <summary>
    /// Only handle-lost and service-stopped errors discard the handle; other errors keep it for the
    /// next call.
    /// </summary>
    private void Reset(int result)
    {
        if (result is ErrorInvalidHandle or ErrorServiceNotActive)
        {
            if (_handle != 0)
            {
                WlanCloseHandle(_handle, 0);
            }

            _handle = 0;
        }
    }

    public (List<Adapter> adapters, string problem) Adapters()
    {
        lock (_gate)
        {
            var adapters = new List<Adapter>();
            if (Open() is { Length: > 0 } opened)
            {
                return (adapters, opened);
            }

            var result = WlanEnumInterfaces(_handle, 0, out var list);
            if (result != 0)
            {
                Reset(result);
                return (adapters, result == ErrorServiceNotActive ? Problem.NoService : Problem.Other);
            }

            try
            {
                // The count is at offset 0 and entries start 8 bytes in, InterfaceInfoSize apart;
                // the entry at index 2 starts at list + 8 + 2 * 532 = list + 1072.
                var count = Marshal.ReadInt32(list);
                for (var index = 0; index < count; index++)
                {
                    var entry = list + 8 + index * InterfaceInfoSize;
                    var guid = Marshal.PtrToStructure<Guid>(entry);
                    var name = Marshal.PtrToStringUni(entry + 16) ?? "";
                    // State value 1 is taken as connected; any other value is reported as not
                    // connected.
                    var state = Marshal.ReadInt32(entry + 16 + 512);

                    adapters.Add(new Adapter { Id = guid.ToString(), Name = name, Connected = state == 1 });
                }
            }
            finally
            {
                // Freed even when parsing throws, so the native list never leaks.
                WlanFreeMemory(list);
            }

            // A successful enumeration with zero interfaces is reported as NoAdapter.
            return (adapters, adapters.Count == 0 ? Problem.NoAdapter : "");
        }
    }

    public void RequestScan(string adapterId)
    {
        lock (_gate)
        {
            // The scan is fire-and-forget: an open problem or a bad id just returns, and results
            // are collected later through Read.
            if (Open() is not "" || !Guid.TryParse(adapterId, out var guid))
            {
                return;
            }

            // The scan status only decides whether the handle must be dropped.
            Reset(WlanScan(_handle, ref guid, 0, 0, 0));
        }
    }

    public ScanResult Read(string adapterId)
    {
        lock (_gate)
        {
            var result = new ScanResult();
            if (Open() is { Length: > 0 } opened)
            {
                result.Problem = opened;
                return result;
            }

            if (!Guid.TryParse(adapterId, out var guid))
            {
                result.Problem = Problem.NoAdapter;
                return result;
            }

            var status = WlanGetNetworkBssList(_handle, ref guid, 0, 3, false, 0, out var list);
            if (status != 0)
            {
                Reset(status);
                // Access denied maps to Location, and it gets no Detail text; other errors carry
                // the numeric status in Detail.
                result.Problem = status switch
                {
                    ErrorServiceNotActive => Problem.NoService,
                    ErrorAccessDenied => Problem.Location,
                    _ => Problem.Other,
                };

                result.Detail = status == ErrorAccessDenied
                    ? ""
                    : $"Windows could not read the network list (error {status}). Wi-Fi may be switched off.";
                return result;
            }

            try
            {
                // In this list the count sits at offset 4, not 0 as in the interface list; entries
                // start at 8 and are BssEntrySize apart.
                var count = Marshal.ReadInt32(list + 4);
                for (var index = 0; index < count; index++)
                {
                    try
                    {
                        result.Networks.Add(Entry(list + 8 + index * BssEntrySize));
                    }
                    catch (Exception exception)
                    {
                        // One bad row must not cost the rest of the survey.
                        Log.Write("Network entry skipped: " + exception.Message);
                    }
                }
            }
            finally
            {
                WlanFreeMemory(list);
            }

            // The cache is replaced only on success, so a failed Read leaves the previous list for
            // Current.
            _last = result.Networks;
            return result;
        }
    }

    /// <summary>
    /// Builds one Bss from a raw entry at fixed offsets; Read catches anything it throws and skips
    /// that entry.
    /// </summary>
    private static Bss Entry(nint entry)
    {
        // The length is clamped to 0..32 so a bad length field cannot make the copy run past the
        // SSID field.
        var length = Math.Clamp(Marshal.ReadInt32(entry), 0, 32);
        var ssidBytes = new byte[length];
        Marshal.Copy(entry + 4, ssidBytes, 0, length);

        var bssidBytes = new byte[6];
        Marshal.Copy(entry + 40, bssidBytes, 0, 6);

        // The frequency is read unsigned in kHz and divided down to MHz: 2437000 becomes 2437.
        var mhz = (int)((uint)Marshal.ReadInt32(entry + 92) / 1000);

        var bss = new Bss
        {
            Ssid = ssidBytes.All(value => value == 0) ? "" : Encoding.UTF8.GetString(ssidBytes),
            Bssid = Mac.Format(bssidBytes),
            Rssi = Marshal.ReadInt32(entry + 56),
            Quality = Marshal.ReadInt32(entry + 60),

            Freq = mhz,
            Band = Chan.Band(mhz),
            Channel = Chan.Number(mhz),
            Center = mhz,
        };

        var capability = (ushort)Marshal.ReadInt16(entry + 88);
        // The element offset is relative to the entry start, and the size is clamped to 0..8192
        // before copying.
        var ieOffset = Marshal.ReadInt32(entry + 352);
        var ieSize = Math.Clamp(Marshal.ReadInt32(entry + 356), 0, 8192);

        var ies = new byte[ieSize];
        if (ies.Length > 0)
        {
            Marshal.Copy(entry + ieOffset, ies, 0, ies.Length);
        }

        // Beacon.Apply receives the raw information elements and capability bits to fill further
        // fields of bss.
        Beacon.Apply(bss, ies, capability);

        bss.Maker = Oui.Lookup(bss.Bssid);
        return bss;
    }

    public Link Current(string adapterId)
    {
        lock (_gate)
        {
            var link = new Link();
            // On any failure the caller gets the freshly constructed Link with nothing filled in
            // from the driver.
            if (Open() is not "" || !Guid.TryParse(adapterId, out var guid))
            {
                return link;
            }

            var result = WlanQueryInterface(_handle, ref guid, OpCurrentConnection, 0, out var size, out var data, out var _);
            if (result != 0)
            {
                Reset(result);
                return link;
            }

            int auth;
            try
            {
                // Offsets up to 596 + 4 = 600 are read below, so buffers under 604 bytes are
                // rejected; state 1 means connected.
                if (size < 604 || Marshal.ReadInt32(data) != 1)  // wlan_interface_state_connected
                {
                    return link;
                }

                var ssidLength = Math.Clamp(Marshal.ReadInt32(data + 520), 0, 32);
                var ssid = new byte[ssidLength];
                Marshal.Copy(data + 524, ssid, 0, ssidLength);

                var bssid = new byte[6];
                Marshal.Copy(data + 560, bssid, 0, 6);

                link.Connected = true;
                link.Ssid = Encoding.UTF8.GetString(ssid);
                link.Bssid = Mac.Format(bssid);

                link.Quality = Marshal.ReadInt32(data + 576);   // signal_quality, 0 to 100
                link.RxKbps = Marshal.ReadInt32(data + 580);
                link.TxKbps = Marshal.ReadInt32(data + 584);

                // Auth is copied out before the buffer is freed, for the security fallback below.
                auth = Marshal.ReadInt32(data + 596);
            }
            finally
            {
                WlanFreeMemory(data);
            }

            // An estimate from the quality, so a 0% link reads -100.
            link.Rssi = link.Quality / 2 - 100;

            // The dBm figure proper, from wlan_intf_opcode_rssi, when the driver reports one.
            if (WlanQueryInterface(_handle, ref guid, OpRssi, 0, out var rssiSize, out var rssi, out var _) == 0)
            {
                // A reading replaces the estimate only when at least 4 bytes came back and the
                // value is strictly between -120 and 0; -65 is used, while 0 keeps the estimate.
                if (rssiSize >= 4)
                {
                    var value = Marshal.ReadInt32(rssi);
                    if (value is < 0 and > -120)
                    {
                        link.Rssi = value;
                    }
                }

                // Freed only when the query succeeded, as only then was memory returned.
                WlanFreeMemory(rssi);
            }

            // Channel, width and generation are only carried in the scan list, so look this
            // network up there rather than issue a second lot of queries.
            var match = _last.FirstOrDefault(b => b.Bssid == link.Bssid);
            // Matching is on the formatted BSSID string; with no match these fields stay as the
            // new Link left them.
            if (match is not null)
            {
                link.Channel = match.Channel;
                link.Band = match.Band;
                link.Freq = match.Freq;
                link.Width = match.Width;
                link.Security = match.Security;
                link.Gen = match.Gen;
            }

            // Falls back to the connection's auth value when the scan entry gave no security or
            // there was no match.
            if (link.Security == "")
            {
                link.Security = Beacon.FromAuth(auth);
            }

            link.Maker = Oui.Lookup(link.Bssid);
            return link;
        }
    }
}
