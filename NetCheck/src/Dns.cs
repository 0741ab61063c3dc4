/*
 * Reports whether a host name resolves to at least one address, treating a lookup that throws
 * SocketException as unresolvable.
 */
using System.Net;
using System.Net.Sockets;

namespace NetCheck
{
    public static class Dns
    {
        public static bool DnsCheck(string hostName)
        {
            try
            {
                var hostEntry = System.Net.Dns.GetHostEntry(hostName);
                if (hostEntry.AddressList.Length > 0)
                    return true;
            }
            catch (SocketException)
            {
            }

            return false;
        }
    }
}
