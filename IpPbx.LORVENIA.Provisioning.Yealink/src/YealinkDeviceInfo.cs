namespace IpPbx.LORVENIA.Provisioning.Yealink
{
    using IpPbx.LORVENIA.Provisioning.Model;

    /// <summary>
    /// Class to store extended information about device which may by usefull for configuration
    /// </summary>
    public class YealinkDeviceInfo : VendorDeviceInfo
    {
        /// <summary>
        /// Gets or sets the number supported speed dial keys on device SpeedDialShortCuts
        /// </summary>
        public int SpeedDialShortCuts { get; set; } = 9; // Default is 9 Shortcuts

        /// <summary>
        /// Gets or sets the number of supported extensions in a cascade
        /// </summary>
        public int SupportedExtensions { get; set; }

        /// <summary>
        /// Gets a value indicating whether the pc-port can be disabled.
        /// </summary>
        public bool EnablePcPort { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether enable the headset noise protection feature.
        /// </summary>
        public bool DisableEarProtection { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the Device supports Phone locks with pin code
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance has phone lock feature; otherwise, <c>false</c>.
        /// </value>
        public bool HasPhoneLockFeature { get; set; }
    }
}
