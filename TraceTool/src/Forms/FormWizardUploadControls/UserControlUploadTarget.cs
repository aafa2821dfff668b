/*
 * Offers three targets for the zip file, plus a ticket ID: upload to support (the default), upload
 * to a typed URL, or save to a folder. Apply copies all of these into the shared collector. The
 * radio buttons share this page as their parent, so WinForms keeps only one of them checked at a
 * time.
 */
using System.Windows.Forms;
using TraceTool.CommandLine;

namespace TraceTool.Forms.FormWizardUploadControls
{
    /// <summary>Where the zip file goes: to support for a ticket, to a URL, or into a folder.</summary>
    public class UserControlUploadTarget : UserControlUploadWiz
    {
        private readonly CommandLineCollector collector;
        private readonly TextBox textBoxTicket = new TextBox();
        /// <summary>
        /// {OemName} is replaced by the wizard's AddPages when the page is added.
        /// </summary>
        private readonly RadioButton radioButtonSupport = new RadioButton { Text = "Upload to {OemName} support", Checked = true };
        private readonly RadioButton radioButtonUrl = new RadioButton { Text = "Upload to this URL:" };
        private readonly TextBox textBoxUrl = new TextBox();
        private readonly RadioButton radioButtonSave = new RadioButton { Text = "Save the zip file in this folder:" };
        private readonly TextBox textBoxPath = new TextBox();

        public UserControlUploadTarget(CommandLineCollector collector)
        {
            this.collector = collector;
            WizardHeading = "Target";
            WizardSubHeading = "Choose where the zip file of the collected files goes.";
            var labelTicket = new Label { Text = "Ticket ID:" };
            labelTicket.SetBounds(24, 20, 100, 20);
            textBoxTicket.SetBounds(130, 18, 200, 22);
            radioButtonSupport.SetBounds(24, 60, 400, 24);
            radioButtonUrl.SetBounds(24, 92, 400, 24);
            textBoxUrl.SetBounds(44, 120, 452, 22);
            radioButtonSave.SetBounds(24, 156, 400, 24);
            textBoxPath.SetBounds(44, 184, 366, 22);
            var buttonBrowse = new Button { Text = "Browse..." };
            buttonBrowse.SetBounds(416, 182, 80, 25);
            buttonBrowse.Click += (s, e) =>
            {
                using (var dialog = new FolderBrowserDialog())
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        textBoxPath.Text = dialog.SelectedPath;
                        // Picking a folder also selects the save target, so the chosen path is not
                        // left unused.
                        radioButtonSave.Checked = true;
                    }
                }
            };
            Controls.AddRange(new Control[] { labelTicket, textBoxTicket, radioButtonSupport, radioButtonUrl, textBoxUrl, radioButtonSave, textBoxPath, buttonBrowse });
        }

        /// <summary>
        /// The upload wizard calls this when the page is hidden. Example: with save chosen,
        /// UploadZipFile, IpPbxUpload and UrlUpload all become false; with the URL chosen,
        /// UploadZipFile and UrlUpload are true and IpPbxUpload is false. The ticket, URL and path
        /// texts are copied trimmed, whichever target is chosen.
        /// </summary>
        public void Apply()
        {
            collector.TicketId = textBoxTicket.Text.Trim();
            collector.UploadZipFile = !radioButtonSave.Checked;
            collector.IpPbxUpload = radioButtonSupport.Checked;
            collector.UrlUpload = radioButtonUrl.Checked;
            collector.Url = textBoxUrl.Text.Trim();
            collector.FilePath = textBoxPath.Text.Trim();
        }
    }
}
