using System;
using System.Resources;
using System.Windows.Forms;
using DirectoryHelper.ImportManager;
using SWConfigDataClientLib;

namespace DirectoryHelper.Wizzard
{
    internal static class Program
    {
        /// <summary>The texts of the wizard (Strings.resx).</summary>
        public static readonly ResourceManager sResourceManager = new ResourceManager("DirectoryHelper.Wizzard.Strings", typeof(Program).Assembly);

        /// <summary>
        /// Opens the import wizard. The configuration data store is reached through
        /// SWConfigDataClientLib (host and port from the settings ConfigDataStoreHost and
        /// ConfigDataStoreTcpPort) once a sheet needs its data.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (var libManager = new LibManager())
            {
                var importManager = new UserImportManager(libManager);
                var wizzard = new WizzardForm();
                wizzard.AddSheets(
                    new ImportSourceForm(wizzard, importManager),
                    new ExcelImportForm(wizzard, importManager),
                    // The places of the directory import's and the test user generation's sheets,
                    // which this program lacks.
                    null,
                    null,
                    new UserListForm(wizzard, importManager),
                    new DefaultValuesForm(wizzard, importManager),
                    new ResultForm(wizzard, importManager));
                Application.Run(wizzard);
            }
        }
    }
}
