using System;
using System.ComponentModel;
using System.Windows.Forms;
using DirectoryHelper.ImportManager;

namespace DirectoryHelper.Wizzard
{
    /// <summary>Runs an import and shows which user it is at; Close ends it once done.</summary>
    public class ProgressForm : Form
    {
        public enum Actions
        {
            UserDirectoryImport,
            TestUserGeneration,
            UserExcelImport
        }

        private readonly UserImportManager importManager;
        private readonly Actions action;
        private readonly Label labelUser = new Label();
        private readonly ProgressBar progressBar = new ProgressBar();
        private readonly Button buttonClose = new Button { Text = "Close", Enabled = false, DialogResult = DialogResult.OK };

        public ProgressForm(UserImportManager importManager, Actions action)
        {
            this.importManager = importManager;
            this.action = action;
            Text = "Importing Users";
            ClientSize = new System.Drawing.Size(420, 110);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            StartPosition = FormStartPosition.CenterParent;
            labelUser.SetBounds(12, 12, 396, 20);
            progressBar.SetBounds(12, 40, 396, 20);
            buttonClose.SetBounds(332, 72, 76, 24);
            Controls.AddRange(new Control[] { labelUser, progressBar, buttonClose });
            Shown += (s, e) => Start();
        }

        private void Start()
        {
            var worker = new BackgroundWorker { WorkerReportsProgress = true };
            worker.DoWork += (s, e) =>
            {
                if (action != Actions.UserExcelImport)
                {
                    throw new NotSupportedException(action + " is not part of this program.");
                }
                progressBar.Invoke(new Action(() => progressBar.Maximum = Math.Max(1, importManager.UserExcelImportTemplate.Users.Count)));
                importManager.UserExcelImportTemplate.Import((done, name) => worker.ReportProgress(done, name));
            };
            worker.ProgressChanged += (s, e) =>
            {
                progressBar.Value = Math.Min(e.ProgressPercentage, progressBar.Maximum);
                labelUser.Text = e.UserState == null ? "Done." : "Creating " + e.UserState + "...";
            };
            worker.RunWorkerCompleted += (s, e) =>
            {
                if (e.Error != null)
                {
                    labelUser.Text = e.Error.Message;
                }
                buttonClose.Enabled = true;
            };
            worker.RunWorkerAsync();
        }
    }
}
