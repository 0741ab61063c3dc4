using System;
using System.Runtime.InteropServices;

namespace NetCheck
{
    internal static class NativeMethods
    {
        /// <summary>
        /// Windows' route table call; fills a MIB_IPFORWARDTABLE, or answers
        /// ERROR_INSUFFICIENT_BUFFER with the size it needs in pdwSize.
        /// </summary>
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        internal static extern int GetIpForwardTable(IntPtr pIpForwardTable, ref int pdwSize, bool bOrder);
    }
}
