using System;
using System.IO;
using SWConfigDataSharedLib.Globalization;

namespace IpPbxCDSLib.Helpers
{
    /// <summary>
    /// Folders of the service (IpPbxCDSLib is the former name of this library; callers still import
    /// the helper under it).
    /// </summary>
    public static class DirectoryHelper
    {
        /// <summary>
        /// The machine-wide data folder of the product (%ProgramData%\&lt;company&gt;; on Mono
        /// /usr/share/&lt;company&gt;), where an on-premise licence file (license.dat) is placed.
        /// Created when missing.
        /// </summary>
        public static string GetStdDocumentAndSettingsPath()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                SResourceManager.Localize(SStringResources.CompanyStrClient));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
