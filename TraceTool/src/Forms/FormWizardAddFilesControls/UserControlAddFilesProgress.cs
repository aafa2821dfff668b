/*
 * Owns the CommandLineCollector shared by the collect wizard. Its four message callbacks go into a
 * read-only rich text log in black, red, green and blue. When the page is shown, it runs
 * CreateFiles on a background worker and holds the wizard Busy until the worker completes and the
 * file count is logged.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using TraceTool.CommandLine;

namespace TraceTool.Forms.FormWizardAddFilesControls
{
    /// <summary>Runs the collection and shows its messages.</summary>
    public class UserControlAddFilesProgress : UserControlAddFilesWiz
    {
        private readonly RichTextBox richTextBoxLog = new RichTextBox { ReadOnly = true };
        private readonly RtfLineWriter log;

        public UserControlAddFilesProgress()
        {
            WizardHeading = "Collecting";
            WizardSubHeading = "The files are collected into the temporary folder.";
            richTextBoxLog.SetBounds(24, 16, 472, 270);
            Controls.Add(richTextBoxLog);
            log = new RtfLineWriter(richTextBoxLog);
            Collector = new CommandLineCollector(m => log.WriteLine(m, Color.Black), m => log.WriteLine(m, Color.Red),
                m => log.WriteLine(m, Color.Green), m => log.WriteLine(m, Color.Blue));
        }

        public CommandLineCollector Collector { get; }

        public override void OnShow()
        {
            // FindForm must return a FormWizard; on any other host this cast throws.
            var wizard = (FormWizard)FindForm();
            wizard.Busy = true;
            log.Clear();
            // Both lists are cleared so that each showing starts from an empty result rather than
            // the lists of a previous run.
            Collector.FileList = null;
            Collector.FileCreatedList = null;
            var worker = new BackgroundWorker();
            worker.DoWork += (s, e) => Collector.CreateFiles();
            worker.RunWorkerCompleted += (s, e) =>
            {
                // RunWorkerCompleted runs on the thread that started the worker, here the UI
                // thread, so the log and Busy can be touched directly.
                if (e.Error != null)
                {
                    HandleException(e.Error);
                }
                log.WriteLine(Collector.FileList.Count + " files collected.", Color.Black);
                wizard.Busy = false;
            };
            worker.RunWorkerAsync();
        }
    }
}
