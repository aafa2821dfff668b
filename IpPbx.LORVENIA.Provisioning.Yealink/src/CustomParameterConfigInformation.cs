/*
 * Holds one boundary block of a custom parameter config. It keeps the header line that opened the
 * block, the hardware limit (models or device MAC addresses), the mode, and the key/value
 * parameters that follow the header. SetBoundaryInformation parses the header first. SetParameter
 * is then called once for each following line to fill the dictionary. NormalizeMacAdresses turns
 * the device list into colon-separated MAC form.
 */
namespace IpPbx.LORVENIA.Provisioning.Yealink
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Represents the custom parameter configuration information
    /// </summary>
    public class CustomParameterConfigInformation
    {
        /// <summary>
        /// Until SetBoundaryInformation runs, mode and hardware limit are None and all collections
        /// are empty but not null.
        /// </summary>
        public CustomParameterConfigInformation() 
        {
            this.originalHeaderLine = string.Empty;
            this.boundaryHardwareInformation = BoundaryHardwareInformation.None;
            this.boundaryMode = BoundaryMode.None;
            this.deviceList = new List<string>();
            this.modelList = new List<string>();
            this.parameter = new Dictionary<string, string>();
        }

        /// <summary>
        /// Lists and dictionary are copied into new instances, so a copy can lose parameters
        /// without changing the source block.
        /// </summary>
        public CustomParameterConfigInformation(CustomParameterConfigInformation customParameterConfigInformation) 
        {
            this.originalHeaderLine = customParameterConfigInformation.originalHeaderLine;
            this.boundaryHardwareInformation = customParameterConfigInformation.boundaryHardwareInformation;
            this.boundaryMode = customParameterConfigInformation.boundaryMode;
            this.deviceList = new List<string>(customParameterConfigInformation.deviceList);
            this.modelList = new List<string>(customParameterConfigInformation.modelList);
            this.parameter = new Dictionary<string, string>(customParameterConfigInformation.parameter);
        }

        /// <summary>
        /// The original header line
        /// </summary>
        public string originalHeaderLine;

        /// <summary>
        /// The parameter list
        /// </summary>
        public IDictionary<string, string> parameter;

        /// <summary>
        /// Gets the boundary hardware information.
        /// </summary>
        /// <value>
        /// The boundary hardware information.
        /// </value>
        public BoundaryHardwareInformation boundaryHardwareInformation { get; private set; }

        /// <summary>
        /// Gets the boundary mode.
        /// </summary>
        /// <value>
        /// The boundary mode.
        /// </value>
        public BoundaryMode boundaryMode { get; private set; }

        /// <summary>
        /// Gets the device list.
        /// </summary>
        /// <value>
        /// The device list.
        /// </value>
        public List<string> deviceList { get; private set; }

        /// <summary>
        /// Gets the model list.
        /// </summary>
        /// <value>
        /// The model list.
        /// </value>
        public List<string> modelList { get; private set; }

        /// <summary>
        /// Sets the boundary information.
        /// </summary>
        /// <param name="configLine">The configuration line.</param>
        public void SetBoundaryInformation(string configLine)
        {
            // The raw header is kept before lower-casing, so it can be shown as written.
            this.originalHeaderLine = configLine;

            // All matching below runs on the lower-cased text, so "Mode:Overwrite" and "MODELS"
            // are found too, and list entries come out lower-case.
            configLine = configLine.ToLower().Trim();

            // Any header without "mode:overwrite" counts as Default mode.
            if (configLine.Contains("mode:overwrite"))
            {
                this.boundaryMode = BoundaryMode.Overwrite;
            }
            else
            {
                this.boundaryMode = BoundaryMode.Default;
            }

            // Models win over devices: when a header names both, only the model list is read and
            // the method returns early.
            if (configLine.Contains("models"))
            {
                this.boundaryHardwareInformation = BoundaryHardwareInformation.Models;
                // The list is everything after the last colon. For example, "models: T46S,
                // SIP-T48S," gives " t46s", " sip-t48s" and an empty entry.
                this.modelList = configLine.Substring(configLine.LastIndexOf(":") + 1).Split(',').ToList();
                for (int i = 0; i <= this.modelList.Count() - 1; i++)
                {
                    // Blank entries are removed and the index is stepped back, so the element that
                    // moved into slot i is checked next.
                    if (string.IsNullOrWhiteSpace(this.modelList[i]))
                    {
                        this.modelList.RemoveAt(i);
                        i--;
                    }
                    else
                    {
                        this.modelList[i] = this.modelList[i].Trim();
                        // A "sip" prefix is cut up to the first hyphen, so "sip-t48s" becomes
                        // "t48s". An entry that starts with "sip" but has no hyphen stays whole,
                        // because IndexOf returns -1 and Substring(0) keeps it unchanged.
                        if (this.modelList[i].StartsWith("sip", StringComparison.OrdinalIgnoreCase))
                        {
                            // remove "SIP-" in the encoded models e.g. SIP-T46s
                            this.modelList[i] = this.modelList[i].Substring(this.modelList[i].IndexOf("-", StringComparison.Ordinal) + 1);
                        }
                    }
                }

                return;
            }

            if (configLine.Contains("devices"))
            {
                this.boundaryHardwareInformation = BoundaryHardwareInformation.Devices;
                // The list starts after the last "devices:" tag rather than the last colon,
                // because MAC addresses written with colons contain colons themselves.
                this.deviceList =
                    configLine.Substring(
                        configLine.LastIndexOf("devices:") + "devices:".Length).Split(',').ToList();
                for (int i = 0; i <= this.deviceList.Count() - 1; i++)
                {
                    if (string.IsNullOrWhiteSpace(this.deviceList[i]))
                    {
                        this.deviceList.RemoveAt(i);
                        i--;
                    }
                    else
                    {
                        this.deviceList[i] = this.deviceList[i].Trim();
                    }
                }

                // Runs after trimming and blank removal, so every remaining entry is treated as a
                // MAC address.
                this.NormalizeMacAdresses();
            }
        }

        /// <summary>
        /// Sets the parameter.
        /// </summary>
        /// <param name="configLine">The configuration line.</param>
        public void SetParameter(string configLine)
        {
            // Split at the first '=' only, so a value may contain '='. For example, "a.b = x=1"
            // gives key "a.b" and value "x=1". Lines without '=' are skipped.
            string[] kvp = configLine.Split(new char[] { '=' }, 2);
            if (kvp.Length != 2)
            {
                return;
            }

            var key = kvp[0].Trim();
            var value = kvp[1].Trim();

            // Dictionary.Add throws ArgumentException if the same key appears twice within one
            // block.
            this.parameter.Add(key, value);
        }

        /// <summary>
        /// Normalizes the mac adresses.
        /// </summary>
        public void NormalizeMacAdresses()
        {
            List<string> normalizedDeviceList = new List<string>();
            foreach (var device in this.deviceList)
            {
                string transformed = device;

                // Hyphens, colons and an optional "mac" prefix are removed. For example,
                // "mac-00-15-65-aa-bb-cc" becomes "001565aabbcc", which is then regrouped into
                // pairs.
                transformed = transformed.Replace("-", "").Replace(":", "");
                if (transformed.StartsWith("mac", StringComparison.OrdinalIgnoreCase))
                {
                    transformed = transformed.Substring(3);
                }

                // Only the first twelve characters are used. An entry shorter than twelve
                // characters makes Substring throw ArgumentOutOfRangeException.
                transformed = string.Format("{0}:{1}:{2}:{3}:{4}:{5}", transformed.Substring(0, 2), transformed.Substring(2, 2), transformed.Substring(4, 2), transformed.Substring(6, 2), transformed.Substring(8, 2), transformed.Substring(10, 2));

                normalizedDeviceList.Add(transformed);
            }

            // The list is replaced rather than edited in place, since the foreach above enumerates
            // it.
            this.deviceList = normalizedDeviceList;
        }
    }
}
