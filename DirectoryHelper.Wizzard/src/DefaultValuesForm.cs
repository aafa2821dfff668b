/*
 * Collects the default settings for a user import on one wizard sheet, then starts that import.
 * Each time the sheet is shown, onShow fills the two profile lists and enables or disables groups
 * of controls from the current import source (test generation, Excel or directory) and that
 * source's template flags. It also reflects whether a mail server is configured. onNext checks the
 * digit counts and copies the checked and enabled states onto the shared import manager, its
 * UserDefaultValues and its directory template. It then clears the new-user list and shows a modal
 * ProgressForm whose action matches the source. Check-box handlers keep the digit boxes and the
 * fax format list enabled in step with their boxes.
 */
namespace DirectoryHelper.Wizzard
{
    using DirectoryHelper.ImportManager;
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Threading;
    using System.Windows.Forms;

    /// <summary>
    /// Wizard sheet that collects import defaults, writes them onto the import manager in onNext,
    /// and then runs the import for the chosen source.
    /// </summary>
    public class DefaultValuesForm : Form, IWizzardSheet
    {
        /// <summary>
        /// The host wizard; the sheet sets its header, button states and cursor through it.
        /// </summary>
        private IWizzard wizzard;
        /// <summary>
        /// Shared with the rest of the wizard: onShow reads its defaults and templates, onNext
        /// writes the chosen values back, and the same instance is handed to ProgressForm to run
        /// the import.
        /// </summary>
        private UserImportManager importManager;
        /// <summary>
        /// Refers to a progress dialog only while a run is shown; after ShowDialog returns the form
        /// is disposed but the field still holds it.
        /// </summary>
        private ProgressForm m_ProgressForm;
        private AutoResetEvent m_AddUserFinished = new AutoResetEvent(false);
        private IContainer components;
        private BindingSource valueListBindingSourceProfile;
        private BindingSource valueListBindingSouceLocation;
        private BindingSource valueListbindingSourceFeatureProfile;
        private CheckBox checkBoxSendEMail;
        private Button buttonSelectDefaultUser;
        private ComboBox comboBoxFeatureProfile;
        private TextBox textBoxDefaultUserName;
        private ComboBox comboBoxProfile;
        private Label label3;
        private Label label1;
        private GroupBox groupBoxUseDefaultUser;
        private GroupBox groupBoxEmailNotification;
        private Label label11;
        private GroupBox groupBoxProfiles;
        private CheckBox checkBoxCopyCallRoutingsAnnouncements;
        private CheckBox checkBoxCreateInternalNumbers;
        private CheckBox checkBoxCreateInternalFaxNumbers;
        private TextBox textBoxFaxDigits;
        private CheckBox checkBoxFaxForwarding;
        private Label label10;
        private CheckBox checkBoxForwardFaxClient;
        private GroupBox groupBoxImportingTelephoneNumbers;
        private TextBox textBoxDigists;
        private Label label4;
        private Label labelFiles;
        private ComboBox comboBoxFaxForwarding;
        private Panel PanelCallPermissionProfile;
        private Panel panelFeatureProfile;
        private Panel panelCreateFaxNumbers;
        private Panel panelCreatePhoneNumbers;
        private Panel panelSendEMail;
        private GroupBox groupBox1;
        private CheckBox checkBox_FederatedLogin;
        private CheckBox checkBox_WindowsLogin;

        /// <summary>
        /// Nothing is read from the import manager here, so onShow has to run before onNext can
        /// find bound profile lists.
        /// </summary>
        public DefaultValuesForm(IWizzard wizzard, UserImportManager importManager)
        {
            this.InitializeComponent();
            this.wizzard = wizzard;
            this.importManager = importManager;
            // A DropDownList combo starts with no selection. Selecting the first item ("TIFF")
            // keeps SelectedItem non-null when onNext reads it.
            comboBoxFaxForwarding.SelectedIndex = 0;
        }

        /// <summary>
        /// This runs each time the sheet is shown, so button states and enabled parts are reset
        /// from the current import source.
        /// </summary>
        public void onShow()
        {
            wizzard.SheetHeader = Program.sResourceManager.GetString("SheetHeader_DefaultValues");
            wizzard.closeEnabled = true;
            wizzard.closeResult = DialogResult.Cancel;
            wizzard.closeText = Program.sResourceManager.GetString("Cancel");
            // Finish stays off on this sheet, so leaving it forward always goes through onNext and
            // the import.
            wizzard.finishEnabled = false;
            wizzard.nextEnabled = true;
            wizzard.previousEnabled = true;
            // Reset before the source branches, because Excel and Directory may turn the profile
            // group off again.
            groupBoxProfiles.Enabled = true;
            // The branches only change Enabled and never Checked, so ticks survive going back and
            // choosing another source. Controls a branch does not set keep the state an earlier
            // showing left them in. A source outside these three cases leaves every enabled state
            // unchanged.
            switch (importManager.ImportSource)
            {
                case UserImportManager.ImportSources.Test:
                    this.enableComponentsTest();
                    break;

                case UserImportManager.ImportSources.Excel:
                    this.enableComponentsExcel();
                    break;

                case UserImportManager.ImportSources.Directory:
                    this.enableComponentsDirectory();
                    break;
            }
            // The lists are bound before SelectedValue is set, because SelectedValue is matched
            // against the "Key" member of bound items and finds nothing on an empty list.
            valueListBindingSourceProfile.DataSource = importManager.Profiles.Values;
            valueListbindingSourceFeatureProfile.DataSource = importManager.FeatureProfiles.Values;
            comboBoxProfile.SelectedValue = importManager.UserDefaultValues.ProfileID;
            comboBoxFeatureProfile.SelectedValue = importManager.UserDefaultValues.FeatureProfileID;
            // After any successful import, the cancel button is labelled Close, but closeResult
            // stays Cancel.
            if (importManager.SuccessfullyImportedUserEntries.Count > 0)
            {
                wizzard.closeText = Program.sResourceManager.GetString("Close");
            }
            if (importManager.UserDefaultValues != null)
            {
                if (importManager.DefaultUser != null)
                {
                    textBoxDefaultUserName.Text = importManager.DefaultUser.Name;
                }
                else
                {
                    textBoxDefaultUserName.Text = Program.sResourceManager.GetString("none");
                }
            }
            // CheckedChanged fires only on a change, and the designer sets Checked before the
            // handler is attached, so the digit boxes are brought in line with the current state
            // here.
            if (!checkBoxCreateInternalFaxNumbers.Checked)
            {
                textBoxFaxDigits.Enabled = false;
            }
            if (!checkBoxCreateInternalNumbers.Checked)
            {
                textBoxDigists.Enabled = false;
            }
            // Both login boxes are loaded from UserDefaultValues on each showing, and onNext
            // writes them back, so the values round-trip while the user moves between sheets.
            checkBox_WindowsLogin.Checked = importManager.UserDefaultValues.WindowsLoginAllowed;
            checkBox_FederatedLogin.Checked = importManager.UserDefaultValues.FederatedLoginAllowed;
            var mailServerConfigured = importManager.IsMailServerConfigured();
            groupBoxEmailNotification.Text = mailServerConfigured ? "Welcome Mail" : "Welcome Mail (Mail server not configured)";
            groupBoxEmailNotification.Enabled = mailServerConfigured;
            checkBoxSendEMail.Enabled = mailServerConfigured;
            // Unchecking here makes onNext store emailNotification as false, because a disabled
            // check box keeps its old Checked value.
            if (!mailServerConfigured)
            {
                checkBoxSendEMail.Checked = false;
            }
        }

        /// <summary>
        /// Nothing is saved on hide; settings reach the import manager only through onNext.
        /// </summary>
        public void onHide()
        {
        }

        public void onFinish()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// This goes one sheet back.
        /// </summary>
        public void onPrevious(out int offset)
        {
            offset = 1;
        }

        /// <summary>
        /// This moves one step forward and returns true after the import dialog closes; a digits
        /// box that holds no number keeps the wizard on this sheet.
        /// </summary>
        public bool onNext(out int offset)
        {
            offset = 1;
            // SetCursor returns the cursor it replaces, and each of the three return paths below
            // puts it back.
            Cursor current = wizzard.SetCursor(Cursors.WaitCursor);
            importManager.UserDefaultValues.CopyCallRoutingsAndAnnouncements = checkBoxCopyCallRoutingsAnnouncements.Checked;
            // This needs a selected profile. With an empty list SelectedValue is null and the
            // unboxing cast fails.
            importManager.UserDefaultValues.ProfileID = (int)comboBoxProfile.SelectedValue;
            // createInternal takes Checked alone, while the digit count below also needs Enabled.
            // A checked box inside a disabled panel therefore stores createInternal true with
            // DigitsOfInternalNumber 0.
            importManager.UserDefaultValues.createInternal = checkBoxCreateInternalNumbers.Checked;
            // Enabled also reads false when the enclosing panel or group box is disabled, so a
            // source that supplies internal numbers itself stores 0 digits even if the box is
            // still checked.
            if (checkBoxCreateInternalNumbers.Checked && checkBoxCreateInternalNumbers.Enabled)
            {
                // The text box accepts at most two characters, so the parsed value is at most 99.
                // The designer default is 3.
                int digits;
                // For example, the designer text "3" parses to 3 and is stored. An empty box or
                // "ab" fails, shows the message and keeps the wizard on this sheet.
                if (!int.TryParse(textBoxDigists.Text, out digits))
                {
                    wizzard.SetCursor(current);
                    MessageBox.Show("Please enter the number of digits for internal phone numbers.", "Attention", MessageBoxButtons.OK);
                    // Values assigned before this point, such as the profile ID and
                    // createInternal, stay written on the manager even though the step is refused.
                    return false;
                }
                importManager.UserDefaultValues.DigitsOfInternalNumber = digits;
            }
            else
            {
                importManager.UserDefaultValues.DigitsOfInternalNumber = 0;
            }
            if (checkBoxCreateInternalFaxNumbers.Checked && checkBoxCreateInternalFaxNumbers.Enabled)
            {
                int faxDigits;
                if (!int.TryParse(textBoxFaxDigits.Text, out faxDigits))
                {
                    wizzard.SetCursor(current);
                    MessageBox.Show("Please enter the number of digits for internal fax numbers.", "Attention", MessageBoxButtons.OK);
                    // The phone digit count stored just above remains on the manager when this
                    // check fails.
                    return false;
                }
                importManager.UserDefaultValues.DigitsOfInternalFaxNumber = faxDigits;
            }
            else
            {
                importManager.UserDefaultValues.DigitsOfInternalFaxNumber = 0;
            }
            // Enabled is stored apart from Checked so the import manager can tell whether the fax
            // client choice applies to this source.
            importManager.forwardToFaxClientEnabled = checkBoxForwardFaxClient.Enabled;
            // The same Checked value goes both to the manager and to the directory template,
            // whichever source is active.
            importManager.forwardToFaxClient = checkBoxForwardFaxClient.Checked;
            importManager.UserDirectoryImportTemplate.forwardToFaxClient = checkBoxForwardFaxClient.Checked;
            // When forwarding is unchecked, the template's and manager's faxForwarding keep
            // whatever value they already held.
            if (checkBoxFaxForwarding.Checked)
            {
                // SelectedItem is one of "TIFF", "PDF" or "TIFF+PDF". It is non-null because the
                // constructor selected index 0 and a DropDownList offers no way back to an empty
                // selection.
                importManager.UserDirectoryImportTemplate.faxForwarding = comboBoxFaxForwarding.SelectedItem.ToString();
            }
            importManager.faxForwardingEnabled = checkBoxFaxForwarding.Checked;
            if (checkBoxFaxForwarding.Checked)
            {
                importManager.faxForwarding = comboBoxFaxForwarding.SelectedItem.ToString();
            }
            // Has the same need for a selected item as the call permission profile above.
            importManager.UserDefaultValues.FeatureProfileID = (int)comboBoxFeatureProfile.SelectedValue;
            // These three settings are fixed for every run and do not depend on any control on the
            // sheet.
            importManager.allowLanPhone = true;
            importManager.emailNotification = checkBoxSendEMail.Checked;
            importManager.generatePIN = true;
            importManager.DefaultLanPhonePIN = "";
            importManager.UserDefaultValues.WindowsLoginAllowed = checkBox_WindowsLogin.Checked;
            importManager.UserDefaultValues.FederatedLoginAllowed = checkBox_FederatedLogin.Checked;
            // The new-user list is emptied before each run, since the user can go back and press
            // Next again.
            importManager.clearNewUsers();
            // A source outside these three cases runs nothing but still returns true, so the
            // wizard moves on.
            switch (importManager.ImportSource)
            {
                case UserImportManager.ImportSources.Directory:
                    // The action tells ProgressForm which job to run with the manager that now
                    // holds the values written above: directory import, test user generation or
                    // Excel import.
                    m_ProgressForm = new ProgressForm(importManager, ProgressForm.Actions.UserDirectoryImport);
                    // ShowDialog blocks until the progress form closes, so the import has finished
                    // before the cursor is restored. A form shown modally is not disposed on
                    // close, hence the explicit Dispose.
                    m_ProgressForm.ShowDialog(Parent);
                    m_ProgressForm.Dispose();
                    break;

                case UserImportManager.ImportSources.Test:
                    m_ProgressForm = new ProgressForm(importManager, ProgressForm.Actions.TestUserGeneration);
                    m_ProgressForm.ShowDialog(Parent);
                    m_ProgressForm.Dispose();
                    break;

                case UserImportManager.ImportSources.Excel:
                    m_ProgressForm = new ProgressForm(importManager, ProgressForm.Actions.UserExcelImport);
                    m_ProgressForm.ShowDialog(Parent);
                    m_ProgressForm.Dispose();
                    break;
            }
            // Reached only after the modal progress form has closed, so the wait cursor covers the
            // whole import.
            wizzard.SetCursor(current);
            return true;
        }

        /// <summary>
        /// No state to roll back: values are written only in onNext.
        /// </summary>
        public void onCancel()
        {
        }

        /// <summary>
        /// Lets the wizard host this sheet as a Form through the IWizzardSheet contract.
        /// </summary>
        public Form Form
        {
            get
            {
                return this;
            }
        }

        /// <summary>
        /// Attached in InitializeComponent after Checked is set; onShow covers the starting state
        /// that this handler misses.
        /// </summary>
        private void checkBoxCreateInternalNumbers_CheckedChanged(object sender, EventArgs e)
        {
            if (checkBoxCreateInternalNumbers.Checked)
            {
                textBoxDigists.Enabled = true;
            }
            else
            {
                textBoxDigists.Enabled = false;
            }
        }

        /// <summary>
        /// Generated users are never offered phone number creation or the fax-to-e-mail panel.
        /// Example: empty postfix with fax generation gives fax panel on, fax client off, group on.
        /// A postfix set gives fax panel off, fax client on, group on. An empty postfix without fax
        /// generation turns all three off.
        /// </summary>
        private void enableComponentsTest()
        {
            // This value is replaced by the recomputation at the end of the method; only that last
            // assignment counts.
            groupBoxImportingTelephoneNumbers.Enabled = true;
            panelCreatePhoneNumbers.Enabled = false;
            // For generated users, internal fax numbers can only be created when the template has
            // no fax postfix but generates fax numbers. Fax client forwarding needs a postfix.
            panelCreateFaxNumbers.Enabled = (importManager.UserGenerationTemplate.FaxNumberPostFixIsEmpty && importManager.UserGenerationTemplate.GenerateFaxNumber);
            checkBoxForwardFaxClient.Enabled = !importManager.UserGenerationTemplate.FaxNumberPostFixIsEmpty;
            panelSendEMail.Enabled = false;
            // The group is greyed out when none of its parts apply.
            groupBoxImportingTelephoneNumbers.Enabled = (panelCreateFaxNumbers.Enabled || checkBoxForwardFaxClient.Enabled);
        }

        /// <summary>
        /// For most template flags, a true flag turns the matching control off. Example:
        /// CallPermissionProfile true and FeatureProfile false give the call permission panel off,
        /// the feature panel on and the profile group on.
        /// </summary>
        private void enableComponentsExcel()
        {
            // The three groups are reset to enabled first, then narrowed from the template flags
            // below.
            groupBoxUseDefaultUser.Enabled = true;
            groupBoxProfiles.Enabled = true;
            groupBoxImportingTelephoneNumbers.Enabled = true;
            groupBoxUseDefaultUser.Enabled = !importManager.UserExcelImportTemplate.DefaultUser;
            PanelCallPermissionProfile.Enabled = !importManager.UserExcelImportTemplate.CallPermissionProfile;
            panelFeatureProfile.Enabled = !importManager.UserExcelImportTemplate.FeatureProfile;
            // The profile group is disabled only when the spreadsheet supplies both profiles.
            groupBoxProfiles.Enabled = (panelFeatureProfile.Enabled || PanelCallPermissionProfile.Enabled);
            panelCreatePhoneNumbers.Enabled = importManager.UserExcelImportTemplate.importPublicNumber;
            panelCreatePhoneNumbers.Enabled = !importManager.UserExcelImportTemplate.importInternalNumber;
            panelCreateFaxNumbers.Enabled = importManager.UserExcelImportTemplate.importFaxNumber;
            panelCreateFaxNumbers.Enabled = !importManager.UserExcelImportTemplate.importInternalFaxNumber;
            // When this box ends up disabled, onNext stores forwardToFaxClientEnabled as false.
            checkBoxForwardFaxClient.Enabled = !importManager.UserExcelImportTemplate.ForwardingToFaxClient;
            // E-mail fax delivery is offered only with an e-mail column, no fax forwarding column,
            // and some fax number column.
            panelSendEMail.Enabled = importManager.UserExcelImportTemplate.EmailAddress && !importManager.UserExcelImportTemplate.FaxForwarding && (importManager.UserExcelImportTemplate.importFaxNumber || importManager.UserExcelImportTemplate.importInternalFaxNumber);
            // Example: internal phone and internal fax columns present, fax client column present
            // and no e-mail column leave all four parts off, so the whole group is greyed out.
            groupBoxImportingTelephoneNumbers.Enabled = (panelCreatePhoneNumbers.Enabled || panelCreateFaxNumbers.Enabled || checkBoxForwardFaxClient.Enabled || panelSendEMail.Enabled);
            // Windows login is not offered when the spreadsheet carries an NT account column.
            // Directory imports never offer it.
            checkBox_WindowsLogin.Enabled = (!importManager.UserExcelImportTemplate.NtAccount);
        }

        /// <summary>
        /// Controls follow what the directory template imports. Example: importFaxNumber false
        /// turns off the fax panel, the fax client box and the e-mail panel. With
        /// importPublicNumber also false, both the profile group and the phone group are disabled.
        /// </summary>
        private void enableComponentsDirectory()
        {
            groupBoxProfiles.Enabled = true;
            groupBoxImportingTelephoneNumbers.Enabled = true;
            groupBoxProfiles.Enabled = importManager.UserDirectoryImportTemplate.importPublicNumber;
            panelCreatePhoneNumbers.Enabled = importManager.UserDirectoryImportTemplate.importPublicNumber;
            panelCreateFaxNumbers.Enabled = importManager.UserDirectoryImportTemplate.importFaxNumber;
            checkBoxForwardFaxClient.Enabled = importManager.UserDirectoryImportTemplate.importFaxNumber;
            panelSendEMail.Enabled = importManager.UserDirectoryImportTemplate.importFaxNumber && importManager.UserDirectoryImportTemplate.importEmailAddress;
            groupBoxImportingTelephoneNumbers.Enabled = (panelCreatePhoneNumbers.Enabled || panelCreateFaxNumbers.Enabled || checkBoxForwardFaxClient.Enabled || panelSendEMail.Enabled);
            checkBox_WindowsLogin.Enabled = false;
        }

        /// <summary>
        /// Opens the template user picker with the existing users, the current template user's ID
        /// and name, and the wizard icon.
        /// </summary>
        private void buttonSelectDefaultUser_Click(object sender, EventArgs e)
        {
            Cursor current = this.wizzard.SetCursor(Cursors.WaitCursor);
            DefaultUserForm form;
            try
            {
                // The wait cursor covers building the selection form and is restored even if that
                // throws. With no template user, ID 0 and the "none" text are passed.
                form = ((this.importManager.DefaultUser != null) ? new DefaultUserForm(this.importManager.ExisitingUsers, this.importManager.DefaultUser.UserID, this.importManager.DefaultUser.Name, this.wizzard.WizardIcon) : new DefaultUserForm(this.importManager.ExisitingUsers, 0, Program.sResourceManager.GetString("none"), this.wizzard.WizardIcon));
            }
            finally
            {
                this.wizzard.SetCursor(current);
            }
            // Only an OK result changes anything on the manager; SetDefaultUser receives the ID
            // chosen in the picker.
            form.ShowDialog();
            if (form.DialogResult == DialogResult.OK)
            {
                this.textBoxDefaultUserName.Text = form.SelectedUserName;
                this.importManager.SetDefaultUser(form.SelectedUserID);
            }
            // The profile combos follow the template user whenever one is set, even when the
            // dialog was cancelled.
            if (this.importManager.DefaultUser != null)
            {
                this.comboBoxFeatureProfile.SelectedValue = this.importManager.DefaultUser.FeatureProfileID;
                this.comboBoxProfile.SelectedValue = this.importManager.DefaultUser.ProfileID;
            }
        }  
        /// <summary>
        /// The designer starts this box unchecked and the combo disabled, so the two begin in step
        /// without a call here.
        /// </summary>
        private void checkBoxFaxForwarding_CheckedChanged(object sender, EventArgs e)
        {
            comboBoxFaxForwarding.Enabled = checkBoxFaxForwarding.Checked;
        }

        /// <summary>
        /// Mirrors the phone digit handler for the fax digit box; onShow handles the starting
        /// state.
        /// </summary>
        private void checkBoxCreateInternalFaxNumbers_CheckedChanged(object sender, EventArgs e)
        {
            if (checkBoxCreateInternalFaxNumbers.Checked)
            {
                textBoxFaxDigits.Enabled = true;
            }
            else
            {
                textBoxFaxDigits.Enabled = false;
            }
        }

        /// <summary>
        /// Click is raised after the check state has toggled, so Checked is the new state. Only
        /// checking the box asks for confirmation, and answering No unchecks it again.
        /// </summary>
        private void checkBoxCopyCallRoutingsAnnouncements_Click(object sender, EventArgs e)
        {
            if (checkBoxCopyCallRoutingsAnnouncements.Checked)
            {
                DialogResult result = MessageBox.Show("It is recommended to use globally stored files instead of copying call routings to every imported user. Do you want to proceed?", "Attention", MessageBoxButtons.YesNo);
                if (result == DialogResult.Yes)
                {
                    // Yes leaves the box checked as the click left it; No reverts the tick.
                    checkBoxCopyCallRoutingsAnnouncements.Checked = true;
                }
                else
                {
                    checkBoxCopyCallRoutingsAnnouncements.Checked = false;
                }
            }
        }

        /// <summary>
        /// components owns the three binding sources created with it; the base call disposes the
        /// child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds five group boxes, the two profile combos bound to ValueList binding sources with
        /// Key as value and Text as display, the two digit boxes (two characters at most, default
        /// "3") and the fax format list. checkBoxForwardFaxClient sits directly in the phone group
        /// rather than in a panel, which is why its Enabled is set on its own in the source
        /// branches.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.groupBoxProfiles = new System.Windows.Forms.GroupBox();
            this.panelFeatureProfile = new System.Windows.Forms.Panel();
            this.comboBoxFeatureProfile = new System.Windows.Forms.ComboBox();
            this.valueListbindingSourceFeatureProfile = new System.Windows.Forms.BindingSource(this.components);
            this.label3 = new System.Windows.Forms.Label();
            this.PanelCallPermissionProfile = new System.Windows.Forms.Panel();
            this.label1 = new System.Windows.Forms.Label();
            this.comboBoxProfile = new System.Windows.Forms.ComboBox();
            this.valueListBindingSourceProfile = new System.Windows.Forms.BindingSource(this.components);
            this.valueListBindingSouceLocation = new System.Windows.Forms.BindingSource(this.components);
            this.checkBoxSendEMail = new System.Windows.Forms.CheckBox();
            this.buttonSelectDefaultUser = new System.Windows.Forms.Button();
            this.textBoxDefaultUserName = new System.Windows.Forms.TextBox();
            this.groupBoxUseDefaultUser = new System.Windows.Forms.GroupBox();
            this.checkBoxCopyCallRoutingsAnnouncements = new System.Windows.Forms.CheckBox();
            this.label11 = new System.Windows.Forms.Label();
            this.groupBoxEmailNotification = new System.Windows.Forms.GroupBox();
            this.checkBoxCreateInternalNumbers = new System.Windows.Forms.CheckBox();
            this.checkBoxCreateInternalFaxNumbers = new System.Windows.Forms.CheckBox();
            this.textBoxFaxDigits = new System.Windows.Forms.TextBox();
            this.checkBoxFaxForwarding = new System.Windows.Forms.CheckBox();
            this.label10 = new System.Windows.Forms.Label();
            this.checkBoxForwardFaxClient = new System.Windows.Forms.CheckBox();
            this.groupBoxImportingTelephoneNumbers = new System.Windows.Forms.GroupBox();
            this.panelSendEMail = new System.Windows.Forms.Panel();
            this.labelFiles = new System.Windows.Forms.Label();
            this.comboBoxFaxForwarding = new System.Windows.Forms.ComboBox();
            this.panelCreateFaxNumbers = new System.Windows.Forms.Panel();
            this.panelCreatePhoneNumbers = new System.Windows.Forms.Panel();
            this.textBoxDigists = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.checkBox_FederatedLogin = new System.Windows.Forms.CheckBox();
            this.checkBox_WindowsLogin = new System.Windows.Forms.CheckBox();
            this.groupBoxProfiles.SuspendLayout();
            this.panelFeatureProfile.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.valueListbindingSourceFeatureProfile)).BeginInit();
            this.PanelCallPermissionProfile.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.valueListBindingSourceProfile)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.valueListBindingSouceLocation)).BeginInit();
            this.groupBoxUseDefaultUser.SuspendLayout();
            this.groupBoxEmailNotification.SuspendLayout();
            this.groupBoxImportingTelephoneNumbers.SuspendLayout();
            this.panelSendEMail.SuspendLayout();
            this.panelCreateFaxNumbers.SuspendLayout();
            this.panelCreatePhoneNumbers.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBoxProfiles
            // 
            this.groupBoxProfiles.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBoxProfiles.Controls.Add(this.panelFeatureProfile);
            this.groupBoxProfiles.Controls.Add(this.PanelCallPermissionProfile);
            this.groupBoxProfiles.Location = new System.Drawing.Point(12, 80);
            this.groupBoxProfiles.Name = "groupBoxProfiles";
            this.groupBoxProfiles.Size = new System.Drawing.Size(521, 79);
            this.groupBoxProfiles.TabIndex = 1;
            this.groupBoxProfiles.TabStop = false;
            this.groupBoxProfiles.Text = "User Profiles";
            // 
            // panelFeatureProfile
            // 
            this.panelFeatureProfile.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panelFeatureProfile.Controls.Add(this.comboBoxFeatureProfile);
            this.panelFeatureProfile.Controls.Add(this.label3);
            this.panelFeatureProfile.Location = new System.Drawing.Point(6, 46);
            this.panelFeatureProfile.Name = "panelFeatureProfile";
            this.panelFeatureProfile.Size = new System.Drawing.Size(509, 27);
            this.panelFeatureProfile.TabIndex = 5;
            // 
            // comboBoxFeatureProfile
            // 
            this.comboBoxFeatureProfile.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.comboBoxFeatureProfile.DataSource = this.valueListbindingSourceFeatureProfile;
            this.comboBoxFeatureProfile.DisplayMember = "Text";
            this.comboBoxFeatureProfile.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxFeatureProfile.FormattingEnabled = true;
            this.comboBoxFeatureProfile.Location = new System.Drawing.Point(229, 3);
            this.comboBoxFeatureProfile.Name = "comboBoxFeatureProfile";
            this.comboBoxFeatureProfile.Size = new System.Drawing.Size(277, 25);
            this.comboBoxFeatureProfile.TabIndex = 3;
            this.comboBoxFeatureProfile.ValueMember = "Key";
            // 
            // valueListbindingSourceFeatureProfile
            // 
            this.valueListbindingSourceFeatureProfile.DataSource = typeof(SWConfigDataClientLib.Proxies.ValueList);
            // 
            // label3
            // 
            this.label3.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label3.Location = new System.Drawing.Point(2, 6);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(132, 13);
            this.label3.TabIndex = 2;
            this.label3.Text = "&Feature Profile:";
            // 
            // PanelCallPermissionProfile
            // 
            this.PanelCallPermissionProfile.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.PanelCallPermissionProfile.Controls.Add(this.label1);
            this.PanelCallPermissionProfile.Controls.Add(this.comboBoxProfile);
            this.PanelCallPermissionProfile.Location = new System.Drawing.Point(6, 16);
            this.PanelCallPermissionProfile.Name = "PanelCallPermissionProfile";
            this.PanelCallPermissionProfile.Size = new System.Drawing.Size(509, 27);
            this.PanelCallPermissionProfile.TabIndex = 4;
            // 
            // label1
            // 
            this.label1.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label1.Location = new System.Drawing.Point(3, 5);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(221, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "C&all Permission Profile:";
            // 
            // comboBoxProfile
            // 
            this.comboBoxProfile.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.comboBoxProfile.DataSource = this.valueListBindingSourceProfile;
            this.comboBoxProfile.DisplayMember = "Text";
            this.comboBoxProfile.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxProfile.FormattingEnabled = true;
            this.comboBoxProfile.Location = new System.Drawing.Point(229, 2);
            this.comboBoxProfile.Name = "comboBoxProfile";
            this.comboBoxProfile.Size = new System.Drawing.Size(277, 25);
            this.comboBoxProfile.TabIndex = 1;
            this.comboBoxProfile.ValueMember = "Key";
            // 
            // valueListBindingSourceProfile
            // 
            this.valueListBindingSourceProfile.DataSource = typeof(SWConfigDataClientLib.Proxies.ValueList);
            // 
            // valueListBindingSouceLocation
            // 
            this.valueListBindingSouceLocation.DataSource = typeof(SWConfigDataClientLib.Proxies.ValueList);
            // 
            // checkBoxSendEMail
            // 
            this.checkBoxSendEMail.AutoSize = true;
            this.checkBoxSendEMail.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.checkBoxSendEMail.Location = new System.Drawing.Point(13, 20);
            this.checkBoxSendEMail.Name = "checkBoxSendEMail";
            this.checkBoxSendEMail.Size = new System.Drawing.Size(257, 21);
            this.checkBoxSendEMail.TabIndex = 0;
            this.checkBoxSendEMail.Text = "&Send e-mail notifications to all users";
            this.checkBoxSendEMail.UseVisualStyleBackColor = true;
            // 
            // buttonSelectDefaultUser
            // 
            this.buttonSelectDefaultUser.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonSelectDefaultUser.BackColor = System.Drawing.SystemColors.Control;
            this.buttonSelectDefaultUser.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.buttonSelectDefaultUser.Location = new System.Drawing.Point(479, 19);
            this.buttonSelectDefaultUser.Name = "buttonSelectDefaultUser";
            this.buttonSelectDefaultUser.Size = new System.Drawing.Size(36, 20);
            this.buttonSelectDefaultUser.TabIndex = 2;
            this.buttonSelectDefaultUser.Text = "...";
            this.buttonSelectDefaultUser.UseVisualStyleBackColor = true;
            this.buttonSelectDefaultUser.Click += new System.EventHandler(this.buttonSelectDefaultUser_Click);
            // 
            // textBoxDefaultUserName
            // 
            this.textBoxDefaultUserName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxDefaultUserName.Location = new System.Drawing.Point(235, 19);
            this.textBoxDefaultUserName.Name = "textBoxDefaultUserName";
            this.textBoxDefaultUserName.ReadOnly = true;
            this.textBoxDefaultUserName.Size = new System.Drawing.Size(238, 23);
            this.textBoxDefaultUserName.TabIndex = 1;
            // 
            // groupBoxUseDefaultUser
            // 
            this.groupBoxUseDefaultUser.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBoxUseDefaultUser.Controls.Add(this.checkBoxCopyCallRoutingsAnnouncements);
            this.groupBoxUseDefaultUser.Controls.Add(this.label11);
            this.groupBoxUseDefaultUser.Controls.Add(this.textBoxDefaultUserName);
            this.groupBoxUseDefaultUser.Controls.Add(this.buttonSelectDefaultUser);
            this.groupBoxUseDefaultUser.Location = new System.Drawing.Point(12, 2);
            this.groupBoxUseDefaultUser.Name = "groupBoxUseDefaultUser";
            this.groupBoxUseDefaultUser.Size = new System.Drawing.Size(521, 72);
            this.groupBoxUseDefaultUser.TabIndex = 0;
            this.groupBoxUseDefaultUser.TabStop = false;
            this.groupBoxUseDefaultUser.Text = "Template User";
            // 
            // checkBoxCopyCallRoutingsAnnouncements
            // 
            this.checkBoxCopyCallRoutingsAnnouncements.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.checkBoxCopyCallRoutingsAnnouncements.Location = new System.Drawing.Point(235, 45);
            this.checkBoxCopyCallRoutingsAnnouncements.Name = "checkBoxCopyCallRoutingsAnnouncements";
            this.checkBoxCopyCallRoutingsAnnouncements.Size = new System.Drawing.Size(272, 17);
            this.checkBoxCopyCallRoutingsAnnouncements.TabIndex = 3;
            this.checkBoxCopyCallRoutingsAnnouncements.Text = "&Copy call routings and announcements";
            this.checkBoxCopyCallRoutingsAnnouncements.UseVisualStyleBackColor = true;
            this.checkBoxCopyCallRoutingsAnnouncements.Click += new System.EventHandler(this.checkBoxCopyCallRoutingsAnnouncements_Click);
            // 
            // label11
            // 
            this.label11.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label11.Location = new System.Drawing.Point(8, 22);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(160, 13);
            this.label11.TabIndex = 0;
            this.label11.Text = "&User to be used as template:";
            // 
            // groupBoxEmailNotification
            // 
            this.groupBoxEmailNotification.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBoxEmailNotification.Controls.Add(this.checkBoxSendEMail);
            this.groupBoxEmailNotification.Location = new System.Drawing.Point(12, 355);
            this.groupBoxEmailNotification.Name = "groupBoxEmailNotification";
            this.groupBoxEmailNotification.Size = new System.Drawing.Size(521, 50);
            this.groupBoxEmailNotification.TabIndex = 3;
            this.groupBoxEmailNotification.TabStop = false;
            this.groupBoxEmailNotification.Text = "Welcome Mail";
            // 
            // checkBoxCreateInternalNumbers
            // 
            this.checkBoxCreateInternalNumbers.Checked = true;
            this.checkBoxCreateInternalNumbers.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxCreateInternalNumbers.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.checkBoxCreateInternalNumbers.Location = new System.Drawing.Point(5, 3);
            this.checkBoxCreateInternalNumbers.Name = "checkBoxCreateInternalNumbers";
            this.checkBoxCreateInternalNumbers.Size = new System.Drawing.Size(220, 17);
            this.checkBoxCreateInternalNumbers.TabIndex = 0;
            this.checkBoxCreateInternalNumbers.Text = "C&reate internal phone numbers from last";
            this.checkBoxCreateInternalNumbers.UseVisualStyleBackColor = true;
            this.checkBoxCreateInternalNumbers.CheckedChanged += new System.EventHandler(this.checkBoxCreateInternalNumbers_CheckedChanged);
            // 
            // checkBoxCreateInternalFaxNumbers
            // 
            this.checkBoxCreateInternalFaxNumbers.Checked = true;
            this.checkBoxCreateInternalFaxNumbers.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxCreateInternalFaxNumbers.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.checkBoxCreateInternalFaxNumbers.Location = new System.Drawing.Point(6, 3);
            this.checkBoxCreateInternalFaxNumbers.Name = "checkBoxCreateInternalFaxNumbers";
            this.checkBoxCreateInternalFaxNumbers.Size = new System.Drawing.Size(220, 17);
            this.checkBoxCreateInternalFaxNumbers.TabIndex = 3;
            this.checkBoxCreateInternalFaxNumbers.Text = "Cr&eate internal fax numbers from last";
            this.checkBoxCreateInternalFaxNumbers.UseVisualStyleBackColor = true;
            this.checkBoxCreateInternalFaxNumbers.CheckedChanged += new System.EventHandler(this.checkBoxCreateInternalFaxNumbers_CheckedChanged);
            // 
            // textBoxFaxDigits
            // 
            this.textBoxFaxDigits.Location = new System.Drawing.Point(232, 1);
            this.textBoxFaxDigits.MaxLength = 2;
            this.textBoxFaxDigits.Multiline = true;
            this.textBoxFaxDigits.Name = "textBoxFaxDigits";
            this.textBoxFaxDigits.Size = new System.Drawing.Size(37, 20);
            this.textBoxFaxDigits.TabIndex = 4;
            this.textBoxFaxDigits.Text = "3";
            // 
            // checkBoxFaxForwarding
            // 
            this.checkBoxFaxForwarding.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.checkBoxFaxForwarding.Location = new System.Drawing.Point(6, 5);
            this.checkBoxFaxForwarding.Name = "checkBoxFaxForwarding";
            this.checkBoxFaxForwarding.Size = new System.Drawing.Size(220, 17);
            this.checkBoxFaxForwarding.TabIndex = 7;
            this.checkBoxFaxForwarding.Text = "Sen&d faxes to user\'s e-mail as";
            this.checkBoxFaxForwarding.UseVisualStyleBackColor = true;
            this.checkBoxFaxForwarding.CheckedChanged += new System.EventHandler(this.checkBoxFaxForwarding_CheckedChanged);
            // 
            // label10
            // 
            this.label10.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label10.Location = new System.Drawing.Point(275, 4);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(180, 13);
            this.label10.TabIndex = 5;
            this.label10.Text = "digits of the public fax number.";
            // 
            // checkBoxForwardFaxClient
            // 
            this.checkBoxForwardFaxClient.Checked = true;
            this.checkBoxForwardFaxClient.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxForwardFaxClient.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.checkBoxForwardFaxClient.Location = new System.Drawing.Point(12, 69);
            this.checkBoxForwardFaxClient.Name = "checkBoxForwardFaxClient";
            this.checkBoxForwardFaxClient.Size = new System.Drawing.Size(220, 17);
            this.checkBoxForwardFaxClient.TabIndex = 6;
            this.checkBoxForwardFaxClient.Text = "&Send faxes to user\'s FaxClient";
            this.checkBoxForwardFaxClient.UseVisualStyleBackColor = true;
            // 
            // groupBoxImportingTelephoneNumbers
            // 
            this.groupBoxImportingTelephoneNumbers.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBoxImportingTelephoneNumbers.Controls.Add(this.panelSendEMail);
            this.groupBoxImportingTelephoneNumbers.Controls.Add(this.panelCreateFaxNumbers);
            this.groupBoxImportingTelephoneNumbers.Controls.Add(this.panelCreatePhoneNumbers);
            this.groupBoxImportingTelephoneNumbers.Controls.Add(this.checkBoxForwardFaxClient);
            this.groupBoxImportingTelephoneNumbers.Location = new System.Drawing.Point(12, 165);
            this.groupBoxImportingTelephoneNumbers.Name = "groupBoxImportingTelephoneNumbers";
            this.groupBoxImportingTelephoneNumbers.Size = new System.Drawing.Size(521, 120);
            this.groupBoxImportingTelephoneNumbers.TabIndex = 2;
            this.groupBoxImportingTelephoneNumbers.TabStop = false;
            this.groupBoxImportingTelephoneNumbers.Text = "Phone Numbers and Fax Forwardings";
            // 
            // panelSendEMail
            // 
            this.panelSendEMail.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panelSendEMail.Controls.Add(this.checkBoxFaxForwarding);
            this.panelSendEMail.Controls.Add(this.labelFiles);
            this.panelSendEMail.Controls.Add(this.comboBoxFaxForwarding);
            this.panelSendEMail.Location = new System.Drawing.Point(6, 86);
            this.panelSendEMail.Name = "panelSendEMail";
            this.panelSendEMail.Size = new System.Drawing.Size(509, 28);
            this.panelSendEMail.TabIndex = 4;
            // 
            // labelFiles
            // 
            this.labelFiles.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.labelFiles.Location = new System.Drawing.Point(339, 6);
            this.labelFiles.Name = "labelFiles";
            this.labelFiles.Size = new System.Drawing.Size(71, 13);
            this.labelFiles.TabIndex = 9;
            this.labelFiles.Text = "attachment.";
            // 
            // comboBoxFaxForwarding
            // 
            this.comboBoxFaxForwarding.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxFaxForwarding.Enabled = false;
            this.comboBoxFaxForwarding.Items.AddRange(new object[] {
            "TIFF",
            "PDF",
            "TIFF+PDF"});
            this.comboBoxFaxForwarding.Location = new System.Drawing.Point(232, 3);
            this.comboBoxFaxForwarding.Name = "comboBoxFaxForwarding";
            this.comboBoxFaxForwarding.Size = new System.Drawing.Size(101, 25);
            this.comboBoxFaxForwarding.TabIndex = 8;
            // 
            // panelCreateFaxNumbers
            // 
            this.panelCreateFaxNumbers.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panelCreateFaxNumbers.Controls.Add(this.checkBoxCreateInternalFaxNumbers);
            this.panelCreateFaxNumbers.Controls.Add(this.textBoxFaxDigits);
            this.panelCreateFaxNumbers.Controls.Add(this.label10);
            this.panelCreateFaxNumbers.Location = new System.Drawing.Point(6, 43);
            this.panelCreateFaxNumbers.Name = "panelCreateFaxNumbers";
            this.panelCreateFaxNumbers.Size = new System.Drawing.Size(509, 24);
            this.panelCreateFaxNumbers.TabIndex = 4;
            // 
            // panelCreatePhoneNumbers
            // 
            this.panelCreatePhoneNumbers.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panelCreatePhoneNumbers.Controls.Add(this.checkBoxCreateInternalNumbers);
            this.panelCreatePhoneNumbers.Controls.Add(this.textBoxDigists);
            this.panelCreatePhoneNumbers.Controls.Add(this.label4);
            this.panelCreatePhoneNumbers.Location = new System.Drawing.Point(6, 17);
            this.panelCreatePhoneNumbers.Name = "panelCreatePhoneNumbers";
            this.panelCreatePhoneNumbers.Size = new System.Drawing.Size(509, 23);
            this.panelCreatePhoneNumbers.TabIndex = 10;
            // 
            // textBoxDigists
            // 
            this.textBoxDigists.Location = new System.Drawing.Point(232, 0);
            this.textBoxDigists.MaxLength = 2;
            this.textBoxDigists.Name = "textBoxDigists";
            this.textBoxDigists.Size = new System.Drawing.Size(37, 23);
            this.textBoxDigists.TabIndex = 1;
            this.textBoxDigists.Text = "3";
            // 
            // label4
            // 
            this.label4.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label4.Location = new System.Drawing.Point(275, 4);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(174, 16);
            this.label4.TabIndex = 2;
            this.label4.Text = "digits of the public phone number.";
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox1.Controls.Add(this.checkBox_FederatedLogin);
            this.groupBox1.Controls.Add(this.checkBox_WindowsLogin);
            this.groupBox1.Location = new System.Drawing.Point(10, 285);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(521, 62);
            this.groupBox1.TabIndex = 4;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Login";
            // 
            // checkBox_FederatedLogin
            // 
            this.checkBox_FederatedLogin.AutoSize = true;
            this.checkBox_FederatedLogin.Location = new System.Drawing.Point(15, 35);
            this.checkBox_FederatedLogin.Name = "checkBox_FederatedLogin";
            this.checkBox_FederatedLogin.Size = new System.Drawing.Size(193, 21);
            this.checkBox_FederatedLogin.TabIndex = 1;
            this.checkBox_FederatedLogin.Text = "Federated Authentication ";
            this.checkBox_FederatedLogin.UseVisualStyleBackColor = true;
            // 
            // checkBox_WindowsLogin
            // 
            this.checkBox_WindowsLogin.AutoSize = true;
            this.checkBox_WindowsLogin.Location = new System.Drawing.Point(15, 17);
            this.checkBox_WindowsLogin.Name = "checkBox_WindowsLogin";
            this.checkBox_WindowsLogin.Size = new System.Drawing.Size(184, 21);
            this.checkBox_WindowsLogin.TabIndex = 0;
            this.checkBox_WindowsLogin.Text = "Windows Authentication ";
            this.checkBox_WindowsLogin.UseVisualStyleBackColor = true;
            // 
            // DefaultValuesForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 17F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(545, 414);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.groupBoxProfiles);
            this.Controls.Add(this.groupBoxEmailNotification);
            this.Controls.Add(this.groupBoxUseDefaultUser);
            this.Controls.Add(this.groupBoxImportingTelephoneNumbers);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "DefaultValuesForm";
            this.groupBoxProfiles.ResumeLayout(false);
            this.panelFeatureProfile.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.valueListbindingSourceFeatureProfile)).EndInit();
            this.PanelCallPermissionProfile.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.valueListBindingSourceProfile)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.valueListBindingSouceLocation)).EndInit();
            this.groupBoxUseDefaultUser.ResumeLayout(false);
            this.groupBoxUseDefaultUser.PerformLayout();
            this.groupBoxEmailNotification.ResumeLayout(false);
            this.groupBoxEmailNotification.PerformLayout();
            this.groupBoxImportingTelephoneNumbers.ResumeLayout(false);
            this.panelSendEMail.ResumeLayout(false);
            this.panelCreateFaxNumbers.ResumeLayout(false);
            this.panelCreateFaxNumbers.PerformLayout();
            this.panelCreatePhoneNumbers.ResumeLayout(false);
            this.panelCreatePhoneNumbers.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);

        }
    }
}
