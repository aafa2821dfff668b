using System;
using System.Collections.Generic;
using IpPbx.LORVENIA.Provisioning.Model;
using SipCredentialsLorvenia = IpPbx.LORVENIA.Provisioning.Model.SipCredentialsConfiguration;

namespace RenviLix.RestServices
{
    /// <summary>
    /// A simple in-memory cache for SIP credentials.
    /// </summary>
    public sealed class SipCredentialLorveniaCache
    {
        /// <summary>
        /// Keys are stored lower-cased with the invariant culture, so lookups by hardware ID ignore
        /// case. The dictionary itself has no locking.
        /// </summary>
        private readonly Dictionary<string, SipCredentialsLorvenia> sipCredentialsDict = new Dictionary<string, SipCredentialsLorvenia>();

        
        /// <summary>
        /// Lazy defaults to thread-safe initialization, so only one cache instance is ever created
        /// even under concurrent first access.
        /// </summary>
        private static readonly Lazy<SipCredentialLorveniaCache> lazyInit = new Lazy<SipCredentialLorveniaCache>(() => { return new SipCredentialLorveniaCache(); });

        public static SipCredentialLorveniaCache Instance
        {
            get
            {
                return lazyInit.Value;
            }
        }

        /// <summary>
        /// Adds or replaces SIP credentials
        /// </summary>
        /// <param name="hardwareId">The hardware ID of the device</param>
        /// <param name="sipConfiguration">The SIP configuration to cache</param>
        public void AddOrReplaceSipCredentials(string hardwareId, SipCredentialsLorvenia sipConfiguration)
        {
            // A null hardware ID throws here, unlike RemoveSipCredentials, which returns false for
            // null or empty.
            sipCredentialsDict[hardwareId.ToLowerInvariant()] = sipConfiguration;
        }
        
        /// <summary>
        /// Tries to receive cached SIP credentials
        /// </summary>
        /// <param name="hardwareId">The keypad's hardware id</param>
        /// <param name="sipConfiguration">Outputs the configuration, in case the device is already contained in cache, otherwise it's set to null.</param>
        /// <returns>True, if sip configuration is found in cache, otherwise false.</returns>
        public bool TryGetSipCredentials(string hardwareId, out SipCredentialsLorvenia sipConfiguration)
        {
            // A null hardware ID throws here as well; on a miss the out value is null.
            return sipCredentialsDict.TryGetValue(hardwareId.ToLowerInvariant(), out sipConfiguration);
        }

        /// <summary>
        /// Removes the SIP credentials for a given hardware id.
        /// </summary>
        /// <param name="hardwareId">The hardware id</param>
        /// <returns>True when the hardware id was found and removed, false otherwise.</returns>
        public bool RemoveSipCredentials(string hardwareId)
        {
            // Null or empty IDs are reported as not found instead of reaching ToLowerInvariant.
            if (string.IsNullOrEmpty(hardwareId))
            {
                return false;
            }

            return sipCredentialsDict.Remove(hardwareId.ToLowerInvariant());
        }
    }
}
