/*
 * Holds a static routine that, for a given user row, creates a global configuration data manager
 * and fills a new global configuration data set from it; the filled set stays local to the call.
 */
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Tracing;
using RenviLix.Server.FileDataLocations;
using IpPbx.Configuration.Controller.FileAdapter;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Model;

namespace RenviLix.Server
{
    public class FileSystemManager
    {
        /// <summary>
        /// Loads the global configuration.
        /// </summary>
        /// <param name="userRow"></param>
        public static void checkUserFileFolder(DataSetUser userRow)
        {
            DMGlobalConfig dmglobalconfig = new DMGlobalConfig();
            DataSetGlobalConfig ds = new DataSetGlobalConfig();
            // The set is passed by ref, so the manager may replace the instance as well as fill
            // it.
            dmglobalconfig.fillDataSet(ref ds);
        }
    }
}
