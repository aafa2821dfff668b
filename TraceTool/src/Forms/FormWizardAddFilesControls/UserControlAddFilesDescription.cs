/*
 * Holds the free-text problem description and copies it into the shared collector's Description
 * whenever the page is left.
 */
using System.Windows.Forms;
using TraceTool.CommandLine;

namespace TraceTool.Forms.FormWizardAddFilesControls
{
    /// <summary>The problem description that goes into the system information file.</summary>
    public class UserControlAddFilesDescription : UserControlAddFilesWiz
    {
        private readonly CommandLineCollector collector;
        private readonly TextBox textBoxDescription = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical };

        public UserControlAddFilesDescription(CommandLineCollector collector)
        {
            this.collector = collector;
            WizardHeading = "Problem description";
            WizardSubHeading = "Describe the problem: what happened, when, and to whom.";
            textBoxDescription.SetBounds(24, 16, 472, 270);
            Controls.Add(textBoxDescription);
        }

        public override void OnHide()
        {
            // OnHide runs on Back as well as on Next, so the collector always holds the last text
            // typed, even after going back.
            collector.Description = textBoxDescription.Text;
        }
    }
}
