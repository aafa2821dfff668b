/*
 * Holds boolean input checks that return false rather than throw on bad text. The remote connector
 * check combines the port and host checks, and the host check falls back to the IPv4 check.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Mail;
using Beldanix.Contracts.Models;

namespace Beldanix.Utility
{
    public static class ValidationHelper
    {
        public static bool IsValidHost(string host)
        {
            return Uri.CheckHostName(host) == UriHostNameType.Dns || IsValidIpV4Address(host);
        }

        public static bool IsValidPort(int port)
        {
            // Port 0 is rejected; 1 to 65535 inclusive pass.
            return (port > 0 && port <= 65535);
        }

        public static bool IsValidIpV4Address(string ipAddress)
        {
            if (string.IsNullOrWhiteSpace(ipAddress))
            {
                return false;
            }

            string[] octets = ipAddress.Split('.');

            if (octets.Length != 4)
            {
                return false;
            }
            
            return octets.All(r => byte.TryParse(r, out byte _));
        }

        public static bool IsValidRemoteConnectorConfig(RemoteConnectorAccessInfo remoteConnectorAccessInfo)
        {
            var arePortsValid = IsValidPort(remoteConnectorAccessInfo.AuthenticationEndpointPort)
                                && IsValidPort(remoteConnectorAccessInfo.ConnectorEndpointPort);

            var areHostsValid = IsValidHost(remoteConnectorAccessInfo.AuthenticationEndpointHost)
                                && IsValidHost(remoteConnectorAccessInfo.ConnectorEndpointHost);

            // Both ports and both hosts must pass for the configuration to be valid.
            return arePortsValid && areHostsValid;
        }

        public static bool IsValidEmailAddress(string emailAddress)
        {
            if (string.IsNullOrWhiteSpace(emailAddress))
            {
                return false;
            }

            var trimmedEmailAddress = emailAddress.Trim();

            if (trimmedEmailAddress.EndsWith("."))
            {
                return false;
            }

            try 
            {
                var addr = new MailAddress(emailAddress);
                return addr.Address == trimmedEmailAddress;
            }
            catch
            {
                return false;
            }
        }
    }
}
