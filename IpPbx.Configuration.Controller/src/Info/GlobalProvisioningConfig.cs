/*
 * Keeps the default SIP realm and an internal number length, both set once by the constructor.
 */
using System;

namespace IpPbx.Configuration.Controller.Info
{
    public class GlobalProvisioningConfig
    {
        public GlobalProvisioningConfig(string firstInternal, string lastInternal, string defaultSipRealm)
        {
            DefaultSipRealm = defaultSipRealm;

            int firstLength = string.IsNullOrEmpty(firstInternal) ? 0 : firstInternal.Length;
            int lastLength = string.IsNullOrEmpty(lastInternal) ? 0 : lastInternal.Length;
            // The longer string wins, and null or empty counts as 0: "100" and "1999" give 4, and
            // two nulls give 0.
            InternalNumberLength = Math.Max(lastLength, firstLength);
        }

        public string DefaultSipRealm { get; private set; }

        public int InternalNumberLength { get; private set; }
    }
}
