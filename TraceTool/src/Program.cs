using System;
using System.IO;
using System.Windows.Forms;
using TraceTool.Classes;
using TraceTool.Forms;

namespace TraceTool
{
    internal static class Program
    {
        /// <summary>The tool's own trace; the console when started from one.</summary>
        internal static TextWriter Trace = TextWriter.Synchronized(Console.Out);

        /// <summary>
        /// "/compress" and "/cleanup" (the scheduled task's command line) compress and clean up the
        /// trace files; without arguments the main window opens, once per machine.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            var compress = false;
            var cleanup = false;
            foreach (var arg in args)
            {
                switch (arg.ToLowerInvariant())
                {
                    case "/compress":
                        compress = true;
                        break;
                    case "/cleanup":
                        cleanup = true;
                        break;
                    default:
                        Console.Error.WriteLine("Unknown option " + arg + ". Usage: TraceTool [/compress] [/cleanup]");
                        return 1;
                }
            }

            if (compress || cleanup)
            {
                var autoCleanUp = new AutoCleanUp();
                if (compress)
                {
                    autoCleanUp.CompressFiles();
                }
                if (cleanup)
                {
                    Trace.WriteLine(autoCleanUp.CleanUp() + " files cleaned up");
                }
                return 0;
            }

            // The mutex's access list is Windows only: where it can't be set, the window opens without
            // the one-instance check.
            SingleApplicationInstance instance = null;
            try
            {
                instance = new SingleApplicationInstance();
            }
            catch (PlatformNotSupportedException ex)
            {
                Trace.WriteLine(ex.Message);
            }
            if (instance != null && !instance.IsSingleApplicationInstance)
            {
                return 0;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FormMain());
            GC.KeepAlive(instance);
            return 0;
        }
    }
}
