using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;

namespace SWConfigDataSharedLib.Win32
{
    /// <summary>Addresses of this server.</summary>
    public static class IpAddressHelper
    {
        /// <summary>The address the setup stored for this server (HKLM\<see cref="Config.Config.RegistryKeyPath"/>\IPAddress), or null.</summary>
        public static string GetLocalIpAddressFromRegistry()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Config.Config.RegistryKeyPath))
                return key?.GetValue("IPAddress") as string;
        }

        /// <summary>
        /// The local address this server uses to reach the given host (a host name, an address or a URL); loopback when the
        /// host cannot be resolved or reached. No packet is sent: the route is chosen by connecting a UDP socket.
        /// </summary>
        public static IPAddress GetLocalIpAddress(string remote)
        {
            try
            {
                string host = Uri.TryCreate(remote, UriKind.Absolute, out Uri uri) && !string.IsNullOrEmpty(uri.Host) ? uri.Host : remote;
                int port = uri != null && uri.Port > 0 ? uri.Port : 80;
                IPAddress address = IPAddress.TryParse(host, out IPAddress parsed) ? parsed
                    : Dns.GetHostAddresses(host).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                if (address == null)
                    return IPAddress.Loopback;
                using (var socket = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
                {
                    socket.Connect(address, port);
                    return ((IPEndPoint)socket.LocalEndPoint).Address;
                }
            }
            catch (SocketException)
            {
                return IPAddress.Loopback;
            }
        }
    }
}
