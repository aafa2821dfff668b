using Beldanix.Contracts.Models;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Beldanix.Utility
{
    public static class HelpLinkGenerator
    {
        /// <summary>
        /// Host only. The scheme and path are added in GetHelpLink.
        /// </summary>
        static readonly string baseUrl = "help.vendor.example";

        /// <summary>
        /// Returns the dynamic help link to the online help
        /// </summary>
        /// <param name="productVersion">The product version</param>
        /// <param name="appSettingsInfo">The current app settings</param>
        /// <param name="helpLinkCategory">The help link category</param>
        public static string GetHelpLink(string productVersion, AppSettingsInfo appSettingsInfo, HelpLinkCategory helpLinkCategory)
        {
            // The OEM name fills the path segment between Administration and the help culture.
            var customCulture = appSettingsInfo.OemName;
            var customCultureForHelpSystem = MapCultureToHelpCulture(appSettingsInfo.Culture);
            var appendix = MapCategoryToIndex(helpLinkCategory);

            return $"https://{baseUrl}/cpe/{productVersion}/Administration/{customCulture}/{customCultureForHelpSystem}/index.html{appendix}";
        }

        /// <summary>
        /// Returns the product version based on the build properties
        /// </summary>
        /// <param name="fileVersionInfo">The FileVersionInfo of the assembly</param>
        public static string GetProductVersion(FileVersionInfo fileVersionInfo)
        {
            // Matches only when the leading number pair is followed by whitespace, so "5.2 build"
            // gives "5.2". A bare "5.2.1" does not match and falls back to the major and minor
            // parts.
            Match match = Regex.Match(fileVersionInfo.ProductVersion, @"^\d+.\d+\s");
            if (!match.Success)
            {
                return $"{fileVersionInfo.ProductMajorPart}.{fileVersionInfo.ProductMinorPart}";
            }

            // Trim drops the whitespace character that the match includes.
            var productVersionParts = match.Value.Trim().Split('.');
            return productVersionParts[0] + '.' + productVersionParts[1];
        }

        /// <summary>
        /// Maps a Category to an index in the help system
        /// </summary>
        /// <param name="helpLinkCategory">The help link category</param>
        static string MapCategoryToIndex(HelpLinkCategory helpLinkCategory)
        {
            // The fragment is the enum member name itself, so renaming a listed member changes the
            // link.
            switch (helpLinkCategory)
            {
                case HelpLinkCategory.Overview:
                    return string.Empty;
                case HelpLinkCategory.ContactsOverview:
                case HelpLinkCategory.ContactsDetail:
                case HelpLinkCategory.CallDistributors:
                case HelpLinkCategory.DataProtection:
                case HelpLinkCategory.IpPbxLdap:
                case HelpLinkCategory.Forwardings:
                case HelpLinkCategory.Languages:
                case HelpLinkCategory.Licenses:
                case HelpLinkCategory.LookupCriteria:
                case HelpLinkCategory.ReverseLookupCriteria:
                case HelpLinkCategory.TapiServers:
                case HelpLinkCategory.ScheduledTasks:
                case HelpLinkCategory.TapiAccess:
                case HelpLinkCategory.RemoteConnectors:
                    return $"#context/help/{helpLinkCategory.ToString()}";
            }

            // Overview and any category not listed open the help start page.
            return string.Empty;
        }

        /// <summary>
        /// Maps the selected culture of the app settings to a culture of the help system
        /// </summary>
        /// <param name="appSettingsCulture">The current culture of the app settings</param>
        static string MapCultureToHelpCulture(string appSettingsCulture)
        {
            // Only German has its own help. Every other culture, including an unknown or null one,
            // gets en-US.
            switch (appSettingsCulture)
            {
                case "de-DE":
                    return "de-DE";
                case "en-GB":
                    return "en-US";
                case "nl-NL":
                    return "en-US";
                case "it-IT":
                    return "en-US";
                case "fr-FR":
                    return "en-US";
            }

            return "en-US";
        }
    }
}
