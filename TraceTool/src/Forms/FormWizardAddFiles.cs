/*
 * Builds the collect wizard from three pages linked in the order options, description, progress.
 * All three share the CommandLineCollector that the progress page creates. The options and
 * description pages write their input into it when they are hidden, and the progress page runs the
 * collection when it is shown, so Collector holds the result once Finish closes the dialog.
 */
using System.Windows.Forms;
using TraceTool.CommandLine;
using TraceTool.Forms.FormWizardAddFilesControls;

namespace TraceTool.Forms
{
    /// <summary>
    /// Collects the trace files, dumps and system information chosen on its pages; Collector then
    /// holds the list of files for the upload.
    /// </summary>
    public class FormWizardAddFiles : FormWizard
    {
        public FormWizardAddFiles()
        {
            Text = "Collect files";
            var progress = new UserControlAddFilesProgress();
            Collector = progress.Collector;
            var options = new UserControlAddFilesOptions(Collector);
            var description = new UserControlAddFilesDescription(Collector);
            // Links are only set here: options gets no back link, and progress gets no link at
            // all.
            options.WizardNextControl = description;
            description.WizardBackControl = options;
            description.WizardNextControl = progress;
            AddPages(options, description, progress);
        }

        public CommandLineCollector Collector { get; }

        /// <summary>
        /// Each lookup casts the page, so every page added must derive from UserControlAddFilesWiz
        /// or an InvalidCastException follows.
        /// </summary>
        protected override string HeadingOf(Control page) => ((UserControlAddFilesWiz)page).WizardHeading;
        protected override string SubHeadingOf(Control page) => ((UserControlAddFilesWiz)page).WizardSubHeading;
        protected override Control NextOf(Control page) => ((UserControlAddFilesWiz)page).WizardNextControl;
        protected override Control BackOf(Control page) => ((UserControlAddFilesWiz)page).WizardBackControl;
        protected override void OnPageShown(Control page) => ((UserControlAddFilesWiz)page).OnShow();
        protected override void OnPageHidden(Control page) => ((UserControlAddFilesWiz)page).OnHide();
    }
}
