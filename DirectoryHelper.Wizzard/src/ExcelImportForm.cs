/*
 * Lets the user pick an .xlsx workbook, choose one worksheet, map each user property to a column
 * of that sheet's header row, and then turn every data row into a user on the import manager's
 * Excel template. Selecting a file opens an ExcelPackage and lists its sheets; choosing a sheet
 * rebuilds the grid, fills each row's combo box with the header texts and pre-selects columns by
 * keyword. onNext walks the grid, turns each choice into a one-based sheet column or -1, sets the
 * template's import flags and calls ReadExcelFile, which reads from row 2 down and stops at the
 * first empty username or a password without a login. The row order set up in initGridDataViewRows
 * is shared by the grid, the switch in onNext and the keyword matcher.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using IpPbx;
using OfficeOpenXml;

namespace DirectoryHelper.Wizzard {
  public partial class ExcelImportForm : Form, IWizzardSheet {

    /// <summary>
    /// Placeholder offered in every optional row; onNext compares cell values against it to map a
    /// property to -1 (not imported). It is never added to sheetColumnNames.
    /// </summary>
    protected static readonly string doNotImportString = "<do not import>";
    /// <summary>
    /// Host wizard whose buttons, header and size onShow sets; the file dialog handler also enables
    /// its Next button.
    /// </summary>
    protected IWizzard wizzard;
    /// <summary>
    /// Shared import manager; onShow replaces its UserExcelImportTemplate, and onNext and
    /// ReadExcelFile write flags and users into that template.
    /// </summary>
    protected DirectoryHelper.ImportManager.UserImportManager userImportManager;
    /// <summary>
    /// Open workbook, null until a file has been loaded; onShow, the sheet handler and
    /// ReadExcelFile each check for null before using it.
    /// </summary>
    protected ExcelPackage excelPackage;
    /// <summary>
    /// Header-row texts of the current sheet in column order, rebuilt on each sheet change; onNext
    /// turns a header's position here into a column number. Null until a sheet has been read.
    /// </summary>
    private List<string> sheetColumnNames = null;

    // checking for special error conditions
    private bool hasEmptyUsernames = false;
    /// <summary>
    /// Both flags are set by ReadExcelFile when it stops early and read by onNext right after, so
    /// the plain false it returns can be told apart by cause and the matching message shown.
    /// </summary>
    private bool hasPasswordButNoLogin = false;

    /// <summary>
    /// Builds the designer controls first so the grid exists, then fills it with the property rows;
    /// no workbook is loaded yet, so onShow keeps Next disabled.
    /// </summary>
    public ExcelImportForm(IWizzard wizzard, DirectoryHelper.ImportManager.UserImportManager ImportManager) {
      InitializeComponent();
      this.userImportManager = ImportManager;
      this.wizzard = wizzard;
      this.excelPackage = null;
      
      this.initGridDataViewRows();
    }

    /// <summary>
    /// Removes the grid's default selection when the form first appears, so no row starts
    /// highlighted.
    /// </summary>
    private void ExcelImportForm_Shown(object sender, EventArgs e) {
      excelDataGridView.ClearSelection();
    }

    /// <summary>
    /// fills the gridview (used for detecting column names and mapping from user properties to excel columns) with initial values
    /// </summary>
    private void initGridDataViewRows() {
      // Each pair holds the grid label and whether the row gets the placeholder; only Username has
      // false, so its combo starts empty and must take a sheet column. The order here is the row
      // order that onNext's switch and the header matcher index into, e.g. row 4 is Public Number
      // and row 22 is Calendar Access Mailbox.
      List<KeyValuePair<string, bool>> columnNames = new List<KeyValuePair<string, bool>>();
      // name is always there
      columnNames.Add(new KeyValuePair<string, bool>("Username", false));
      columnNames.Add(new KeyValuePair<string, bool>("Login", true));
      columnNames.Add(new KeyValuePair<string, bool>("Password", true));
      columnNames.Add(new KeyValuePair<string, bool>("E-Mail Address", true));
      columnNames.Add(new KeyValuePair<string, bool>("Public Number", true));
      columnNames.Add(new KeyValuePair<string, bool>("Internal Number", true));
      columnNames.Add(new KeyValuePair<string, bool>("Fax Number", true));
      columnNames.Add(new KeyValuePair<string, bool>("Internal Fax Number", true));
      columnNames.Add(new KeyValuePair<string, bool>("Forward to Fax Client", true));
      columnNames.Add(new KeyValuePair<string, bool>("Fax Forwarding", true));
      columnNames.Add(new KeyValuePair<string, bool>("Mobile Number", true));
      columnNames.Add(new KeyValuePair<string, bool>("VelvodexPhone PIN", true));
      columnNames.Add(new KeyValuePair<string, bool>("VelvodexPhone MAC Address", true));
      columnNames.Add(new KeyValuePair<string, bool>("VelvodexPhone Auto Login", true));
      columnNames.Add(new KeyValuePair<string, bool>("SIP UserID", true));
      columnNames.Add(new KeyValuePair<string, bool>("SIP Username", true));
      columnNames.Add(new KeyValuePair<string, bool>("SIP Password", true));
      columnNames.Add(new KeyValuePair<string, bool>("Comment", true));
      columnNames.Add(new KeyValuePair<string, bool>("NT Account", true));
      columnNames.Add(new KeyValuePair<string, bool>("Default User", true));
      columnNames.Add(new KeyValuePair<string, bool>("Call Permission Profile", true));
      columnNames.Add(new KeyValuePair<string, bool>("Feature Profile", true));
      columnNames.Add(new KeyValuePair<string, bool>("Calendar Access Mailbox", true));
      // Clearing first lets this run again on every sheet change, which drops the previous sheet's
      // header items together with any selections made in them.
      this.excelDataGridView.Rows.Clear();
      foreach(var nameEntry in columnNames.ToArray()) {
        // The new row's first cell gets the label; the combo cell has no items until the
        // placeholder here or the headers in the sheet handler are added.
        excelDataGridView.Rows.Add(new object[] { nameEntry.Key });// name is always required in excel sheet
        if(nameEntry.Value) {
          // The row just added is the last one, so Count - 1 addresses it.
          DataGridViewComboBoxCell comboBoxCell = (DataGridViewComboBoxCell)excelDataGridView.Rows[excelDataGridView.Rows.Count - 1].Cells["GridExcelColumn"];
          // Items.Add returns the position of the new item, which is then used to select the
          // placeholder as the starting value.
          int rowIndex = comboBoxCell.Items.Add(doNotImportString);
          comboBoxCell.Value = comboBoxCell.Items[rowIndex];
        }
      }
    }

    #region IWizzardSheet	Members
    /// <summary>
    /// Configures the host wizard each time this sheet appears: enlarged size, header text, Cancel
    /// as the close action, Back enabled, Finish disabled, and Next enabled only once a workbook is
    /// open.
    /// </summary>
    public void onShow() {
      this.wizzard.SetMaxSize(true);
      this.wizzard.SheetHeader = Program.sResourceManager.GetString("SheetHeader_ExcelImport");
      this.wizzard.closeEnabled = true;
      this.wizzard.closeResult = DialogResult.Cancel;
      this.wizzard.closeText = Program.sResourceManager.GetString("Cancel");
      this.wizzard.previousEnabled = true;
      this.wizzard.finishEnabled = false;
      if(excelPackage == null) {
        this.wizzard.nextEnabled = false;
      }
      else {
        this.wizzard.nextEnabled = true;
      }

      // initialize the UserExcelImportTemplate instance
      this.userImportManager.UserExcelImportTemplate = new ImportManager.UserExcelImportTemplate(this.userImportManager);
    }

    public void onHide() { }

    public void onFinish() {
      throw new Exception("The method or operation is not implemented.");
    }

    /// <summary>
    /// Tells the wizard to move back one sheet.
    /// </summary>
    public void onPrevious(out int offset) {
      offset = 1;
    }

    /// <summary>
    /// Turns the grid mapping into column numbers, reads the sheet into the template and returns
    /// whether the wizard may advance, by three sheets. On each false result the template's import
    /// list is emptied, so no partial set of users from this read remains.
    /// </summary>
    public bool onNext(out int offset) {
      // Assigned before any check so the out value is set on every return path; the wizard only
      // acts on it when true is returned.
      offset = 3;

      // Every key starts at -1, the value ReadExcelFile treats as not mapped; the switch below
      // overwrites each key with the choice of its row.
      Dictionary<string, int> inputs = new Dictionary<string, int>();
      inputs["name"] = -1;
      inputs["login"] = -1;
      inputs["password"] = -1;
      inputs["email"] = -1;
      inputs["publicNumber"] = -1;
      inputs["internalNumber"] = -1;
      inputs["publicFaxNumber"] = -1;
      inputs["internalFaxNumber"] = -1;
      inputs["forwardToFaxClient"] = -1;
      inputs["faxForwarding"] = -1;
      inputs["mobileNumber"] = -1;
      inputs["velvodexPhonePin"] = -1;
      inputs["velvodexPhoneMac"] = -1;
      inputs["velvodexPhoneAutoLogin"] = -1;
      inputs["sipUserId"] = -1;
      inputs["sipUserName"] = -1;
      inputs["sipPassword"] = -1;
      inputs["comment"] = -1;
      inputs["ntAccount"] = -1;
      inputs["defaultUser"] = -1;
      inputs["callPermissionProfile"] = -1;
      inputs["featureProfile"] = -1;
      inputs["calendarAccessMailbox"] = -1;

      // Rows are matched to properties by position through row.Index; the label text in the first
      // cell is never read here.
      foreach(DataGridViewRow row in this.excelDataGridView.Rows) {
        DataGridViewComboBoxCell cell = (DataGridViewComboBoxCell)row.Cells["GridExcelColumn"];
        // Holds either a header text from sheetColumnNames or the placeholder string.
        string selectedCol = (string)cell.Value;

        // set user import properties
        int index = this.sheetColumnNames.IndexOf(selectedCol) + this.excelPackage.Workbook.Worksheets[this.comboBoxSelectedSheet.SelectedItem.ToString()].Dimension.Start.Column;
        // IndexOf is zero-based and the grid shows headers in sheet order starting at the used
        // range's first column, so adding that start column gives the one-based column number that
        // EPPlus Cells expects; with the range starting at column A the third header becomes column 3.
        // The placeholder is never in sheetColumnNames, so without this check it would give -1 plus
        // the start column instead of the -1 that ReadExcelFile treats as not mapped.
        if(cell.Value.Equals(doNotImportString)) {
          index = -1;
        }

        // Each case number is a row position from initGridDataViewRows. Several cases also record
        // on the template, and for public and fax numbers on the default values, whether the
        // column is mapped at all; a mapped Public Number column sets importPublicNumber and
        // importPublic to true.
        switch(row.Index) {
          case 0:
            inputs["name"] = index;
            break;
          case 1:
            inputs["login"] = index;
            break;
          case 2:
            inputs["password"] = index;
            break;
          case 3:
            this.userImportManager.UserExcelImportTemplate.EmailAddress = !(index == -1);
            inputs["email"] = index;
            break;
          case 4:
            inputs["publicNumber"] = index;
            this.userImportManager.UserExcelImportTemplate.importPublicNumber = !(index == -1);
            this.userImportManager.UserDefaultValues.importPublic = !(index == -1);
            break;
          case 5:
            inputs["internalNumber"] = index;
            this.userImportManager.UserExcelImportTemplate.importInternalNumber = !(index == -1);
            break;
          case 6:
            inputs["publicFaxNumber"] = index;
            this.userImportManager.UserExcelImportTemplate.importFaxNumber = !(index == -1);
            this.userImportManager.UserDefaultValues.importPublicFax = !(index == -1);
            break;
          case 7:
            inputs["internalFaxNumber"] = index;
            this.userImportManager.UserExcelImportTemplate.importInternalFaxNumber = !(index == -1);
            break;
          case 8:
            this.userImportManager.UserExcelImportTemplate.ForwardingToFaxClient = !(index == -1);
            inputs["forwardToFaxClient"] = index;
            break;
          case 9:
            this.userImportManager.UserExcelImportTemplate.FaxForwarding = !(index == -1);
            inputs["faxForwarding"] = index;
            break;
          case 10:
            inputs["mobileNumber"] = index;
            break;
          case 11:
            inputs["velvodexPhonePin"] = index;
            break;
          case 12:
            inputs["velvodexPhoneMac"] = index;
            break;
          case 13:
            inputs["velvodexPhoneAutoLogin"] = index;
            break;
          case 14:
            inputs["sipUserId"] = index;
            break;
          case 15:
            inputs["sipUserName"] = index;
            break;
          case 16:
            inputs["sipPassword"] = index;
            break;
          case 17:
            inputs["comment"] = index;
            break;
          case 18:
            this.userImportManager.UserExcelImportTemplate.NtAccount = !(index == -1);
            inputs["ntAccount"] = index;
            break;
          case 19:
            this.userImportManager.UserExcelImportTemplate.DefaultUser = !(index == -1);
            inputs["defaultUser"] = index;
            break;
          case 20:
            this.userImportManager.UserExcelImportTemplate.CallPermissionProfile = !(index == -1);
            inputs["callPermissionProfile"] = index;
            break;
          case 21:
            this.userImportManager.UserExcelImportTemplate.FeatureProfile = !(index == -1);
            inputs["featureProfile"] = index;
            break;
          case 22:
            inputs["calendarAccessMailbox"] = index;
            break;
        }
      }

      // Arguments follow ReadExcelFile's parameter list, not the grid order; for example
      // faxForwarding is passed before forwardToFaxClient and email comes after the fax fields, so
      // both lists must be changed together.
      bool readResult = ReadExcelFile(this.comboBoxSelectedSheet.SelectedItem.ToString(),
        inputs["name"],
        inputs["login"],
        inputs["password"],
        inputs["publicNumber"],
        inputs["internalNumber"],
        inputs["publicFaxNumber"],
        inputs["internalFaxNumber"],
        inputs["faxForwarding"],
        inputs["forwardToFaxClient"],
        inputs["email"],
        inputs["ntAccount"],
        inputs["comment"],
        inputs["velvodexPhonePin"],
        inputs["velvodexPhoneMac"],
        inputs["velvodexPhoneAutoLogin"],
        inputs["sipUserId"],
        inputs["sipUserName"],
        inputs["sipPassword"],
        inputs["mobileNumber"],
        inputs["defaultUser"],
        inputs["callPermissionProfile"],
        inputs["featureProfile"],
        inputs["calendarAccessMailbox"]);

      // Checked before readResult because ReadExcelFile also returns false in these cases; testing
      // the flags first shows the specific message instead of taking the generic path below.
      if(this.hasEmptyUsernames) {
        // missing usernames are a critical condition - users can't be imported well without them
        MessageBox.Show("The Username column contains empty values but usernames are required! Please set the missing usernames to continue.", "User Import Error");
        this.userImportManager.UserExcelImportTemplate.ClearImportList();
        return false;
      }

      if(this.hasPasswordButNoLogin) {
        // missing login names in combination with selected password column counts as critical condition
        MessageBox.Show("The Login column contains empty values and a password column is selected. Importing users with credentials requires" +
          " login and password. Please add missing login names to continue.", "User Import Error");
        this.userImportManager.UserExcelImportTemplate.ClearImportList();
        return false;
      }

      // Other false results, such as no workbook or a read error already reported in a message
      // box, also drop the users added so far.
      if(readResult == false) {
        this.userImportManager.UserExcelImportTemplate.ClearImportList();
      }

      return readResult;
    }

    public void onCancel() { }

    /// <summary>
    /// Exposes this form so the wizard can host it as a sheet.
    /// </summary>
    public Form Form {
      get { return this; }
    }
    #endregion

    /// <summary>
    /// Opens the chosen file as an ExcelPackage and lists its worksheet names. Setting index 0
    /// raises SelectedIndexChanged when the index changes; the call in finally runs the handler
    /// again in any case, even after an error, so the grid matches whichever package is now held.
    /// </summary>
    private void buttonSelectExcelFile_Click(object sender, EventArgs e) {
      if(openFileDialogExcelFile.ShowDialog(this) == DialogResult.OK) {
        try {
          FileInfo excelFile = new FileInfo(this.openFileDialogExcelFile.FileName);
          // Replaces any earlier package; if the constructor throws, the field keeps the previous
          // package.
          this.excelPackage = new ExcelPackage(excelFile);
          ExcelWorksheets worksheets = this.excelPackage.Workbook.Worksheets;

          // Next is enabled only when the workbook has at least one sheet; with none, the sheet
          // combo is disabled and its old items stay.
          if(worksheets.Count > 0) {
            this.comboBoxSelectedSheet.Items.Clear();
            foreach(ExcelWorksheet worksheet in worksheets) {
              this.comboBoxSelectedSheet.Items.Add(worksheet.Name);
            }
            this.comboBoxSelectedSheet.Enabled = true;
            this.comboBoxSelectedSheet.SelectedIndex = 0;

            this.wizzard.nextEnabled = true;
          }
          else {
            this.comboBoxSelectedSheet.Enabled = false;
          }
          // The path is shown only after the workbook was read; an exception above skips this
          // line.
          this.textBoxExcelFile.Text = this.openFileDialogExcelFile.FileName;
        }
        catch(Exception ex) {
          // The resource string and the exception message are joined directly into one text.
          MessageBox.Show(this, Program.sResourceManager.GetString("Message") + ex.Message,
            Program.sResourceManager.GetString("ErrorReadingExcelFile"));
        }
        finally {
          // The handler does not read its EventArgs, so null is passed.
          comboBoxSelectedSheet_SelectedIndexChanged(this.comboBoxSelectedSheet, null);
        }
      }
    }

    /// <summary>
    /// Rebuilds the grid for the selected sheet: resets the rows, reads the first row between the
    /// used range's first and last column as header names, adds every header to every row's combo
    /// and pre-selects columns by keyword. Returns at once while no workbook is open.
    /// </summary>
    private void comboBoxSelectedSheet_SelectedIndexChanged(object sender, EventArgs e) {
      if(excelPackage == null) {
        return;
      }
      // Resetting rows removes the previous sheet's items, so each value selected below is an item
      // added in this call.
      this.initGridDataViewRows();

      try {
        string currentSheetName = this.comboBoxSelectedSheet.SelectedItem.ToString();
        var currentWorksheet = excelPackage.Workbook.Worksheets[currentSheetName];
        // Built fresh so its positions follow this sheet's header order, which onNext relies on
        // when it computes column numbers.
        sheetColumnNames = new List<string>();
        // fill comboboxes in excel datagridview
        foreach(var cell in currentWorksheet.Cells[1, currentWorksheet.Dimension.Start.Column, 1, currentWorksheet.Dimension.End.Column]) {
          // Added once per header cell, outside the row loop, so each header appears once here
          // while it is added to every row's combo.
          this.sheetColumnNames.Add(cell.Text);
          // The keyword match does not depend on the row being filled, so it gives the same result
          // on each pass; when two headers match the same property, the later header wins.
          foreach(DataGridViewRow row in this.excelDataGridView.Rows) {
            DataGridViewComboBoxCell comboBoxCell = (DataGridViewComboBoxCell)row.Cells["GridExcelColumn"];
            var text = cell.Text;
            // Lowercased with the invariant culture so matching gives the same result whatever the
            // current culture is.
            var text_lower = cell.Text.ToLowerInvariant();
            comboBoxCell.Items.Add(text);
            // Branches are tested in order and the first match wins, so the order works as part of
            // the matching rules. "SIP Username" skips this branch because of "sip" and lands on
            // row 15. "VelvodexPhone Auto Login" skips the Login branch because of "phone" and
            // reaches row 13. Matching is case-insensitive because the header is lowercased first.
            if(text_lower.Contains("name") && !text_lower.Contains("sip")) { // special case: avoid marking SIP Name columns as user name
              // e.g. "User Name" or "Username" land here, while "SIP Name" is kept for row 15.
              excelDataGridView.Rows[0].Cells["GridExcelColumn"].Value = text;
            }
            else if(text_lower.Contains("login") && !text_lower.Contains("sip") && !text_lower.Contains("phone")) {
              // e.g. "Login" lands here; "SIP Login" and "Phone Login" fall through to later
              // branches.
              excelDataGridView.Rows[1].Cells["GridExcelColumn"].Value = text;
            }
            else if((text_lower.Contains("password") || text_lower.Contains("passwort")) && !text_lower.Contains("sip")) {
              // Both the English and the German spelling are accepted; "SIP Password" falls
              // through to row 16.
              excelDataGridView.Rows[2].Cells["GridExcelColumn"].Value = text;
            }
            else if(text_lower.Contains("email")) {
              // Only the exact run "email" matches, so a header spelled "E-Mail" is not
              // pre-selected.
              excelDataGridView.Rows[3].Cells["GridExcelColumn"].Value = text;
            }
            // public number: check for multiple things to see if this is a number column. There are multiple usecases,
            // since theres the public number with simple output and the complex one (when the customer already has its own export spreadsheets)
            else if((text_lower.Contains("public") || text_lower.Contains("phone")) && (text_lower.Contains("number"))) {
              // "phone" alone is enough, so "Phone Number" and "Public Number" both map here, and
              // any header with "phone" and "number" stops here before the mobile branch.
              excelDataGridView.Rows[4].Cells["GridExcelColumn"].Value = text;
            }
            else if(text_lower.Contains("internal") && text_lower.Contains("number") && !(text_lower.Contains("fax"))) {
              // "Internal Number" lands here; "Internal Fax Number" is excluded by the fax test
              // and reaches row 7.
              excelDataGridView.Rows[5].Cells["GridExcelColumn"].Value = text;
            }
            else if(!text_lower.Contains("internal") && text_lower.Contains("fax") && text_lower.Contains("number")) {
              // "Fax Number" lands here; the internal test keeps "Internal Fax Number" for the
              // next branch.
              excelDataGridView.Rows[6].Cells["GridExcelColumn"].Value = text;
            }
            else if(text_lower.Contains("internal") && text_lower.Contains("fax") && text_lower.Contains("number")) {
              excelDataGridView.Rows[7].Cells["GridExcelColumn"].Value = text;
            }
            else if(text_lower.Contains("fax") && text_lower.Contains("client")) {
              // e.g. "Forward to Fax Client"; a header with "fax" and "number" has already been
              // taken above.
              excelDataGridView.Rows[8].Cells["GridExcelColumn"].Value = text;
            }
            else if(text_lower.Contains("fax") && text_lower.Contains("forwarding")) {
              excelDataGridView.Rows[9].Cells["GridExcelColumn"].Value = text;
            }
            else if(text_lower.Contains("mobile") && text_lower.Contains("number")) { // e.g., Mobile Number
              excelDataGridView.Rows[10].Cells["GridExcelColumn"].Value = text;
            }
            else if(text_lower.Contains("pin")) { // Phone PIN
              // Any header containing the letters "pin" matches, e.g. "Phone PIN".
              excelDataGridView.Rows[11].Cells["GridExcelColumn"].Value = text;
            }
            else if(text_lower.Contains("mac")) {
              excelDataGridView.Rows[12].Cells["GridExcelColumn"].Value = text;
            }
            else if(text_lower.Contains("auto") && text_lower.Contains("login")) {
              excelDataGridView.Rows[13].Cells["GridExcelColumn"].Value = text;
            }
            else if(text_lower.Contains("sip") && text_lower.Contains("id")) {
              // e.g. "SIP UserID"; "SIP Username" has no "id" and reaches the next branch.
              excelDataGridView.Rows[14].Cells["GridExcelColumn"].Value = text;
            }
            else if(text_lower.Contains("sip") && text_lower.Contains("name")) {
              excelDataGridView.Rows[15].Cells["GridExcelColumn"].Value = text;
            }
            else if(text_lower.Contains("sip") && (text_lower.Contains("password") || text_lower.Contains("passwort"))) {
              excelDataGridView.Rows[16].Cells["GridExcelColumn"].Value = text;
            }
            else if(text_lower.Contains("comment")) {
              excelDataGridView.Rows[17].Cells["GridExcelColumn"].Value = text;
            }
            else if(text_lower.Contains("nt") && text_lower.Contains("account")) {
              // e.g. "NT Account"; the test only needs "nt" somewhere plus "account".
              excelDataGridView.Rows[18].Cells["GridExcelColumn"].Value = text;
            }
            else if(text_lower.Contains("default") && text_lower.Contains("user")) {
              excelDataGridView.Rows[19].Cells["GridExcelColumn"].Value = text;
            }
            else if(text_lower.Contains("call") && text_lower.Contains("permission") && text_lower.Contains("profile")) {
              excelDataGridView.Rows[20].Cells["GridExcelColumn"].Value = text;
            }
            else if(text_lower.Contains("feature") && text_lower.Contains("profile")) {
              excelDataGridView.Rows[21].Cells["GridExcelColumn"].Value = text;
            }
            else if(text_lower.Contains("calendar") && text_lower.Contains("access") && text_lower.Contains("mailbox")) {
              excelDataGridView.Rows[22].Cells["GridExcelColumn"].Value = text;
            }
          }
        }

        // check if at least the "User" column is selected
        DataGridViewComboBoxCell firstComboCell = (DataGridViewComboBoxCell)excelDataGridView.Rows[0].Cells["GridExcelColumn"];
        // If no header matched the name keywords, Username has no value because its row lacks the
        // placeholder; the first header is then chosen, so the required mapping always has a value
        // when the sheet has headers. With no headers, Items[0] throws and the catch below reports
        // it.
        if(string.IsNullOrEmpty((string)firstComboCell.Value)) {
          firstComboCell.Value = firstComboCell.Items[0].ToString();
        }
      }
      catch(Exception ex) {
        // Any exception while reading headers ends here; rows already rebuilt keep their
        // placeholders.
        MessageBox.Show(this, Program.sResourceManager.GetString("Message") + ex.Message,
          Program.sResourceManager.GetString("ExcelFileReadError"));
      }
      // Removes any highlight left by rebuilding the rows.
      this.excelDataGridView.ClearSelection();
    }

    // reads the complete excel file and immediately puts the users into the import template
    // NameColIdx is one-based (>= 1) to match the Excel column indexes

    private bool ReadExcelFile(string SheetName, int NameColIdx, int LoginColIdx, int PasswordColIdx,
        int NumberColIdx, int InternalNumberColIdx, int FaxNumberColIdx, int InternalFaxNumberColIdx,
        int FaxForwardingColIdx, int ForwardFaxClientColIdx, int EMailColdIdx, int NTAccountColIdx, int CommentColIdx, int VelvodexPhonePINColIdx,
           int VelvodexPhoneMacColIdx, int VelvodexPhoneAutoLoginColIdx, int SipUserIdColIdx, int SipUserNameColIdx, int SipPasswordColIdx, int MobileNumberColIdx,
           int DefaultUserColIdx, int CallPermissionProfileColIdx, int FeatureProfileColIdx, int CalendarAccessMailboxColIdx)
    {

        // Returns false with neither flag set, so onNext takes its generic failure path.
        if(excelPackage == null) {
            return false;
        }

        // Reset so the result of an earlier read does not make onNext show the empty-username
        // message again.
        this.hasEmptyUsernames = false;

        try
        {

            // The sheet is looked up by the name shown in the sheet combo.
            ExcelWorksheet worksheetUsers = excelPackage.Workbook.Worksheets[SheetName];

            // iterate over all lines in excel sheet
            for (int i = 2; i <= worksheetUsers.Dimension.End.Row; i++)
            {
                // Row 1 holds the headers, so data starts at row 2 and runs to the used range's
                // last row. The name column is always mapped because the Username row has no
                // placeholder.
                string name = worksheetUsers.Cells[i, NameColIdx].Text;

                // stop if the current line doesn't name an user
                // check here to avoid removing blank lines after name entries (at least in Excel) at the bottom of the list.
                if (string.IsNullOrEmpty(name) && !this.hasEmptyUsernames)
                {
                    // The first row without a name ends the whole read; users added from earlier
                    // rows stay in the template until onNext clears the list. The flag was reset
                    // above, so the second test holds on the first empty name.
                    this.hasEmptyUsernames = true;
                    return false;
                }


                // Each optional value is read only when its column is mapped; -1 yields an empty
                // string, so AddUser always receives every field.
                string password = PasswordColIdx >= 0 ? worksheetUsers.Cells[i, PasswordColIdx].Text : string.Empty;
                string number = NumberColIdx >= 0 ? worksheetUsers.Cells[i, NumberColIdx].Text : string.Empty;
                string internalNumber = InternalNumberColIdx >= 0 ? worksheetUsers.Cells[i, InternalNumberColIdx].Text : string.Empty;
                string email = EMailColdIdx >= 0 ? worksheetUsers.Cells[i, EMailColdIdx].Text : string.Empty;
                string comment = CommentColIdx >= 0 ? worksheetUsers.Cells[i, CommentColIdx].Text : string.Empty;
                string ntAccount = NTAccountColIdx >= 0 ? worksheetUsers.Cells[i, NTAccountColIdx].Text : string.Empty;
                string faxNumber = FaxNumberColIdx >= 0 ? worksheetUsers.Cells[i, FaxNumberColIdx].Text : string.Empty;
                string internalFaxNumber = InternalFaxNumberColIdx >= 0 ? worksheetUsers.Cells[i, InternalFaxNumberColIdx].Text : string.Empty;
                string faxForwarding = FaxForwardingColIdx >= 0 ? worksheetUsers.Cells[i, FaxForwardingColIdx].Text : string.Empty;
                string forwardFaxClient = ForwardFaxClientColIdx >= 0 ? worksheetUsers.Cells[i, ForwardFaxClientColIdx].Text : string.Empty;
                string velvodexPhonePin = VelvodexPhonePINColIdx >= 0 ? worksheetUsers.Cells[i, VelvodexPhonePINColIdx].Text : string.Empty;
                string velvodexPhoneMac = VelvodexPhoneMacColIdx >= 0 ? worksheetUsers.Cells[i, VelvodexPhoneMacColIdx].Text : string.Empty;
                string velvodexPhoneAutoLogin = VelvodexPhoneAutoLoginColIdx >= 0 ? worksheetUsers.Cells[i, VelvodexPhoneAutoLoginColIdx].Text : string.Empty;
                string sipUserId = SipUserIdColIdx >= 0 ? worksheetUsers.Cells[i, SipUserIdColIdx].Text : string.Empty;
                string sipUserName = SipUserNameColIdx >= 0 ? worksheetUsers.Cells[i, SipUserNameColIdx].Text : string.Empty;
                string sipPassword = SipPasswordColIdx >= 0 ? worksheetUsers.Cells[i, SipPasswordColIdx].Text : string.Empty;
                string mobileNumber = MobileNumberColIdx >= 0 ? worksheetUsers.Cells[i, MobileNumberColIdx].Text : string.Empty;
                string defaultUser = DefaultUserColIdx >= 0 ? worksheetUsers.Cells[i, DefaultUserColIdx].Text : string.Empty;
                string callPermissionProfile = CallPermissionProfileColIdx >= 0 ? worksheetUsers.Cells[i, CallPermissionProfileColIdx].Text : string.Empty;
                string featureProfile = FeatureProfileColIdx >= 0 ? worksheetUsers.Cells[i, FeatureProfileColIdx].Text : string.Empty;
                string calendarAccessMailbox = CalendarAccessMailboxColIdx >= 0 ? worksheetUsers.Cells[i, CalendarAccessMailboxColIdx].Text : string.Empty;

                // credentials
                string ntLogin = LoginColIdx >= 0 ? worksheetUsers.Cells[i, LoginColIdx].Text : string.Empty;

                // pre-check for automatic login creation purposes
                if(!string.IsNullOrEmpty(password) && string.IsNullOrEmpty(ntLogin)) {
                  // we have a password but no login name! This combination is not allowed since each credential needs a ntLogin in combination
                  this.hasPasswordButNoLogin = true;
                  // Stops at the first row with a password and no login; users from earlier rows
                  // are removed by onNext.
                  return false;
                }
                else {
                  // Reset on each row that passes, so after a complete read the flag is false.
                  this.hasPasswordButNoLogin = false;
                }
                
                // Each passing row goes straight to the template; AddUser's parameter order
                // differs from ReadExcelFile's, with the login placed right after the name.
                this.userImportManager.UserExcelImportTemplate.AddUser(name, ntLogin, password, number, internalNumber, faxNumber, internalFaxNumber,
                                 faxForwarding, forwardFaxClient, email, ntAccount, comment, velvodexPhonePin, velvodexPhoneMac, velvodexPhoneAutoLogin,
                                 sipUserId, sipUserName, sipPassword, mobileNumber, defaultUser, callPermissionProfile, featureProfile, calendarAccessMailbox);
            }
            // Reached only when every row up to the last used row had a name and no password
            // without a login.
            return true;
        }
        catch (Exception ex)
        {
            // Read errors show their own message and return false with no new flag set, so onNext
            // only clears the import list.
            MessageBox.Show(this, ex.Message, Program.sResourceManager.GetString("ExcelFileReadError"));
            return false;
        }
    }
  }
}
