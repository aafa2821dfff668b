using System.Windows.Forms;
using DirectoryHelper.ImportManager;

namespace DirectoryHelper.Wizzard
{
    /// <summary>The last sheet: the users created, and those that failed with the reason.</summary>
    public class ResultForm : Form, IWizzardSheet
    {
        private readonly IWizzard wizzard;
        private readonly UserImportManager importManager;
        private readonly ListView listViewResult = new ListView { View = View.Details, FullRowSelect = true };

        public ResultForm(IWizzard wizzard, UserImportManager importManager)
        {
            this.wizzard = wizzard;
            this.importManager = importManager;
            listViewResult.SetBounds(15, 12, 518, 394);
            listViewResult.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            listViewResult.Columns.Add("Username", 180);
            listViewResult.Columns.Add("Result", 320);
            Controls.Add(listViewResult);
        }

        public Form Form => this;

        public void onShow()
        {
            wizzard.SheetHeader = Program.sResourceManager.GetString("SheetHeader_Result");
            wizzard.closeEnabled = false;
            wizzard.previousEnabled = true;
            wizzard.nextEnabled = false;
            wizzard.finishEnabled = true;
            listViewResult.Items.Clear();
            foreach (var user in importManager.SuccessfullyImportedUserEntries)
            {
                listViewResult.Items.Add(new ListViewItem(new[] { user.Name, "Created (ID " + user.UserID + ")" }));
            }
            foreach (var failed in importManager.FailedUsers)
            {
                listViewResult.Items.Add(new ListViewItem(new[] { failed.Key, failed.Value }));
            }
        }

        public void onHide()
        {
        }

        public void onFinish()
        {
        }

        public void onPrevious(out int offset)
        {
            offset = 1;
        }

        public bool onNext(out int offset)
        {
            offset = 0;
            return false;
        }

        public void onCancel()
        {
        }
    }
}
