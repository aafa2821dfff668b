using System;
using System.Windows.Forms;
using DirectoryHelper.ImportManager;

namespace DirectoryHelper.Wizzard
{
    /// <summary>The first sheet: where the users come from.</summary>
    public class ImportSourceForm : Form, IWizzardSheet
    {
        private readonly IWizzard wizzard;
        private readonly UserImportManager importManager;
        private readonly RadioButton radioButtonDirectory = new RadioButton { Text = "Import users from the &directory", Enabled = false };
        private readonly RadioButton radioButtonTest = new RadioButton { Text = "Generate &test users", Enabled = false };
        private readonly RadioButton radioButtonExcel = new RadioButton { Text = "Import users from an &Excel file", Checked = true };

        public ImportSourceForm(IWizzard wizzard, UserImportManager importManager)
        {
            this.wizzard = wizzard;
            this.importManager = importManager;
            var label = new Label { Text = "Choose where the users to import come from." };
            label.SetBounds(12, 9, 500, 21);
            radioButtonDirectory.SetBounds(24, 40, 400, 24);
            radioButtonTest.SetBounds(24, 70, 400, 24);
            radioButtonExcel.SetBounds(24, 100, 400, 24);
            // The directory import and the test user generation have no sheets in this program.
            var labelMissing = new Label { Text = "The directory import and the test user generation are not part of this program." };
            labelMissing.SetBounds(12, 140, 520, 21);
            Controls.AddRange(new Control[] { label, radioButtonDirectory, radioButtonTest, radioButtonExcel, labelMissing });
        }

        public Form Form => this;

        public void onShow()
        {
            wizzard.SetMaxSize(false);
            wizzard.SheetHeader = Program.sResourceManager.GetString("SheetHeader_ImportSource");
            wizzard.closeEnabled = true;
            wizzard.closeResult = DialogResult.Cancel;
            wizzard.closeText = Program.sResourceManager.GetString("Cancel");
            wizzard.previousEnabled = false;
            wizzard.finishEnabled = false;
            wizzard.nextEnabled = true;
        }

        public void onHide()
        {
        }

        public void onFinish()
        {
            throw new NotSupportedException();
        }

        public void onPrevious(out int offset)
        {
            offset = 0;
        }

        /// <summary>The sheets follow in the order Excel, directory, test users.</summary>
        public bool onNext(out int offset)
        {
            importManager.ImportSource = radioButtonExcel.Checked ? UserImportManager.ImportSources.Excel
                : radioButtonDirectory.Checked ? UserImportManager.ImportSources.Directory : UserImportManager.ImportSources.Test;
            offset = importManager.ImportSource == UserImportManager.ImportSources.Excel ? 1
                : importManager.ImportSource == UserImportManager.ImportSources.Directory ? 2 : 3;
            return true;
        }

        public void onCancel()
        {
        }
    }
}
