using System.Linq;
using System.Net.NetworkInformation;

namespace ELLEVIOUtils
{
    public static class MacAddressHelper
    {
        /// <summary>The address of the first working network adapter that is not loopback, or "" when there is none.</summary>
        public static string GetCurrentDeviceMacAddress()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().ToString())
                .FirstOrDefault(a => a.Length > 0) ?? string.Empty;
        }
    }
}
