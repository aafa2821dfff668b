/*
 * Reads single items of the global configuration through a service channel and converts them to
 * int or Guid. GlobalConfigEnum forwards each read over Channel. GlobalConfigItems calls it
 * through Store, which has to be set before any property or read method is used, and three fixed
 * keys under CDS/GlobalConfig give the defaults for new users.
 */
using System;
using System.ServiceModel;

namespace SWConfigDataClientLib.Proxies.GlobalConfig
{
    /// <summary>The global configuration facade's reading of one item (section, subsection, key) of the GlobalConfig table.</summary>
    public partial interface IGlobalConfigEnum
    {
        [OperationContract]
        object ReadGlobalConfigItem(string section, string subSection, string keyName, object defaultValue);
    }

    public partial class GlobalConfigEnum
    {
        public object ReadGlobalConfigItem(string section, string subSection, string keyName, object defaultValue) =>
            Channel.ReadGlobalConfigItem(section, subSection, keyName, defaultValue);
    }

    /// <summary>The store's defaults for new users, and any item of its global configuration.</summary>
    public partial class GlobalConfigItems
    {
        internal GlobalConfigEnum Store;

        public int DefautLocationID => ReadGlobalConfigIntItem("CDS", "GlobalConfig", "DefaultLocation", 1);

        public int DefaultFeatureProfileID => ReadGlobalConfigIntItem("CDS", "GlobalConfig", "DefaultFeatureProfile", 1);

        public int DefaultAdminProfileID => ReadGlobalConfigIntItem("CDS", "GlobalConfig", "DefaultAdminProfile", 0);

        /// <summary>
        /// The default goes out boxed as an int and the returned object is converted, so a returned
        /// string such as "12" also yields 12.
        /// </summary>
        public int ReadGlobalConfigIntItem(string section, string subSection, string keyName, int defaultValue) =>
            Convert.ToInt32(Store.ReadGlobalConfigItem(section, subSection, keyName, defaultValue));

        public Guid ReadGlobalConfigGuidItem(string section, string subSection, string keyName, Guid defaultValue)
        {
            object value = Store.ReadGlobalConfigItem(section, subSection, keyName, defaultValue);
            // A value that arrives as a Guid is returned as it is; anything else goes through its
            // string form, and text that is not a Guid makes the constructor throw
            // FormatException.
            return value is Guid guid ? guid : new Guid(Convert.ToString(value));
        }
    }
}
