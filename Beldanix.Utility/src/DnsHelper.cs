/*
 * Offers DNS lookups that each run the blocking System.Net.Dns call on a thread-pool task and
 * report the outcome as a FluentResults Result. One resolves a given server name to its first IPv4
 * address as text. One returns the host name DNS reports for the local machine. One picks the
 * local machine's first IPv4 address other than 127.0.0.1. The cancellation token is passed only
 * to Task.Run, so it can keep a lookup from starting but cannot interrupt one already running.
 */
using FluentResults;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Beldanix.Utility
{
    public static class DnsHelper
    {
        /// <summary>
        /// Resolve SERVERNAME with DNS
        /// </summary>
        public static Task<Result<string>> ResolveServernameAsync(string servername, IProgress<int> progress = null, CancellationToken cancellationToken = default)
        {
            return Task.Run(() => {
                try
                {
                    // Keeps only IPv4 addresses, in the order DNS returned them; a name resolving
                    // to one IPv6 and one IPv4 address yields just the IPv4 one.
                    var ip = Dns.GetHostEntry(servername).AddressList.Where(x => x.AddressFamily == AddressFamily.InterNetwork).ToList();
                    if (ip.Count > 0) return Result.Ok(ip[0].ToString());
                    // A name that resolves only to IPv6 addresses ends here as a failed Result
                    // rather than an exception.
                    return Result.Fail<string>("Could not resolve servername");
                }
                catch (ArgumentException ex)
                {
                    // ArgumentException covers an unusable name, such as null or an over-long one;
                    // the SocketException branch covers a lookup DNS cannot answer.
                    return Result.Fail<string>($"Could not resolve servername. Failed with ${ex.Message}");
                }
                catch (SocketException ex)
                {
                    return Result.Fail<string>($"Could not resolve servername. Failed with ${ex.Message}");
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Get own Hostname 
        /// </summary>
        public static Task<Result<string>> GetHostnameAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default)
        {
            return Task.Run(() =>
            {
                try
                {
                    // The name comes from the DNS host entry for the machine name, so it can
                    // differ from the bare machine name.
                    var hostname = Dns.GetHostEntry(Environment.MachineName).HostName;
                    return Result.Ok(hostname);
                }
                catch (ArgumentException ex)
                {
                    return Result.Fail<string>($"Could not get hostname. Failed with ${ex.Message}");
                }
                catch (SocketException ex)
                {
                    return Result.Fail<string>($"Could not get hostname. Failed with ${ex.Message}");
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Get own IpAddress 
        /// </summary>
        public static Task<Result<IPAddress>> GetOwnIpAddressAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default)
        {
            return Task.Run(() =>
            {

                var ipAddress = Dns.GetHostEntry(Dns.GetHostName()).AddressList.FirstOrDefault(
                    x => x.AddressFamily == AddressFamily.InterNetwork 
                    && !x.ToString().Equals("127.0.0.1"));

                // Exceptions from this lookup are not caught here and surface through the returned
                // task; only an empty match becomes a failed Result.
                if (ipAddress == null) return Result.Fail<IPAddress>("No IpAddress found for identification at RC");

                return Result.Ok(ipAddress);

            }, cancellationToken);
        }
    }
}
