/*
 * Owns a collector whose messages go to a colored log and whose progress reports drive a progress
 * bar. Start runs Upload on a background worker and holds the wizard Busy until it ends.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using TraceTool.CommandLine;

namespace TraceTool.Forms.FormWizardUploadControls
{
    /// <summary>Zips and uploads (or saves) the files and shows the progress.</summary>
    public class UserControlUploadProgress : UserControlUploadWiz
    {
        private readonly RichTextBox richTextBoxLog = new RichTextBox { ReadOnly = true };
        private readonly ProgressBar progressBar = new ProgressBar();
        private readonly RtfLineWriter log;

        public UserControlUploadProgress()
        {
            WizardHeading = "Upload";
            WizardSubHeading = "The files are zipped and sent.";
            richTextBoxLog.SetBounds(24, 16, 472, 240);
            progressBar.SetBounds(24, 264, 472, 20);
            Controls.AddRange(new Control[] { richTextBoxLog, progressBar });
            log = new RtfLineWriter(richTextBoxLog);
            Collector = new CommandLineCollector(m => log.WriteLine(m, Color.Black), m => log.WriteLine(m, Color.Red),
                m => log.WriteLine(m, Color.Green), m => log.WriteLine(m, Color.Blue));
            // Progress reports arrive on the worker thread, so the update is posted to the UI
            // thread with BeginInvoke, which needs the control's handle to exist.
            Collector.SetProgressHandler((min, max, current) => BeginInvoke(new Action(() =>
            {
                // Maximum is kept above Minimum: with min 0 and max 0 it becomes 1. Value is
                // capped at Maximum, so min 0, max 200, current 250 shows 200.
                progressBar.Maximum = Math.Max(max, min + 1);
                progressBar.Minimum = min;
                progressBar.Value = Math.Min(current, progressBar.Maximum);
            })));
        }

        public CommandLineCollector Collector { get; }

        public void Start()
        {
            var wizard = (FormWizard)FindForm();
            wizard.Busy = true;
            log.Clear();
            var worker = new BackgroundWorker();
            worker.DoWork += (s, e) => Collector.Upload();
            // Runs on the UI thread once Upload returns or throws. Busy is cleared in both cases,
            // so the dialog can close again.
            worker.RunWorkerCompleted += (s, e) =>
            {
                if (e.Error != null)
                {
                    HandleException(e.Error);
                }
                wizard.Busy = false;
            };
            worker.RunWorkerAsync();
        }
    }
}
