namespace DirectoryHelper.Wizzard {
  partial class ExcelImportForm {
    private System.ComponentModel.IContainer components = null;

    protected override void Dispose(bool disposing) {
      if(disposing && (components != null)) {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    private void InitializeComponent() {
      this.textBoxExcelFile = new System.Windows.Forms.TextBox();
      this.buttonSelectExcelFile = new System.Windows.Forms.Button();
      this.label2 = new System.Windows.Forms.Label();
      this.comboBoxSelectedSheet = new System.Windows.Forms.ComboBox();
      this.label1 = new System.Windows.Forms.Label();
      this.excelDataGridView = new System.Windows.Forms.DataGridView();
      this.GridUserPropertyColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
      this.GridExcelColumn = new System.Windows.Forms.DataGridViewComboBoxColumn();
      this.openFileDialogExcelFile = new System.Windows.Forms.OpenFileDialog();
      this.label9 = new System.Windows.Forms.Label();
      this.label10 = new System.Windows.Forms.Label();
      ((System.ComponentModel.ISupportInitialize)(this.excelDataGridView)).BeginInit();
      this.SuspendLayout();
      // 
      // textBoxExcelFile
      // 
      this.textBoxExcelFile.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
      this.textBoxExcelFile.Location = new System.Drawing.Point(187, 33);
      this.textBoxExcelFile.Name = "textBoxExcelFile";
      this.textBoxExcelFile.ReadOnly = true;
      this.textBoxExcelFile.Size = new System.Drawing.Size(302, 20);
      this.textBoxExcelFile.TabIndex = 1;
      // 
      // buttonSelectExcelFile
      // 
      this.buttonSelectExcelFile.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
      this.buttonSelectExcelFile.ImeMode = System.Windows.Forms.ImeMode.NoControl;
      this.buttonSelectExcelFile.Location = new System.Drawing.Point(495, 33);
      this.buttonSelectExcelFile.Name = "buttonSelectExcelFile";
      this.buttonSelectExcelFile.Size = new System.Drawing.Size(38, 20);
      this.buttonSelectExcelFile.TabIndex = 1;
      this.buttonSelectExcelFile.Text = "...";
      this.buttonSelectExcelFile.UseVisualStyleBackColor = true;
      this.buttonSelectExcelFile.Click += new System.EventHandler(this.buttonSelectExcelFile_Click);
      // 
      // label2
      // 
      this.label2.AutoSize = true;
      this.label2.ImeMode = System.Windows.Forms.ImeMode.NoControl;
      this.label2.Location = new System.Drawing.Point(12, 62);
      this.label2.Name = "label2";
      this.label2.Size = new System.Drawing.Size(67, 13);
      this.label2.TabIndex = 3;
      this.label2.Text = "Excel &Sheet:";
      // 
      // comboBoxSelectedSheet
      // 
      this.comboBoxSelectedSheet.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
      this.comboBoxSelectedSheet.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.comboBoxSelectedSheet.FormattingEnabled = true;
      this.comboBoxSelectedSheet.Location = new System.Drawing.Point(187, 59);
      this.comboBoxSelectedSheet.Name = "comboBoxSelectedSheet";
      this.comboBoxSelectedSheet.Size = new System.Drawing.Size(346, 21);
      this.comboBoxSelectedSheet.TabIndex = 2;
      this.comboBoxSelectedSheet.SelectedIndexChanged += new System.EventHandler(this.comboBoxSelectedSheet_SelectedIndexChanged);
      // 
      // label1
      // 
      this.label1.AutoSize = true;
      this.label1.ImeMode = System.Windows.Forms.ImeMode.NoControl;
      this.label1.Location = new System.Drawing.Point(12, 37);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(55, 13);
      this.label1.TabIndex = 0;
      this.label1.Text = "Excel &File:";
      // 
      // excelDataGridView
      // 
      this.excelDataGridView.AllowUserToAddRows = false;
      this.excelDataGridView.AllowUserToDeleteRows = false;
      this.excelDataGridView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
      this.excelDataGridView.BackgroundColor = System.Drawing.SystemColors.Control;
      this.excelDataGridView.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.GridUserPropertyColumn,
            this.GridExcelColumn});
      this.excelDataGridView.EditMode = System.Windows.Forms.DataGridViewEditMode.EditOnEnter;
      this.excelDataGridView.Location = new System.Drawing.Point(15, 116);
      this.excelDataGridView.MultiSelect = false;
      this.excelDataGridView.Name = "excelDataGridView";
      this.excelDataGridView.RowHeadersVisible = false;
      this.excelDataGridView.Size = new System.Drawing.Size(518, 232);
      this.excelDataGridView.TabIndex = 3;
      // 
      // GridUserPropertyColumn
      // 
      this.GridUserPropertyColumn.HeaderText = "User Property";
      this.GridUserPropertyColumn.Name = "GridUserPropertyColumn";
      this.GridUserPropertyColumn.ReadOnly = true;
      this.GridUserPropertyColumn.Width = 175;
      // 
      // GridExcelColumn
      // 
      this.GridExcelColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
      this.GridExcelColumn.HeaderText = "Excel Column";
      this.GridExcelColumn.Name = "GridExcelColumn";
      // 
      // openFileDialogExcelFile
      // 
      this.openFileDialogExcelFile.Filter = "Excel files|*.xlsx|All files|*.*";
      // 
      // label9
      // 
      this.label9.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
      this.label9.ImeMode = System.Windows.Forms.ImeMode.NoControl;
      this.label9.Location = new System.Drawing.Point(12, 9);
      this.label9.Name = "label9";
      this.label9.Size = new System.Drawing.Size(521, 21);
      this.label9.TabIndex = 2;
      this.label9.Text = "Select a Excel file and choose a sheet from that file.";
      // 
      // label10
      // 
      this.label10.ImeMode = System.Windows.Forms.ImeMode.NoControl;
      this.label10.Location = new System.Drawing.Point(12, 92);
      this.label10.Name = "label10";
      this.label10.Size = new System.Drawing.Size(470, 21);
      this.label10.TabIndex = 3;
      this.label10.Text = "Select a Excel sheet column for all user properties.";
      // 
      // ExcelImportForm
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(545, 360);
      this.Controls.Add(this.buttonSelectExcelFile);
      this.Controls.Add(this.textBoxExcelFile);
      this.Controls.Add(this.comboBoxSelectedSheet);
      this.Controls.Add(this.label1);
      this.Controls.Add(this.label10);
      this.Controls.Add(this.label2);
      this.Controls.Add(this.excelDataGridView);
      this.Controls.Add(this.label9);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
      this.Name = "ExcelImportForm";
      this.Text = "ExcelImportForm";
      this.Shown += new System.EventHandler(this.ExcelImportForm_Shown);
      ((System.ComponentModel.ISupportInitialize)(this.excelDataGridView)).EndInit();
      this.ResumeLayout(false);
      this.PerformLayout();
    }

    #endregion

    private System.Windows.Forms.Button buttonSelectExcelFile;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.TextBox textBoxExcelFile;
    private System.Windows.Forms.OpenFileDialog openFileDialogExcelFile;
    private System.Windows.Forms.ComboBox comboBoxSelectedSheet;
    private System.Windows.Forms.Label label2;
    private System.Windows.Forms.DataGridView excelDataGridView;
    private System.Windows.Forms.Label label9;
    private System.Windows.Forms.Label label10;
    private System.Windows.Forms.DataGridViewTextBoxColumn GridUserPropertyColumn;
    private System.Windows.Forms.DataGridViewComboBoxColumn GridExcelColumn;
  }
}
