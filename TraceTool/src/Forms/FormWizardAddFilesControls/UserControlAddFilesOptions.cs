/*
 * Shows the collection choices as six check boxes plus an optional date range. The check boxes
 * start from the collector's current Add flags, and every choice is written back into the
 * collector when the page is hidden. The collector is the one the wizard passes in, so the
 * defaults come from it and the choices reach the later progress page through it.
 */
using System;
using System.Windows.Forms;
using TraceTool.CommandLine;

namespace TraceTool.Forms.FormWizardAddFilesControls
{
    /// <summary>Which files to collect, and from which days.</summary>
    public class UserControlAddFilesOptions : UserControlAddFilesWiz
    {
        private readonly CommandLineCollector collector;
        private readonly CheckBox checkBoxTraces = new CheckBox { Text = "Trace files" };
        private readonly CheckBox checkBoxDumps = new CheckBox { Text = "Memory dumps" };
        /// <summary>
        /// The {ProductName} placeholder is replaced by the wizard's AddPages, which rewrites the
        /// texts of the page's child controls.
        /// </summary>
        private readonly CheckBox checkBoxProductInfo = new CheckBox { Text = "{ProductName} configuration, files and registry" };
        private readonly CheckBox checkBoxEventLog = new CheckBox { Text = "Event logs" };
        private readonly CheckBox checkBoxSystemInfo = new CheckBox { Text = "System information" };
        private readonly CheckBox checkBoxDatabase = new CheckBox { Text = "{ProductName} database backup" };
        private readonly CheckBox checkBoxDates = new CheckBox { Text = "Only files written from" };
        private readonly DateTimePicker dateTimePickerBegin = new DateTimePicker { Format = DateTimePickerFormat.Short };
        private readonly DateTimePicker dateTimePickerEnd = new DateTimePicker { Format = DateTimePickerFormat.Short };

        public UserControlAddFilesOptions(CommandLineCollector collector)
        {
            this.collector = collector;
            WizardHeading = "Files";
            WizardSubHeading = "Choose what to collect.";
            // Rows are 28 pixels apart: box i sits at y 16 + i × 28. The sixth box (i = 5) is at
            // 156 and ends at 180, above the date row at 200.
            var boxes = new[] { checkBoxTraces, checkBoxDumps, checkBoxProductInfo, checkBoxEventLog, checkBoxSystemInfo, checkBoxDatabase };
            for (var i = 0; i < boxes.Length; i++)
            {
                boxes[i].SetBounds(24, 16 + i * 28, 400, 24);
            }
            checkBoxTraces.Checked = collector.AddTraces;
            checkBoxDumps.Checked = collector.AddDumps;
            checkBoxProductInfo.Checked = collector.AddProductInfo;
            checkBoxEventLog.Checked = collector.AddEventLog;
            checkBoxSystemInfo.Checked = collector.AddSystemInfo;
            checkBoxDatabase.Checked = collector.AddDatabase;
            checkBoxDates.SetBounds(24, 200, 180, 24);
            dateTimePickerBegin.SetBounds(208, 200, 110, 24);
            // The default range covers the last seven days: begin is midnight seven days ago, and
            // end keeps the picker's initial value, the current date and time.
            dateTimePickerBegin.Value = DateTime.Today.AddDays(-7);
            var labelTo = new Label { Text = "to", TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
            labelTo.SetBounds(320, 200, 30, 24);
            dateTimePickerEnd.SetBounds(352, 200, 110, 24);
            // Both pickers follow the check box. The handler does not fire for the initial
            // unchecked state, so the pickers are disabled explicitly below.
            checkBoxDates.CheckedChanged += (s, e) => dateTimePickerBegin.Enabled = dateTimePickerEnd.Enabled = checkBoxDates.Checked;
            dateTimePickerBegin.Enabled = dateTimePickerEnd.Enabled = false;
            Controls.AddRange(boxes);
            Controls.AddRange(new Control[] { checkBoxDates, dateTimePickerBegin, labelTo, dateTimePickerEnd });
        }

        public override void OnHide()
        {
            collector.AddTraces = checkBoxTraces.Checked;
            collector.AddDumps = checkBoxDumps.Checked;
            collector.AddProductInfo = checkBoxProductInfo.Checked;
            collector.AddEventLog = checkBoxEventLog.Checked;
            collector.AddSystemInfo = checkBoxSystemInfo.Checked;
            collector.AddDatabase = checkBoxDatabase.Checked;
            // Without a date limit the range runs from MinValue to MaxValue, the widest span
            // DateTime allows. Example: with the box checked and begin left at its default,
            // DateBegin is midnight seven days ago and DateEnd is the end picker's value.
            collector.DateBegin = checkBoxDates.Checked ? dateTimePickerBegin.Value : DateTime.MinValue;
            collector.DateEnd = checkBoxDates.Checked ? dateTimePickerEnd.Value : DateTime.MaxValue;
        }
    }
}
