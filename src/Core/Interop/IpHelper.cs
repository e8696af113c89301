/*
 * Declares the native IP Helper calls and the row layout used to read Windows network interfaces.
 * GetIfTable2 hands back a pointer to an OS-allocated table of rows shaped like MibIfRow2, and
 * that memory must be released with FreeMibTable once the rows have been read. GetBestInterfaceEx
 * asks the routing table which interface index would carry traffic to a given address. The byte
 * counters in each row are cumulative totals, so a rate needs two reads subtracted.
 */
using System;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace WelbeZo.Core.Interop
{
    /// <summary>
    /// P/Invoke entry points for GetIfTable2 / FreeMibTable / GetBestInterfaceEx,
    /// plus the MIB_IF_ROW2 layout.
    /// </summary>
    internal static class IpHelper
    {
        /// <summary>
        /// Returns a Win32 error code, zero on success; only then is table valid, and the caller
        /// owns it until FreeMibTable.
        /// </summary>
        [DllImport("iphlpapi.dll")]
        internal static extern int GetIfTable2(out IntPtr table);

        [DllImport("iphlpapi.dll")]
        internal static extern void FreeMibTable(IntPtr memory);

        /// <summary>
        /// destAddr is a raw socket address buffer; bestIfIndex means something only when the call
        /// returns zero.
        /// </summary>
        [DllImport("iphlpapi.dll")]
        internal static extern int GetBestInterfaceEx(byte[] destAddr, out uint bestIfIndex);
    }

    /// <summary>
    /// Sequential layout makes field order and sizes define every offset, so inserting, removing or
    /// retyping a field shifts all later fields when a native row is marshaled.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct MibIfRow2
    {
        public ulong InterfaceLuid;
        public uint InterfaceIndex;
        public Guid InterfaceGuid;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)] public string Alias;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)] public string Description;
        public uint PhysicalAddressLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] PhysicalAddress;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] PermanentPhysicalAddress;
        public uint Mtu;
        public uint Type;                 // ifType — raw IANA value
        public uint TunnelType;           // raw value
        public uint MediaType;
        public uint PhysicalMediumType;
        public uint AccessType;
        public uint DirectionType;
        public byte InterfaceAndOperStatusFlags;
        public uint OperStatus;
        public uint AdminStatus;
        public uint MediaConnectState;
        public Guid NetworkGuid;
        public uint ConnectionType;
        public ulong TransmitLinkSpeed;
        public ulong ReceiveLinkSpeed;

        // Counters.
        public ulong InOctets;
        public ulong InUcastPkts;
        public ulong InNUcastPkts;
        public ulong InDiscards;
        public ulong InErrors;
        public ulong InUnknownProtos;
        public ulong InUcastOctets;
        public ulong InMulticastOctets;
        public ulong InBroadcastOctets;
        public ulong OutOctets;
        public ulong OutUcastPkts;
        public ulong OutNUcastPkts;
        public ulong OutDiscards;
        public ulong OutErrors;
        public ulong OutUcastOctets;
        public ulong OutMulticastOctets;
        public ulong OutBroadcastOctets;
        public ulong OutQLen;
    }
}
