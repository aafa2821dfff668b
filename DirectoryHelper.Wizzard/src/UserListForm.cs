using System;
using System.Windows.Forms;
using DirectoryHelper.ImportManager;

namespace DirectoryHelper.Wizzard
{
    /// <summary>Shows the users the import would create, as read from the source.</summary>
    public class UserListForm : Form, IWizzardSheet
    {
        private readonly IWizzard wizzard;
        private readonly UserImportManager importManager;
        private readonly ListView listViewUsers = new ListView { View = View.Details, FullRowSelect = true };

        public UserListForm(IWizzard wizzard, UserImportManager importManager)
        {
            this.wizzard = wizzard;
            this.importManager = importManager;
            var label = new Label { Text = "These users will be imported." };
            label.SetBounds(12, 9, 500, 21);
            listViewUsers.SetBounds(15, 36, 518, 370);
            listViewUsers.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            foreach (var column in new[] { "Username", "Login", "E-Mail Address", "Public Number", "Internal Number", "Fax Number" })
            {
                listViewUsers.Columns.Add(column, 100);
            }
            Controls.AddRange(new Control[] { label, listViewUsers });
        }

        public Form Form => this;

        public void onShow()
        {
            wizzard.SheetHeader = Program.sResourceManager.GetString("SheetHeader_UserList");
            wizzard.closeEnabled = true;
            wizzard.closeResult = DialogResult.Cancel;
            wizzard.closeText = Program.sResourceManager.GetString("Cancel");
            wizzard.previousEnabled = true;
            wizzard.finishEnabled = false;
            listViewUsers.Items.Clear();
            foreach (var user in importManager.UserExcelImportTemplate.Users)
            {
                listViewUsers.Items.Add(new ListViewItem(new[] { user.Name, user.Login, user.EMail, user.PublicNumber, user.InternalNumber, user.FaxNumber }));
            }
            wizzard.nextEnabled = listViewUsers.Items.Count > 0;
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
            offset = 1;
        }

        public bool onNext(out int offset)
        {
            offset = 1;
            return true;
        }

        public void onCancel()
        {
        }
    }
}
