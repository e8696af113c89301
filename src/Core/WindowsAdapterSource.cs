/*
 * Reads the system interface table through the IP Helper API into AdapterInfo records and finds
 * which interface index routes to a fixed public address. The list and the index have the shapes
 * that AdapterSelector.Resolve takes as its inputs. The class holds no state, so the two methods
 * can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using WelbeZo.Core.Interop;

namespace WelbeZo.Core;

/// <summary>Implementace nad IP Helper API – čtení tabulky rozhraní a volba rozhraní do internetu.</summary>
public sealed class WindowsAdapterSource : IAdapterSource
{
    private const uint IfTypeSoftwareLoopback = 24;
    private const byte FlagHardware = 1;
    private const byte FlagFilter = 2;

    public IReadOnlyList<AdapterInfo> ReadAll()
    {
        var result = new List<AdapterInfo>();
        // A nonzero status or a null table gives an empty list, not an exception.
        if (IpHelper.GetIfTable2(out IntPtr table) != 0 || table == IntPtr.Zero) return result;
        try
        {
            int n = Marshal.ReadInt32(table);
            int rowSize = Marshal.SizeOf<MibIfRow2>();
            for (int i = 0; i < n; i++)
            {
                // The table's first four bytes hold the row count, and rows start at byte offset
                // 8, each rowSize bytes apart.
                var row = Marshal.PtrToStructure<MibIfRow2>(table + 8 + i * rowSize);
                if ((row.InterfaceAndOperStatusFlags & FlagFilter) != 0 || row.Type == IfTypeSoftwareLoopback)
                    continue;                                        // vyfiltruj filtry a loopback
                // Rows with the hardware flag count as physical, and only an OperStatus of 1
                // counts as up.
                result.Add(new AdapterInfo(
                    Luid: row.InterfaceLuid,
                    Index: row.InterfaceIndex,
                    Id: row.InterfaceGuid.ToString("D"),
                    Name: row.Alias,
                    Description: row.Description,
                    IsPhysical: (row.InterfaceAndOperStatusFlags & FlagHardware) != 0,
                    IsUp: row.OperStatus == 1u,
                    ReceivedBytes: row.InOctets,
                    SentBytes: row.OutOctets));
            }
        }
        finally
        {
            // The table is freed even if marshalling a row throws.
            IpHelper.FreeMibTable(table);
        }
        return result;
    }

    /// <summary>
    /// Index rozhraní, přes které Windows komunikuje s internetem. Bez rozhraní vrací null.
    /// </summary>
    public uint? GetInternetInterfaceIndex()
    {
        // IPv4 is tried first; null is returned only if both the IPv4 and the IPv6 lookups fail.
        uint idx;
        // sockaddr_in: AF_INET, 1.1.1.1
        if (IpHelper.GetBestInterfaceEx(new byte[] { 2, 0, 0, 0, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0, 0 }, out idx) == 0) return idx;

        // sockaddr_in6: AF_INET6, 2606:4700:4700::1111
        var v6 = new byte[28];
        v6[0] = 23;
        // The address bytes go in at offset 8 of the 28-byte buffer, and every other byte except
        // the first stays zero.
        new byte[] { 0x26, 0x06, 0x47, 0x00, 0x47, 0x00, 0, 0, 0, 0, 0, 0, 0, 0, 0x11, 0x11 }.CopyTo(v6, 8);
        if (IpHelper.GetBestInterfaceEx(v6, out idx) == 0) return idx;

        return null;
    }
}
