/*
 * Lists the IPv4 default gateways by reading the Windows routing table through GetIpForwardTable.
 * GetGatewayAddress calls it once with no buffer to learn the needed size, allocates that much
 * unmanaged memory, and calls again to fill it. ReadIPForwardTable then copies the row count and
 * every row into managed structs before the memory is freed. Rows whose destination and mask are
 * both zero are default routes, and each one's next hop is yielded as a dotted string. Being an
 * iterator, none of this runs until enumeration begins.
 */
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;

namespace NetCheck
{
    public static class GetGateway
    {
        [ComVisible(false)]
        internal struct IPFORWARDROW
        {
            internal uint dwForwardDest;
            internal uint dwForwardMask;
            internal uint dwForwardPolicy;
            internal uint dwForwardNextHop;
            internal uint dwForwardIfIndex;
            internal uint dwForwardType;
            internal uint dwForwardProto;
            internal uint dwForwardAge;
            internal uint dwForwardNextHopAS;
            internal uint dwForwardMetric1;
            internal uint dwForwardMetric2;
            internal uint dwForwardMetric3;
            internal uint dwForwardMetric4;
            internal uint dwForwardMetric5;
        }

        [ComVisible(false)]
        internal struct IPForwardTable
        {
            public uint Size;

            /// <summary>
            /// The native table holds Size rows, but only one is marshalled here, and
            /// ReadIPForwardTable replaces Table with all of them.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            public IPFORWARDROW[] Table;
        }

        private static IPForwardTable ReadIPForwardTable(System.IntPtr tablePtr)
        {
            var ipForwardTable = (IPForwardTable)Marshal.PtrToStructure(tablePtr, typeof(IPForwardTable));

            var rows = new IPFORWARDROW[ipForwardTable.Size];
            var structSize = Marshal.SizeOf(typeof(IPFORWARDROW));

            // Rows start right after the 4-byte Size field, so row i sits at tablePtr + 4 + i × 56
            // bytes.
            var rowPosition = new System.IntPtr(tablePtr.ToInt64() + Marshal.SizeOf(ipForwardTable.Size));
            for (var i = 0; i < ipForwardTable.Size; i++)
            {
                rows[i] = (IPFORWARDROW)Marshal.PtrToStructure(rowPosition, typeof(IPFORWARDROW));
                rowPosition = new System.IntPtr(rowPosition.ToInt64() + structSize);
            }

            ipForwardTable.Table = rows;
            return ipForwardTable;
        }

        public static IEnumerable<string> GetGatewayAddress()
        {
            var pIpForwardTable = System.IntPtr.Zero;
            var iSize = 0;

            NativeMethods.GetIpForwardTable(pIpForwardTable, ref iSize, true);

            pIpForwardTable = Marshal.AllocHGlobal(iSize);

            // Second call fills the buffer sized by the first; the route table is sorted because
            // the last argument is true. When it fails (the table grew meanwhile) no gateway is
            // returned.
            if (NativeMethods.GetIpForwardTable(pIpForwardTable, ref iSize, true) != 0)
            {
                Marshal.FreeHGlobal(pIpForwardTable);
                yield break;
            }

            var forwardTable = ReadIPForwardTable(pIpForwardTable);

            // The rows are now managed copies, so the buffer is freed before any address is
            // yielded.
            Marshal.FreeHGlobal(pIpForwardTable);

            for (var i = 0; i < forwardTable.Table.Length; i++)
            {
                if (forwardTable.Table[i].dwForwardDest == 0 && forwardTable.Table[i].dwForwardMask == 0)
                {
                    yield return new IPAddress(forwardTable.Table[i].dwForwardNextHop).ToString();
                }
            }
        }
    }
}
