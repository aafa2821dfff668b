/*
 * Base class for add-files wizard pages: each page holds a heading, a sub heading and links to its
 * next and back pages, which other code must assign. Subclasses override the empty show and hide
 * hooks and can route errors to a modal error box.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace TraceTool.Forms.FormWizardAddFilesControls {
    public class UserControlAddFilesWiz : UserControl {
        /// <summary>
        /// Nothing in this class sets either link, so both stay null until assigned.
        /// </summary>
        UserControlAddFilesWiz nextControl;

        UserControlAddFilesWiz backControl;

        string heading = "";

        string subHeading = "";

        public UserControlAddFilesWiz() {
            // Every page starts hidden and appears only once something shows it.
            Hide();
        }

        [Browsable(false)]
        public UserControlAddFilesWiz WizardNextControl {
            get { return nextControl; }
            set { nextControl = value; }
        }

        [Browsable(false)]
        public UserControlAddFilesWiz WizardBackControl {
            get { return backControl; }
            set { backControl = value; }
        }

        [Browsable(true), Localizable(true), Description("The heading of this wizard page"), Category("Wizard")]
        public string WizardHeading {
            get { return heading; }
            set { heading = value; }
        }

        [Browsable(true), Localizable(true), Description("The sub heading of this wizard page"), Category("Wizard")]
        public string WizardSubHeading {
            get { return subHeading; }
            set { subHeading = value; }
        }

        public virtual void OnShow() {

        }

        public virtual void OnHide() {

        }

        protected virtual void HandleException(Exception ex) {
            String caption = Application.ProductName;
            String message = ex.Message;

            // The first open form's title replaces the product name as caption; with no open forms
            // the product name stays.
            if (Application.OpenForms.Count > 0) {
                caption = Application.OpenForms[0].Text;
            }

            // The inner exception is appended only when its message differs; concatenation adds
            // its full ToString text, not just its message.
            if (ex.InnerException != null && ex.InnerException.Message != message) {
                message = message + "\n" + ex.InnerException;
            }

            MessageBox.Show(message, caption,
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
