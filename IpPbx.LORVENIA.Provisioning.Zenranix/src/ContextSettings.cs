/*
 * Turns a provisioning request into a ContextSettings record that states which data scopes to
 * load, which linked devices to include, the reply file name and content type, and how to handle
 * credentials. GetContextSettings reads deviceID and keepCredentials from the request parameters.
 * It then picks one of three setups by requested file name and device type, or returns null when
 * the name matches none. The second constructor builds a default instance that carries a
 * ProvisioningError. The setters are private, so values come only from the constructors and the
 * factory's object initializers.
 */
using IpPbx.LORVENIA.Provisioning.Model;
using System;
using System.Collections.Generic;
using System.Net;

namespace IpPbx.LORVENIA.Provisioning.Zenranix
{
    public class ContextSettings
    {
        internal const String MultiCellFilename = "multicell_zenranix.cfg";
        internal const String MacFilename = "mac_zenranix.cfg";
        internal const String ContentTypeText = "text/html";

        /// <summary>
        /// The defaults are unknown scopes, an empty linked id, text content type, no file name,
        /// false flags and an empty parameter map. LinkedDeviceClasses and ProvisioningError stay
        /// null.
        /// </summary>
        public ContextSettings()
        {
            Scope = Scope.Unknown;
            DataScope = DataScope.Unknown;
            LinkedDeviceId = String.Empty;
            LinkedDeviceScope = DataScope.Unknown;
            ContentType = ContentTypeText;
            FileName = null;
            UpdateDevice = false;
            KeepCredentials = false;
            SkipCreatingNewCredentialsIfDualCell = false;
            SkipCreatingNewCredentialsIfNotMaster = false;
            Parameters = new Dictionary<String, String>();
        }

        /// <summary>
        /// Chains to the default constructor so every default still holds, then attaches the error
        /// status and message.
        /// </summary>
        public ContextSettings(HttpStatusCode httpStatusCode, String errorMessage)
            : this()
        {
            ProvisioningError = new ProvisioningError(httpStatusCode, errorMessage);
        }

        public Scope Scope { get; private set; }
        public DataScope DataScope { get; private set; }
        public String LinkedDeviceId { get; private set; }
        public DataScope LinkedDeviceScope { get; private set; }
        /// <summary>
        /// Set only in the two branches that load linked devices; null otherwise.
        /// </summary>
        public ICollection<DeviceClass> LinkedDeviceClasses { get; private set; }
        public String ContentType { get; private set; }
        public String FileName { get; private set; }
        public Boolean UpdateDevice { get; private set; }
        public Boolean KeepCredentials { get; private set; }
        public Boolean SkipCreatingNewCredentialsIfDualCell { get; private set; }
        public Boolean SkipCreatingNewCredentialsIfNotMaster { get; private set; }
        public Boolean NoContentForSlaveBases { get; private set; }
        public IDictionary<String, String> Parameters { get; private set; }
        public ProvisioningError ProvisioningError { get; private set; }

        public static ContextSettings GetContextSettings(String cleanMacAddress, String deviceType, String filename, String ext, IDictionary<String, String> parameters)
        {
            String deviceId;
            // A missing key leaves deviceId null, which later becomes String.Empty. A null
            // parameters dictionary would throw here.
            parameters.TryGetValue("deviceID", out deviceId);

            String keepCredentialsString;
            parameters.TryGetValue("keepCredentials", out keepCredentialsString);
            Boolean keepCredentials;
            // A missing or unparsable value such as "yes" yields false. Parsing ignores case, so
            // "True" yields true.
            Boolean.TryParse(keepCredentialsString, out keepCredentials);

            // For example, filename "0011223344aa" and ext "cfg" give "0011223344aa.cfg". The
            // Equals checks below are ordinal and case-sensitive.
            String requestedFilename = $"{filename}.{ext}";
            // && binds tighter than ||, so this matches either "<cleanMacAddress>.cfg" or the
            // literal "mac_zenranix.cfg". The reply is always named MacFilename.
            if (filename.Equals(cleanMacAddress) && ext.Equals("cfg") || requestedFilename.Equals(MacFilename))
            {
                // Only the exact string "BS 600 L" takes this branch. It gets global, device and
                // data scope with no linked devices, and keepCredentials from the request is
                // ignored. Any other type, null included, goes to the else branch.
                if (deviceType == "BS 600 L")
                {
                    return new ContextSettings
                    {
                        Scope = Scope.Global,
                        DataScope = DataScope.Global | DataScope.Device | DataScope.Data,
                        ContentType = ContentTypeText,
                        FileName = MacFilename,
                        UpdateDevice = true,
                        KeepCredentials = false,
                        Parameters = parameters
                    };
                }
                else
                {
                    // Other devices load their own data at local rather than global scope, but
                    // pull linked DECT and DualMode devices at both global and local scope. They
                    // honour keepCredentials and skip new credentials for dual cell.
                    DataScope linkedDeviceDataScopeOwn = DataScope.Local | DataScope.Device | DataScope.Data;
                    DataScope linkedDeviceDataScope = DataScope.Global | DataScope.Local | DataScope.Device | DataScope.Data;
                    List<DeviceClass> linkedDeviceClasses = new List<DeviceClass> { DeviceClass.DECT, DeviceClass.DualMode };
                    return new ContextSettings
                    {
                        Scope = Scope.Global,
                        DataScope = linkedDeviceDataScopeOwn,
                        LinkedDeviceClasses = linkedDeviceClasses,
                        LinkedDeviceScope = linkedDeviceDataScope,
                        LinkedDeviceId = String.IsNullOrWhiteSpace(deviceId) ? String.Empty : deviceId,
                        ContentType = ContentTypeText,
                        FileName = MacFilename,
                        UpdateDevice = true,
                        KeepCredentials = keepCredentials,
                        SkipCreatingNewCredentialsIfDualCell = true,
                        Parameters = parameters
                    };
                }
            }
            else if (requestedFilename.Equals(MultiCellFilename))
            {
                // Uses the same scopes and linked classes as the MAC branch. Instead of the
                // dual-cell flag, it skips new credentials when not master and serves no content
                // to slave bases.
                DataScope linkedDeviceDataScopeOwn = DataScope.Local | DataScope.Device | DataScope.Data;
                DataScope linkedDeviceDataScope = DataScope.Global | DataScope.Local | DataScope.Device | DataScope.Data;
                List<DeviceClass> linkedDeviceClasses = new List<DeviceClass> { DeviceClass.DECT, DeviceClass.DualMode };
                return new ContextSettings
                {
                    Scope = Scope.Global,
                    DataScope = linkedDeviceDataScopeOwn,
                    LinkedDeviceClasses = linkedDeviceClasses,
                    LinkedDeviceScope = linkedDeviceDataScope,
                    LinkedDeviceId = String.IsNullOrWhiteSpace(deviceId) ? String.Empty : deviceId,
                    ContentType = ContentTypeText,
                    FileName = MultiCellFilename,
                    UpdateDevice = true,
                    KeepCredentials = keepCredentials,
                    SkipCreatingNewCredentialsIfNotMaster = true,
                    NoContentForSlaveBases = true,
                    Parameters = parameters
                };
            }
            // Null means the requested name matched no known file, so callers must check for it.
            return null;
        }
    }
}
