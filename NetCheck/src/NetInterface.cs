/*
 * Hands back the machine's network interfaces by passing the system's own list straight through,
 * unfiltered, from an instance method.
 */
using System.Net.NetworkInformation;

namespace NetCheck
{
    public class NetInterface
    {
        /// <summary>
        /// The machine's network interfaces.
        /// </summary>
        public NetworkInterface[] GetNetworkInterfaces()
        {
            return NetworkInterface.GetAllNetworkInterfaces();
        }
    }
}
