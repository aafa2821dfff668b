/*
 * Shows a series of page controls in one fixed-size dialog. Subclasses supply each page's headings
 * and its neighbours through the four abstract lookups. AddPages docks the pages into the page
 * area and shows the first one. Back and Next both go through ShowPage, which notifies the
 * outgoing page before the incoming one appears, so a page can hand on its input before the next
 * page acts on it. When a page has no next page, Next turns into Finish and closes the dialog with
 * OK. While a page holds Busy, every button is off and the dialog refuses to close.
 */
using System.Drawing;
using System.Windows.Forms;
using TraceTool.Classes;

namespace TraceTool.Forms
{
    /// <summary>
    /// Frame of the wizards: heading and sub heading of the current page, the page area and the
    /// Back / Next (Finish on the last page) / Cancel buttons. Subclasses add the linked pages.
    /// </summary>
    public abstract class FormWizard : Form
    {
        private readonly Label labelHeading = new Label();
        private readonly Label labelSubHeading = new Label();
        private readonly Panel panelPages = new Panel();
        private readonly Button buttonBack = new Button();
        private readonly Button buttonNext = new Button();
        private readonly Button buttonCancel = new Button();
        /// <summary>
        /// Backs Busy. The FormClosing handler reads it, so while it is true the dialog refuses
        /// every attempt to close, including the title bar button.
        /// </summary>
        private bool busy;

        protected FormWizard()
        {
            var panelHeader = new Panel { BackColor = Color.White, Dock = DockStyle.Top, Height = 58 };
            // The bold font is derived from the form's Font as it is at construction, so a later
            // change of the form's font does not reach the heading.
            labelHeading.Font = new Font(Font, FontStyle.Bold);
            labelHeading.SetBounds(12, 8, 500, 18);
            labelSubHeading.SetBounds(24, 30, 500, 22);
            panelHeader.Controls.AddRange(new Control[] { labelHeading, labelSubHeading });
            panelPages.SetBounds(0, 60, 520, 300);
            buttonBack.SetBounds(254, 372, 80, 25);
            buttonBack.Text = "< &Back";
            // Back is only enabled when BackOf returns a page (see UpdateButtons), so ShowPage
            // never receives null from this handler.
            buttonBack.Click += (s, e) => ShowPage(BackOf(CurrentPage));
            buttonNext.SetBounds(338, 372, 80, 25);
            buttonNext.Click += (s, e) => Next();
            buttonCancel.SetBounds(428, 372, 80, 25);
            buttonCancel.Text = "Cancel";
            // Cancel closes the modal dialog without calling OnPageHidden, so the current page's
            // input is not handed on.
            buttonCancel.DialogResult = DialogResult.Cancel;
            ClientSize = new Size(520, 408);
            Controls.AddRange(new Control[] { panelHeader, panelPages, buttonBack, buttonNext, buttonCancel });
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AcceptButton = buttonNext;
            CancelButton = buttonCancel;
            FormClosing += (s, e) => e.Cancel = busy;
        }

        protected Control CurrentPage { get; private set; }

        /// <summary>Pages running a job set this; the buttons stay off until it is cleared.</summary>
        internal bool Busy
        {
            get => busy;
            set
            {
                busy = value;
                // The buttons are refreshed at once, so a page that clears Busy when its worker
                // completes re-enables them without any further call.
                UpdateButtons();
            }
        }

        protected abstract string HeadingOf(Control page);
        protected abstract string SubHeadingOf(Control page);
        protected abstract Control NextOf(Control page);
        protected abstract Control BackOf(Control page);

        protected virtual void OnPageShown(Control page)
        {
        }

        protected virtual void OnPageHidden(Control page)
        {
        }

        protected void AddPages(params Control[] pages)
        {
            foreach (var page in pages)
            {
                page.Dock = DockStyle.Fill;
                // The {Name} placeholders in the texts of the page's child controls are replaced
                // once, when the page is added.
                StringConfigParser.ReplaceControlText(page.Controls);
                panelPages.Controls.Add(page);
            }
            // The first argument becomes the start page; calling this with no pages throws
            // IndexOutOfRangeException.
            ShowPage(pages[0]);
        }

        protected void ShowPage(Control page)
        {
            // CurrentPage is only null on the first call, which comes from AddPages.
            if (CurrentPage != null)
            {
                OnPageHidden(CurrentPage);
                CurrentPage.Hide();
            }
            CurrentPage = page;
            labelHeading.Text = StringConfigParser.Replace(HeadingOf(page));
            labelSubHeading.Text = StringConfigParser.Replace(SubHeadingOf(page));
            page.Show();
            // The buttons already reflect the new page before OnPageShown runs; a page that sets
            // Busy there refreshes them again through the Busy setter.
            UpdateButtons();
            OnPageShown(page);
        }

        private void Next()
        {
            var next = NextOf(CurrentPage);
            if (next == null)
            {
                // The last page is notified as hidden but stays visible; setting DialogResult then
                // closes the modal dialog with OK.
                OnPageHidden(CurrentPage);
                DialogResult = DialogResult.OK;
                return;
            }
            ShowPage(next);
        }

        private void UpdateButtons()
        {
            // Guards the Busy setter and any call made before AddPages has shown a page.
            if (CurrentPage == null)
            {
                return;
            }
            buttonBack.Enabled = !busy && BackOf(CurrentPage) != null;
            buttonNext.Enabled = !busy;
            // Example: on a page whose NextOf is null, the button reads Finish and Next() closes
            // the dialog with OK.
            buttonNext.Text = NextOf(CurrentPage) == null ? "&Finish" : "&Next >";
            buttonCancel.Enabled = !busy;
        }
    }
}
