using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace FentaVan.RDS.Utils.Network
{
    public static class NetworkInfo
    {
        /// <summary>
        /// The host name under which clients reach this server. Both strings name appSettings keys:
        /// the host name setting wins; else the first IPv4 address of the adapter that the adapter
        /// setting names; else the machine's name, with its domain when checkWorkGroup is set.
        /// </summary>
        public static string ServerHostname(bool checkWorkGroup, string defaultAdapterXpath, string defaultHostnameXpath)
        {
            var hostname = ConfigurationManager.AppSettings[defaultHostnameXpath];
            if (!string.IsNullOrWhiteSpace(hostname))
            {
                return hostname.Trim();
            }

            var adapterName = ConfigurationManager.AppSettings[defaultAdapterXpath];
            if (!string.IsNullOrWhiteSpace(adapterName))
            {
                var address = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(adapter => adapter.Name == adapterName.Trim())
                    .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
                    .FirstOrDefault(unicast => unicast.Address.AddressFamily == AddressFamily.InterNetwork);
                if (address != null)
                {
                    return address.Address.ToString();
                }
            }

            var machineName = Dns.GetHostName();
            var domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            if (checkWorkGroup && !string.IsNullOrEmpty(domainName))
            {
                return machineName + "." + domainName;
            }
            return machineName;
        }
    }
}
