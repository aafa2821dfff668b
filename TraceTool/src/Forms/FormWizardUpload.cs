/*
 * Builds the two-page upload wizard, target then progress, around the collector owned by the
 * progress page and seeded with the given file list. The overrides tie the pages together: leaving
 * the target page applies its choices to the collector, and showing the progress page starts the
 * upload. This way the settings are always in place before Upload runs.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using TraceTool.CommandLine;
using TraceTool.Forms.FormWizardUploadControls;

namespace TraceTool.Forms
{
    /// <summary>
    /// Zips the collected files and uploads them for a support ticket, or saves the zip file.
    /// </summary>
    public class FormWizardUpload : FormWizard
    {
        private readonly UserControlUploadTarget target;
        private readonly UserControlUploadProgress progress;

        public FormWizardUpload(List<string> files)
        {
            Text = "Upload files";
            progress = new UserControlUploadProgress();
            Collector = progress.Collector;
            Collector.FileList = files;
            target = new UserControlUploadTarget(Collector);
            // Only the target's forward link is set, so the progress page has no next page and its
            // Next button reads Finish.
            target.WizardNextControl = progress;
            AddPages(target, progress);
        }

        public CommandLineCollector Collector { get; }

        protected override string HeadingOf(Control page) => ((UserControlUploadWiz)page).WizardHeading;
        protected override string SubHeadingOf(Control page) => ((UserControlUploadWiz)page).WizardSubHeading;
        protected override Control NextOf(Control page) => ((UserControlUploadWiz)page).WizardNextControl;
        protected override Control BackOf(Control page) => ((UserControlUploadWiz)page).WizardBackControl;

        protected override void OnPageHidden(Control page)
        {
            if (page == target)
            {
                target.Apply();
            }
        }

        protected override void OnPageShown(Control page)
        {
            if (page == progress)
            {
                progress.Start();
            }
        }
    }
}
