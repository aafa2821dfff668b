/*
 * Runs a single Windows Forms dialog over the trace tools. It lists the modules and trace levels
 * of the installed applications, which can be set one at a time, loaded from or saved to XML level
 * sets, or reset. It also shows the trace and memory dump folders with their sizes, manages the
 * limit and scheduled task for cleaning up zipped traces, and opens the wizards that collect and
 * upload files. Buttons and most control events go through Run, which turns exceptions into a
 * message box and does nothing while loading is set. RefreshLevels and RefreshCleanUp share one
 * TraceToolSettings, and files the collect wizard created are deleted when the form closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TraceTool.Classes;
using TraceTool.Properties;

namespace TraceTool.Forms
{
    /// <summary>
    /// Main window: the trace levels of the installed applications (view, set one module, load,
    /// save or reset a level set), the trace and dump folders, the clean-up of zipped traces, and
    /// the wizards that collect and upload files.
    /// </summary>
    public class FormMain : Form
    {
        /// <summary>
        /// Rows of installed modules carry the application and module key in Tag. Rows of
        /// applications that are not installed have no Tag, so SelectLevel and SetLevel ignore
        /// them.
        /// </summary>
        private readonly ListView listViewLevels = new ListView { View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false };
        /// <summary>
        /// Filled with every Level value except Unlabeled, in enum order; the selected index is
        /// written back as the level number.
        /// </summary>
        private readonly ComboBox comboBoxLevel = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly Label labelApplied = new Label();
        private readonly TextBox textBoxTraceFolder = new TextBox { ReadOnly = true };
        private readonly TextBox textBoxDumpFolder = new TextBox { ReadOnly = true };
        private readonly Label labelTraceSize = new Label();
        private readonly Label labelDumpSize = new Label();
        private readonly ComboBox comboBoxCleanUp = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        /// <summary>
        /// Minimum and Maximum bound what RefreshCleanUp can show, and the initial 10 stays
        /// displayed when the stored limit is below 1.
        /// </summary>
        private readonly NumericUpDown numericUpDownCleanUp = new NumericUpDown { Minimum = 1, Maximum = 9999, Value = 10 };
        private readonly CheckBox checkBoxScheduler = new CheckBox { Text = "Every 15 minutes (scheduled task)" };
        private readonly Button buttonUpload = new Button { Text = "&Upload...", Enabled = false };
        /// <summary>
        /// Holds the files returned by the latest collect wizard run; the list is replaced on each
        /// run and handed to the upload wizard.
        /// </summary>
        private readonly List<string> collectedFiles = new List<string>();
        /// <summary>
        /// Holds the files the collect wizards created, accumulated over every run and deleted when
        /// the form closes.
        /// </summary>
        private readonly List<string> createdFiles = new List<string>();
        /// <summary>
        /// Rebuilt on every RefreshLevels call; LoadLevels, SaveLevels and ResetLevels act on the
        /// current instance.
        /// </summary>
        private TraceLevel traceLevel;
        private TraceLevelSet traceLevelSet;
        /// <summary>
        /// Replaced on every RefreshFolders call. The folder Change buttons read this field when
        /// clicked, not when they are built, so they always act on the newest instance.
        /// </summary>
        private IpPbxConfiguration ipPbxConfiguration;
        private AutoCleanUp autoCleanUp;
        // The one settings document of the trace levels and the clean-up.
        private TraceToolSettings traceToolSettings;
        /// <summary>
        /// True only while RefreshCleanUp fills the clean-up controls. Run checks it, so the change
        /// events raised by those assignments neither save settings nor install or remove the
        /// scheduled task.
        /// </summary>
        private bool loading;

        public FormMain()
        {
            InitializeComponent();
            StringConfigParser.ReplaceControlText(Controls);
            Text = StringConfigParser.Replace("{ApplicationName} - {ProductName}");
            Load += (s, e) =>
            {
                // Each refresh goes through its own Run call, so if one fails it is reported and
                // the others still run.
                Run(RefreshLevels);
                Run(RefreshFolders);
                Run(RefreshCleanUp);
            };
            // Only createdFiles entries are deleted; entries in collectedFiles that are not also
            // in createdFiles stay in place.
            FormClosed += (s, e) => createdFiles.ForEach(f => File.Delete(f));
        }

        /// <summary>
        /// Builds every control by hand at fixed positions. The clean-up combo box, number box and
        /// check box are wired to Run here, so their events also fire when RefreshCleanUp sets
        /// them, which is what the loading flag stops. List selection calls SelectLevel directly,
        /// outside Run.
        /// </summary>
        private void InitializeComponent()
        {
            var groupLevels = new GroupBox { Text = "Trace levels" };
            groupLevels.SetBounds(12, 8, 600, 250);
            listViewLevels.SetBounds(10, 20, 580, 150);
            listViewLevels.Columns.Add("Application", 150);
            listViewLevels.Columns.Add("Module", 150);
            listViewLevels.Columns.Add("Level", 90);
            listViewLevels.Columns.Add("Kept in", 180);
            listViewLevels.SelectedIndexChanged += (s, e) => SelectLevel();
            foreach (TraceApplication.Level level in Enum.GetValues(typeof(TraceApplication.Level)))
            {
                if (level != TraceApplication.Level.Unlabeled)
                {
                    comboBoxLevel.Items.Add(level);
                }
            }
            comboBoxLevel.SetBounds(10, 178, 110, 24);
            var buttonSet = NewButton("&Set level", 126, 177, (s, e) => Run(SetLevel));
            var buttonLoad = NewButton("&Load...", 226, 177, (s, e) => Run(LoadLevels));
            var buttonSave = NewButton("S&ave...", 316, 177, (s, e) => Run(() => SaveLevels(false)));
            var buttonSaveChanges = NewButton("Save &changes...", 406, 177, (s, e) => Run(() => SaveLevels(true)));
            var buttonDefault = NewButton("&Default", 520, 177, (s, e) => Run(ResetLevels));
            buttonSaveChanges.Width = 108;
            buttonDefault.Width = 70;
            labelApplied.SetBounds(10, 212, 580, 30);
            groupLevels.Controls.AddRange(new Control[] { listViewLevels, comboBoxLevel, buttonSet, buttonLoad, buttonSave, buttonSaveChanges, buttonDefault, labelApplied });

            var groupFolders = new GroupBox { Text = "Folders" };
            groupFolders.SetBounds(12, 264, 600, 82);
            groupFolders.Controls.AddRange(FolderRow("Trace files:", 20, textBoxTraceFolder, labelTraceSize, path => ipPbxConfiguration.SetTraceFolder(path)));
            groupFolders.Controls.AddRange(FolderRow("Memory dumps:", 50, textBoxDumpFolder, labelDumpSize, path => ipPbxConfiguration.SetMemoryDumpFolder(path)));

            var groupCleanUp = new GroupBox { Text = "Clean-up of zipped trace files" };
            groupCleanUp.SetBounds(12, 352, 600, 56);
            // In the order of TraceToolSettings.CleanUpLimit.
            comboBoxCleanUp.Items.AddRange(new object[] { "Keep the newest files:", "Keep the days:", "Keep all" });
            comboBoxCleanUp.SetBounds(10, 22, 150, 24);
            comboBoxCleanUp.SelectedIndexChanged += (s, e) => Run(SaveCleanUp);
            numericUpDownCleanUp.SetBounds(166, 22, 60, 24);
            numericUpDownCleanUp.ValueChanged += (s, e) => Run(SaveCleanUp);
            checkBoxScheduler.SetBounds(236, 22, 240, 24);
            checkBoxScheduler.CheckedChanged += (s, e) => Run(SetScheduler);
            var buttonCleanUp = NewButton("Clean &up now", 490, 20, (s, e) => Run(CleanUp));
            buttonCleanUp.Width = 100;
            groupCleanUp.Controls.AddRange(new Control[] { comboBoxCleanUp, numericUpDownCleanUp, checkBoxScheduler, buttonCleanUp });

            var buttonCollect = NewButton("C&ollect files...", 12, 420, (s, e) => Run(CollectFiles));
            buttonCollect.Width = 110;
            buttonUpload.SetBounds(128, 420, 84, 25);
            buttonUpload.Click += (s, e) => Run(UploadFiles);
            var buttonClose = NewButton("Close", 528, 420, (s, e) => Close());
            ClientSize = new System.Drawing.Size(624, 456);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Controls.AddRange(new Control[] { groupLevels, groupFolders, groupCleanUp, buttonCollect, buttonUpload, buttonClose });
        }

        /// <summary>
        /// Every button starts at 84 by 25 pixels, and callers widen some of them afterwards.
        /// </summary>
        private static Button NewButton(string text, int x, int y, EventHandler click)
        {
            var button = new Button { Text = text };
            button.SetBounds(x, y, 84, 25);
            button.Click += click;
            return button;
        }

        /// <summary>
        /// Lays out one folder row at height y. The label and size text sit three pixels lower, and
        /// the button two pixels higher, so they line up with the text box.
        /// </summary>
        private Control[] FolderRow(string text, int y, TextBox textBox, Label labelSize, Action<string> setFolder)
        {
            var label = new Label { Text = text };
            label.SetBounds(10, y + 3, 96, 20);
            textBox.SetBounds(108, y, 300, 22);
            labelSize.SetBounds(414, y + 3, 80, 20);
            var button = NewButton("Change...", 500, y - 2, (s, e) => Run(() =>
            {
                // The folder dialog opens at the path currently shown.
                using (var dialog = new FolderBrowserDialog { SelectedPath = textBox.Text })
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        try
                        {
                            setFolder(dialog.SelectedPath);
                        }
                        finally
                        {
                            // Runs even when setFolder throws, so the boxes show the stored
                            // folders again before Run reports the error.
                            RefreshFolders();
                        }
                    }
                }
            }));
            return new Control[] { label, textBox, labelSize, button };
        }

        /// <summary>Runs a user action; an error is shown, not thrown.</summary>
        private void Run(Action action)
        {
            // Events raised while RefreshCleanUp fills the controls end here.
            if (loading)
            {
                return;
            }
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // The full exception text goes to the trace, while the user sees only its message.
                Program.Trace.WriteLine(ex.ToString());
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Lists each application's modules: the default levels, overlaid with those set in the
        /// system (as TraceLevel compares them).
        /// </summary>
        private void RefreshLevels()
        {
            // ??= creates the settings only on the first call of either refresh, so TraceLevel and
            // AutoCleanUp keep working on the same instance.
            traceLevel = new TraceLevel(traceToolSettings ??= new TraceToolSettings());
            traceLevelSet = new TraceLevelSet(Settings.Default.OemName);
            traceLevelSet.LoadXML(traceLevel.DefaultTraceLevelFile);
            traceLevelSet.Load();
            listViewLevels.Items.Clear();
            foreach (var application in traceLevelSet.TraceApplications)
            {
                if (!application.IsInstalled)
                {
                    // An application that is not installed gets a single row with no module name
                    // and no Tag.
                    listViewLevels.Items.Add(new ListViewItem(new[] { application.Name, "", "not installed", application.FullPath }));
                    continue;
                }
                foreach (var module in application)
                {
                    // A value below Unlabeled is shown by its enum name; a value at or above it
                    // has no name in the list and is shown as its number.
                    var level = module.Value < (uint)TraceApplication.Level.Unlabeled ? ((TraceApplication.Level)module.Value).ToString() : module.Value.ToString();
                    var item = new ListViewItem(new[] { application.Name, module.Key, level, application.FullPath })
                    {
                        Tag = new KeyValuePair<TraceApplication, string>(application, module.Key)
                    };
                    listViewLevels.Items.Add(item);
                }
            }
            // TraceLevel is enumerated as name/value pairs, and only the names of the applied sets
            // are kept.
            var applied = ((IEnumerable<KeyValuePair<string, string>>)traceLevel).Select(t => t.Key).ToArray();
            // IsDefault takes precedence over the list, and an empty list is shown as none.
            labelApplied.Text = "Applied level sets: " + (traceLevel.IsDefault ? "Default" : applied.Length == 0 ? "none" : string.Join(", ", applied));
        }

        private void SelectLevel()
        {
            if (listViewLevels.SelectedItems.Count == 1 && listViewLevels.SelectedItems[0].Tag is KeyValuePair<TraceApplication, string> module)
            {
                // A module with no stored level selects the first item.
                var level = module.Key.GetModuleTraceLevel(module.Value) ?? 0;
                // The level number is used directly as the item index, capped at the last item:
                // with five items, a level of 7 selects index 4.
                comboBoxLevel.SelectedIndex = (int)Math.Min(level, (uint)comboBoxLevel.Items.Count - 1);
            }
        }

        private void SetLevel()
        {
            // Requires exactly one selected row of an installed module and a chosen level;
            // otherwise nothing happens.
            if (listViewLevels.SelectedItems.Count != 1 || comboBoxLevel.SelectedIndex < 0 ||
                !(listViewLevels.SelectedItems[0].Tag is KeyValuePair<TraceApplication, string> module))
            {
                return;
            }
            module.Key.SetModuleTraceLevel(module.Value, (uint)comboBoxLevel.SelectedIndex);
            // The level is saved to the system before RefreshLevels rebuilds the list from it,
            // which also clears the selection.
            module.Key.SaveSystemSettings(false);
            RefreshLevels();
        }

        private void LoadLevels()
        {
            using (var dialog = new OpenFileDialog { Filter = "Trace levels (*.xml)|*.xml" })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // The chosen file is loaded into the current TraceLevel, and the rebuilt list
                    // then shows the result.
                    traceLevel.Load(dialog.FileName);
                    RefreshLevels();
                }
            }
        }

        private void SaveLevels(bool changesOnly)
        {
            using (var dialog = new SaveFileDialog { Filter = "Trace levels (*.xml)|*.xml" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                // The file name without its extension becomes the name of the level set, so
                // Debug.xml is saved as the set Debug.
                var name = Path.GetFileNameWithoutExtension(dialog.FileName);
                if (changesOnly)
                {
                    // Writes only the levels that differ from the defaults.
                    traceLevel.SaveDifferentToDefault(dialog.FileName, name);
                }
                else
                {
                    traceLevel.Save(dialog.FileName, name);
                }
            }
        }

        private void ResetLevels()
        {
            traceLevel.ResetToDefault();
            RefreshLevels();
        }

        private void RefreshFolders()
        {
            ipPbxConfiguration = new IpPbxConfiguration(Settings.Default.OemName);
            // A folder the configuration reports as invalid shows as an empty box, while the size
            // label is filled either way.
            textBoxTraceFolder.Text = ipPbxConfiguration.ValidTraceFolder ? ipPbxConfiguration.GetTraceFolder() : "";
            labelTraceSize.Text = ipPbxConfiguration.GetSumOfFilesTraceFolder();
            textBoxDumpFolder.Text = ipPbxConfiguration.ValidMemoryDumpFolder ? ipPbxConfiguration.GetMemoryDumpFolder() : "";
            labelDumpSize.Text = ipPbxConfiguration.GetSumOfFilesMemoryDumpFolder();
        }

        private void RefreshCleanUp()
        {
            autoCleanUp = new AutoCleanUp(traceToolSettings ??= new TraceToolSettings());
            loading = true;
            try
            {
                // The schema's numeric value is used directly as the combo box index.
                comboBoxCleanUp.SelectedIndex = (int)autoCleanUp.LimitSchema;
                // A stored limit below 1 is skipped, so the box keeps its current value; a limit
                // above 9999 is capped, so 20000 shows as 9999.
                if (autoCleanUp.LimitValue >= numericUpDownCleanUp.Minimum)
                {
                    numericUpDownCleanUp.Value = Math.Min(autoCleanUp.LimitValue, numericUpDownCleanUp.Maximum);
                }
                // The number only applies to limiting schemas, so it is disabled for Unlimited.
                numericUpDownCleanUp.Enabled = autoCleanUp.LimitSchema != TraceToolSettings.CleanUpLimit.Unlimited;
                // The check box reflects what IsSchedulerInstalled reports, not a saved setting.
                checkBoxScheduler.Checked = autoCleanUp.IsSchedulerInstalled();
            }
            finally
            {
                // Reset in finally so that an exception here cannot leave Run blocked.
                loading = false;
            }
        }

        private void SaveCleanUp()
        {
            autoCleanUp.LimitSchema = (TraceToolSettings.CleanUpLimit)comboBoxCleanUp.SelectedIndex;
            numericUpDownCleanUp.Enabled = autoCleanUp.LimitSchema != TraceToolSettings.CleanUpLimit.Unlimited;
            // The limit is stored only while it applies, so choosing Keep all leaves the
            // previously saved number untouched.
            if (numericUpDownCleanUp.Enabled)
            {
                autoCleanUp.LimitValue = (int)numericUpDownCleanUp.Value;
            }
            // Every change of schema or number is written at once.
            autoCleanUp.SaveTraceToolSettings();
        }

        private void SetScheduler()
        {
            if (checkBoxScheduler.Checked)
            {
                autoCleanUp.InstallScheduler();
            }
            else
            {
                autoCleanUp.DeinstallScheduler();
            }
            // Reading the state back under the loading flag sets the check box to match
            // IsSchedulerInstalled without calling SetScheduler again.
            RefreshCleanUp();
        }

        private void CleanUp()
        {
            // Returns the number of deleted files and fills CleanedUpFiles with the names listed
            // in the message.
            var count = autoCleanUp.CleanUp();
            MessageBox.Show(this, count + " files deleted." + Environment.NewLine + string.Join(Environment.NewLine, autoCleanUp.CleanedUpFiles),
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The folder size labels are refreshed to account for the deleted files.
            RefreshFolders();
        }

        private void CollectFiles()
        {
            using (var wizard = new FormWizardAddFiles())
            {
                wizard.ShowDialog(this);
                // The list is replaced after every wizard run, whatever dialog result the run ends
                // with.
                collectedFiles.Clear();
                collectedFiles.AddRange(wizard.Collector.FileList);
                // Created files are appended rather than replaced, so the files from every run are
                // deleted at close.
                createdFiles.AddRange(wizard.Collector.FileCreatedList);
                // Upload is enabled only when the last run returned at least one file.
                buttonUpload.Enabled = collectedFiles.Count > 0;
            }
        }

        private void UploadFiles()
        {
            // The upload works on the files from the last collect run.
            using (var wizard = new FormWizardUpload(collectedFiles))
            {
                wizard.ShowDialog(this);
            }
        }
    }
}
