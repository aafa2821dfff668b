/*
 * Asks the public checkip service over HTTPS for this machine's public IP address as that service
 * sees it, and returns it as an IPAddress. GetPublicIpAddress first reads the response body as a
 * plain address, then as JSON with an ip field through the nested RestResult. It traces a warning
 * and returns null when the request throws, the status is not successful, or neither parse yields
 * an address.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Net;
using Newtonsoft.Json;
using SWConfigDataSharedLib.Tracing;
using System.Diagnostics;

namespace RenviLix.Server.Connectivity
{
    /// <summary>
    /// Get current public address
    /// </summary>
    public class PublicAddress
    {
        const string _baseAddress = @"https://checkip.amazonaws.com/";

        /// <summary>
        /// Get current public address
        /// </summary>
        public PublicAddress()
        {

        }

        /// <summary>
        /// Get public IP address
        /// </summary>
        /// <returns></returns>
        public async Task<IPAddress> GetPublicIpAddress()
        {
            // A new client is created and disposed on each call; the base address lets the empty
            // relative URI below address the service root.
            using (HttpClient client = new HttpClient() { BaseAddress = new Uri(_baseAddress) })
            {
                HttpResponseMessage response;
                try
                {
                    response = await client.GetAsync("");
                }
                catch (Exception ex)
                {
                    ClassTrace.TraceWarning("GetPublicIpAddress", ex.Message);
                    return null;
                }

                if (response.IsSuccessStatusCode)
                {
                    string result = await response.Content.ReadAsStringAsync();
                    IPAddress ipResult;
                    if (IPAddress.TryParse(result.Replace("\n", "").Replace("\r", ""), out ipResult))
                    {
                        return ipResult;
                    }
                    else
                    {
                        var restResult = JsonConvert.DeserializeObject<RestResult>(result);
                        if (restResult != null && IPAddress.TryParse(restResult.ip, out ipResult))
                        {
                            return ipResult;
                        }
                        else
                        {
                            ClassTrace.TraceWarning("GetPublicIpAddress", "Result does not contain ip address");
                            ClassTrace.WriteBlock(TraceLevel.Warning, result);
                        }
                    }

                }

                // Reached both for an unsuccessful status and for a successful response without a
                // usable address, so the status code is logged in either case.
                ClassTrace.TraceWarning("GetPublicIpAddress", string.Format("Result: {0}", response.StatusCode));
                return null;

            }

        }


        static STraceInfo ClassTrace = new STraceInfo(TraceModules.Helper, typeof(PublicAddress));

        class RestResult
        {
            public string ip { get; set; }

        }
    }
}
