/*
 * A wizard page base control that starts hidden, links to the pages before and after it, carries a
 * localizable heading and sub heading edited in the designer's Wizard category, and shows
 * exceptions in a message box.
 */
namespace TraceTool.Forms.FormWizardUploadControls
{
    using System;
    using System.ComponentModel;
    using System.Windows.Forms;

    public class UserControlUploadWiz : UserControl
    {
        private UserControlUploadWiz nextControl;
        private UserControlUploadWiz backControl;
        private string heading = "";
        private string subHeading = "";

        /// <summary>
        /// Each page starts hidden, so it appears only when other code shows it.
        /// </summary>
        public UserControlUploadWiz() { Hide(); }

        /// <summary>
        /// Browsable(false) keeps the page links out of the property grid, so they are set in code;
        /// an unset link stays null.
        /// </summary>
        [Browsable(false)]
        public UserControlUploadWiz WizardNextControl
        {
            get
            {
                return nextControl;
            }
            set
            {
                nextControl = value;
            }
        }
        [Browsable(false)]
        public UserControlUploadWiz WizardBackControl
        {
            get
            {
                return backControl;
            }
            set
            {
                backControl = value;
            }
        }

        [Browsable(true), Localizable(true),
        Description("The heading of this wizard page"),
        Category("Wizard")]
        public string WizardHeading
        {
            get
            {
                return (heading);
            }
            set
            {
                heading = value;
            }
        }

        [Browsable(true), Localizable(true),
        Description("The sub heading of this wizard page"),
        Category("Wizard")]
        public string WizardSubHeading
        {
            get
            {
                return (subHeading);
            }
            set
            {
                subHeading = value;
            }
        }

        /// <summary>
        /// Subclasses can override this; by default the box title is the first open form's text,
        /// falling back to the product name.
        /// </summary>
        protected virtual void HandleException(Exception ex)
        {
            string title = Application.ProductName;
            string message = ex.Message;

            if (Application.OpenForms.Count > 0)
            {
                title = Application.OpenForms[0].Text;
            }

            // The inner exception's full text is appended only when its message differs from the
            // outer one, so a duplicated message is not shown twice.
            if (ex.InnerException != null && ex.InnerException.Message != message)
            {
                message = message + "\n" + ex.InnerException.ToString();
            }

            MessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }
    }
}
