/*
 * Reads the IPv4 TCP connection table, with the owning process of each row, through iphlpapi's
 * GetExtendedTcpTable. Only established connections are returned. Any failure throws; the session
 * probe reports that as a failed probe.
 */
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;

namespace ELTEVEX.RemoteSupport;

internal static class Native
{
    private const int AfInet = 2;
    private const int TcpTableOwnerPidAll = 5;
    private const uint MibTcpStateEstablished = 5;
    private const uint ErrorInsufficientBuffer = 122;

    public sealed record TcpConnection(IPAddress RemoteAddress, int RemotePort, int OwningPid);

    [StructLayout(LayoutKind.Sequential)]
    private struct MibTcpRowOwnerPid
    {
        public uint State;
        public uint LocalAddr;
        public uint LocalPort;
        public uint RemoteAddr;
        public uint RemotePort;
        public uint OwningPid;
    }

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int pdwSize, bool bOrder,
        int ulAf, int tableClass, uint reserved);

    public static List<TcpConnection> GetEstablishedTcpConnections()
    {
        // The first call learns the size; the table can grow before the next, which then asks again.
        int size = 0;
        while (true)
        {
            IntPtr buffer = Marshal.AllocHGlobal(Math.Max(size, 4));
            try
            {
                uint rc = GetExtendedTcpTable(buffer, ref size, false, AfInet, TcpTableOwnerPidAll, 0);
                if (rc == 0)
                {
                    return ReadTable(buffer);
                }
                if (rc != ErrorInsufficientBuffer)
                {
                    throw new Win32Exception((int)rc, $"GetExtendedTcpTable failed ({rc})");
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }

    private static List<TcpConnection> ReadTable(IntPtr table)
    {
        var result = new List<TcpConnection>();
        int count = Marshal.ReadInt32(table);
        int rowSize = Marshal.SizeOf<MibTcpRowOwnerPid>();
        for (int i = 0; i < count; i++)
        {
            var row = Marshal.PtrToStructure<MibTcpRowOwnerPid>(table + 4 + i * rowSize);
            if (row.State != MibTcpStateEstablished)
            {
                continue;
            }
            result.Add(new TcpConnection(new IPAddress(row.RemoteAddr), Port(row.RemotePort), (int)row.OwningPid));
        }
        return result;
    }

    /// <summary>The port sits in network byte order in the low 16 bits.</summary>
    private static int Port(uint value) => (int)(((value & 0xFF) << 8) | ((value >> 8) & 0xFF));
}
