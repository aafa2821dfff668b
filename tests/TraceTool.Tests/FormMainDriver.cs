using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using TraceTool.Forms;

namespace TraceTool.Tests
{
    /// <summary>
    /// Clicks through the main window as a user would, in a process of its own: TraceTool reads its
    /// files from the program's folder (Application.StartupPath), which is this program's folder.
    /// "collect &lt;folder&gt; &lt;description&gt;": collects trace files and system information and
    /// saves the upload zip into the folder. "default &lt;count&gt;": sets a module's level, keeps the
    /// newest count zips and presses Default.
    /// </summary>
    public static class FormMainDriver
    {
        [STAThread]
        public static int Main(string[] args)
        {
            var form = new FormMain();
            var steps = new Queue<Func<bool>>(args[0] == "collect" ? Collect(form, args[1], args[2]) : Default(form, int.Parse(args[1])));
            var timer = new Timer { Interval = 200 };
            var deadline = DateTime.Now.AddSeconds(90);
            timer.Tick += (s, e) =>
            {
                if (DateTime.Now > deadline)
                {
                    Console.Error.WriteLine("Stuck at: " + string.Join(", ", Application.OpenForms.Cast<Form>().Select(f => f.Text)));
                    Environment.Exit(2);
                }
                // A step that opens a dialog clicks through BeginInvoke, so ticks go on inside the dialog.
                while (steps.Count > 0 && steps.Peek()())
                {
                    steps.Dequeue();
                }
                if (steps.Count == 0)
                {
                    timer.Stop();
                    form.Close();
                }
            };
            form.Shown += (s, e) => timer.Start();
            Application.Run(form);
            return 0;
        }

        private static IEnumerable<Func<bool>> Collect(FormMain form, string folder, string description)
        {
            FormWizard wizard = null;
            yield return () => Click(form, "C&ollect files...");
            yield return () => (wizard = Application.OpenForms.OfType<FormWizardAddFiles>().FirstOrDefault()) != null;
            yield return () => Check(wizard, "Trace files") && Check(wizard, "System information") && Click(wizard, "&Next >");
            yield return () =>
            {
                var box = Controls<TextBox>(wizard).FirstOrDefault(t => t.Visible && t.Multiline);
                return box != null && (box.Text = description) != null && Click(wizard, "&Next >");
            };
            yield return () => Click(wizard, "&Finish") && Print(wizard);
            yield return () => !wizard.Visible;
            yield return () => Click(form, "&Upload...");
            yield return () => (wizard = Application.OpenForms.OfType<FormWizardUpload>().FirstOrDefault()) != null;
            yield return () =>
            {
                var boxes = Controls<TextBox>(wizard).ToList();
                boxes[0].Text = "T-1";
                boxes[2].Text = folder;
                Controls<RadioButton>(wizard).Single(r => r.Text.StartsWith("Save")).Checked = true;
                return Click(wizard, "&Next >");
            };
            yield return () => Click(wizard, "&Finish") && Print(wizard);
            yield return () => !wizard.Visible;
        }

        private static IEnumerable<Func<bool>> Default(FormMain form, int count)
        {
            var levels = Field<ListView>(form, "listViewLevels");
            var level = Field<ComboBox>(form, "comboBoxLevel");
            yield return () =>
            {
                var module = levels.Items.Cast<ListViewItem>().FirstOrDefault(i => i.Tag != null);
                return module != null && (module.Selected = true) && level.SelectedIndex >= 0;
            };
            yield return () => (level.SelectedIndex = 5) == 5 && Click(form, "&Set level");
            // The list is filled anew once the level is set.
            yield return () => levels.SelectedItems.Count == 0;
            yield return () =>
            {
                Field<ComboBox>(form, "comboBoxCleanUp").SelectedIndex = 0;
                Field<NumericUpDown>(form, "numericUpDownCleanUp").Value = count;
                return Click(form, "&Default");
            };
            yield return () => Field<Label>(form, "labelApplied").Text.EndsWith("Default");
        }

        private static T Field<T>(FormMain form, string name) =>
            (T)typeof(FormMain).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        private static IEnumerable<T> Controls<T>(Control parent) where T : Control =>
            parent.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : new T[0]).Concat(Controls<T>(c)));

        /// <summary>The wizard's log, for the caller.</summary>
        private static bool Print(Form wizard)
        {
            Console.WriteLine(Controls<RichTextBox>(wizard).Single().Text);
            return true;
        }

        private static bool Check(Form form, string text)
        {
            Controls<CheckBox>(form).Single(c => c.Text == text).Checked = true;
            return true;
        }

        /// <summary>Clicks the button once it can be clicked (not while the wizard is busy).</summary>
        private static bool Click(Form form, string text)
        {
            var button = Controls<Button>(form).FirstOrDefault(b => b.Text == text && b.Visible && b.Enabled);
            if (button == null)
            {
                return false;
            }
            form.BeginInvoke(new Action(button.PerformClick));
            return true;
        }
    }
}
