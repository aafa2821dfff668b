namespace IpPbx.LORVENIA.Provisioning.Yealink
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Selected configurations based upon file specific context.
    /// </summary>
    public class ContextSettings
    {
        /// <summary>
        /// The device requests its boot file as "&lt;mac&gt;.boot", so this name is only the
        /// response file name, never matched against the request.
        /// </summary>
        internal const string MacBootFilename = "mac.boot";
        internal const string CommonFilename = "common.cfg";
        internal const string MacFilename = "mac.cfg";
        internal const string FavoriteSettingFilename = "favorite_setting.xml";
        internal const string SuperSearchFilename = "super_search.xml";
        internal const string WallpaperFilename = "YealinkWallpaper.jpg";
        internal const string WebItemsLevel = "WebItemsLevel.cfg";
        internal const string TrustedCertificates = "TrustedCertificates.pem";
        internal const string CallJournal = "CallJournal";
        private const string ContentTypeXML = "application/xml";
        private const string ContentTypeText = "text/html";
        private const string ContentTypeASCII = "text/ascii";

        /// <summary>
        /// Defaults describe a plain device-scoped text response with no re-provisioning and an
        /// empty parameter set.
        /// </summary>
        public ContextSettings()
        {
            this.Scope = Model.Scope.Device;
            this.DataScope = Model.DataScope.AllData;
            this.ContentType = ContentTypeText;
            this.FileName = null;
            this.UpdateDevice = false;
            this.Parameters = new Dictionary<string, string>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ContextSettings"/> class.
        /// </summary>
        /// <param name="scope">The configuration context for the acutal request.</param>
        /// <param name="dataScope">The configuration data scope for the acutal request.</param>
        /// <param name="contentType">The response content MIME type.</param>
        /// <param name="fileName">The filename should be attached to response content e.g "common.cfg".</param>
        /// <param name="updateDevice">If true a re-provisioning of the device is triggered.</param>
        /// <param name="parameters">The actual request additional parameter from request Uri query string.</param>
        public ContextSettings(Model.Scope scope, Model.DataScope dataScope, string contentType, string fileName, bool updateDevice, IDictionary<string, string> parameters)
        {
            this.Scope = scope;
            this.DataScope = dataScope;
            this.ContentType = contentType;
            this.FileName = fileName;
            this.UpdateDevice = updateDevice;
            // The dictionary is kept by reference, so later changes by the caller show through
            // here.
            this.Parameters = parameters;
        }

        /// <summary>
        /// Gets the actual configuration context for the requested file.
        /// </summary>
        public Model.Scope Scope { get; private set; }

        /// <summary>
        /// Gets the actual configuration data scope for the requested file.
        /// </summary>
        public Model.DataScope DataScope { get; private set; }

        /// <summary>
        /// Gets the content type representing the file content.
        /// </summary>
        public string ContentType { get; private set; }

        /// <summary>
        /// Gets the file name representing the content e.g. "common.cfg"
        /// </summary>
        public string FileName { get; private set; }

        /// <summary>
        /// Gets a value indicating whether true if device should be updated.
        /// </summary>
        public bool UpdateDevice { get; private set; }

        /// <summary>
        /// Gets the additional request parameters
        /// </summary>
        public IDictionary<string, string> Parameters { get; private set; }

        /// <summary>
        /// Returns <see cref="ContextSettings" /> depending on the config file which has been parsed.
        /// </summary>
        /// <param name="cleanMacAddress">The device mac address</param>
        /// <param name="filename">The name of the config file.</param>
        /// <param name="ext">Fileextension of the config file e.g. "cfg"</param>
        /// <param name="parameters">parameters</param>
        /// <returns><see cref="ContextSettings" /> depending on the config file.</returns>
        public static ContextSettings GetContextSettings(string cleanMacAddress, string filename, string ext, IDictionary<string, string> parameters)
        {
            // Checked before the joined name is built because the boot file name depends on the
            // device MAC, not a fixed constant.
            if (filename.Equals(cleanMacAddress) && ext.Equals("boot"))
            {
                return new ContextSettings(Model.Scope.Device, Model.DataScope.AllData, ContextSettings.ContentTypeText, ContextSettings.MacBootFilename, false, parameters);
            }

            // Matching is exact and case-sensitive, so "Common.cfg" or "common.CFG" falls through
            // to null.
            var fq_filename = filename + "." + ext;

            if (fq_filename.Equals(CommonFilename))
            {
                // The shared file takes a wider contact set than the per-device file, including
                // disabled and blind transfer contacts.
                Model.DataScope dataScope = Model.DataScope.UsersOwnContacts | Model.DataScope.DevicesAndDepartmentContacts | Model.DataScope.PublicPersonalContacts | Model.DataScope.DisabledDevicesAndDepartmentContacts | Model.DataScope.DirectorDeviceContacts | Model.DataScope.BlindTransferContacts;
                // Only the shared file sets updateDevice to true, so fetching it is what triggers
                // re-provisioning.
                return new ContextSettings(Model.Scope.Group, dataScope, ContextSettings.ContentTypeText, ContextSettings.CommonFilename, true, parameters);
            }
            else if (fq_filename.Equals(MacFilename))
            {
                // The per-device file is limited to display contacts plus own, device/department
                // and public personal contacts.
                Model.DataScope dataScope = Model.DataScope.OnlyDisplayContacts | Model.DataScope.UsersOwnContacts | Model.DataScope.DevicesAndDepartmentContacts | Model.DataScope.PublicPersonalContacts;
                return new ContextSettings(Model.Scope.Group, dataScope, ContextSettings.ContentTypeText, ContextSettings.MacFilename, false, parameters);
            }
            else if (fq_filename.Equals(FavoriteSettingFilename))
            {
                return new ContextSettings(Model.Scope.Device, Model.DataScope.AllData, ContextSettings.ContentTypeXML, ContextSettings.FavoriteSettingFilename, false, parameters);
            }
            else if (fq_filename.Equals(SuperSearchFilename))
            {
                return new ContextSettings(Model.Scope.Device, Model.DataScope.AllData, ContextSettings.ContentTypeXML, ContextSettings.SuperSearchFilename, false, parameters);
            }
            else if (fq_filename.Equals(WallpaperFilename))
            {
                return new ContextSettings(Model.Scope.Device, Model.DataScope.AllData, ContextSettings.ContentTypeText, ContextSettings.WallpaperFilename, false, parameters);
            }
            else if (fq_filename.Equals(WebItemsLevel))
            {
                return new ContextSettings(Model.Scope.Device, Model.DataScope.AllData, ContentTypeText, ContextSettings.WebItemsLevel, false, parameters);
            }
            else if (fq_filename.Equals(TrustedCertificates))
            {
                // Certificates are system-wide, so the scope here is System rather than Group or
                // Device.
                return new ContextSettings(Model.Scope.System, Model.DataScope.AllData, ContentTypeASCII, ContextSettings.TrustedCertificates, false, parameters);
            }
            else if (filename.Equals(CallJournal))
            {
                return new ContextSettings(Model.Scope.Group, Model.DataScope.AllData, ContentTypeXML, ContextSettings.CallJournal, false, parameters);
            }

            // Callers must treat null as an unknown file name.
            return null; // file not found
        }
    }
}
