// STAND-IN: not Crestron's SimplSharp library, which no registry here serves. It holds only what
// SOLNOTEC calls, written from those calls: the MAC address of this machine's network adapter.
using System.Linq;
using System.Net.NetworkInformation;

namespace Crestron.SimplSharp
{
    public static class CrestronEthernetHelper
    {
        public enum ETHERNET_PARAMETER_TO_GET
        {
            GET_MAC_ADDRESS
        }

        /// <summary>
        /// The MAC address of the adapter as hex pairs ("02:fc:00:00:00:01"); adapter 0 is the first
        /// interface that isn't loopback. Empty when there is no such adapter.
        /// </summary>
        public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, short adapter)
        {
            NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Skip(adapter)
                .FirstOrDefault();

            return nic == null ? string.Empty : string.Join(":", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("x2")));
        }
    }
}
