using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace DirectoryHelper.Wizzard
{
    /// <summary>
    /// The wizard frame: shows one sheet at a time under a header, with Back, Next, Finish and
    /// Close. Next moves by the offset the sheet gives; Back returns along the sheets shown.
    /// </summary>
    public class WizzardForm : Form, IWizzard
    {
        private readonly Label labelHeader = new Label();
        private readonly Panel panelSheet = new Panel();
        private readonly Button buttonPrevious = new Button { Text = "< &Back" };
        private readonly Button buttonNext = new Button { Text = "&Next >" };
        private readonly Button buttonFinish = new Button { Text = "&Finish" };
        private readonly Button buttonClose = new Button();
        private readonly List<IWizzardSheet> sheets = new List<IWizzardSheet>();
        private readonly Stack<int> shown = new Stack<int>();
        private int current = -1;

        public WizzardForm()
        {
            Text = "User Import";
            ClientSize = new Size(560, 500);
            MinimumSize = new Size(560, 500);
            StartPosition = FormStartPosition.CenterScreen;
            var panelHeader = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = Color.White };
            labelHeader.Font = new Font(Font.FontFamily, 11F, FontStyle.Bold);
            labelHeader.SetBounds(12, 10, 520, 22);
            panelHeader.Controls.Add(labelHeader);
            panelSheet.SetBounds(0, 40, 560, 420);
            panelSheet.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            var buttons = new[] { buttonPrevious, buttonNext, buttonFinish, buttonClose };
            for (var i = 0; i < buttons.Length; i++)
            {
                buttons[i].SetBounds(224 + i * 82, 468, 76, 24);
                buttons[i].Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            }
            buttonPrevious.Click += (s, e) => Navigate(Previous);
            buttonNext.Click += (s, e) => Navigate(Next);
            buttonFinish.Click += (s, e) => Navigate(() =>
            {
                sheets[current].onFinish();
                DialogResult = DialogResult.OK;
                Close();
            });
            buttonClose.Click += (s, e) =>
            {
                sheets[current].onCancel();
                DialogResult = closeResult;
                Close();
            };
            Controls.AddRange(new Control[] { panelHeader, panelSheet });
            Controls.AddRange(buttons);
        }

        public string SheetHeader
        {
            get => labelHeader.Text;
            set => labelHeader.Text = value;
        }

        public bool closeEnabled
        {
            get => buttonClose.Enabled;
            set => buttonClose.Enabled = value;
        }

        public DialogResult closeResult { get; set; } = DialogResult.Cancel;

        public string closeText
        {
            get => buttonClose.Text;
            set => buttonClose.Text = value;
        }

        public bool finishEnabled
        {
            get => buttonFinish.Enabled;
            set => buttonFinish.Enabled = value;
        }

        public bool nextEnabled
        {
            get => buttonNext.Enabled;
            set => buttonNext.Enabled = value;
        }

        public bool previousEnabled
        {
            get => buttonPrevious.Enabled;
            set => buttonPrevious.Enabled = value && shown.Count > 0;
        }

        public Icon WizardIcon => Icon;

        public Cursor SetCursor(Cursor cursor)
        {
            var previous = Cursor;
            Cursor = cursor;
            return previous;
        }

        public void SetMaxSize(bool maximize)
        {
            WindowState = maximize ? FormWindowState.Maximized : FormWindowState.Normal;
        }

        /// <summary>The sheets in order; null holds the place of a sheet this program lacks.</summary>
        public void AddSheets(params IWizzardSheet[] wizzardSheets)
        {
            sheets.AddRange(wizzardSheets);
            foreach (var sheet in wizzardSheets)
            {
                if (sheet == null)
                {
                    continue;
                }
                sheet.Form.TopLevel = false;
                sheet.Form.FormBorderStyle = FormBorderStyle.None;
                sheet.Form.Dock = DockStyle.Fill;
                panelSheet.Controls.Add(sheet.Form);
            }
            Show(0);
        }

        private void Next()
        {
            if (sheets[current].onNext(out var offset))
            {
                shown.Push(current);
                Show(current + offset);
            }
        }

        private void Previous()
        {
            sheets[current].onPrevious(out var offset);
            var index = current;
            for (var i = 0; i < offset && shown.Count > 0; i++)
            {
                index = shown.Pop();
            }
            Show(index);
        }

        private void Show(int index)
        {
            if (current >= 0)
            {
                sheets[current].onHide();
                sheets[current].Form.Hide();
            }
            current = index;
            sheets[current].Form.Show();
            sheets[current].onShow();
        }

        /// <summary>A failing step is reported; the wizard stays on the sheet it shows.</summary>
        private void Navigate(Action action)
        {
            var index = current;
            try
            {
                action();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                if (current != index)
                {
                    if (shown.Count > 0 && shown.Peek() == index)
                    {
                        shown.Pop();
                    }
                    sheets[current].Form.Hide();
                    current = -1;
                    Show(index);
                }
            }
        }
    }
}
