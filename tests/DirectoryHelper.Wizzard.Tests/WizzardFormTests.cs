/*
 * Checks that pressing Finish on the last sheet of a wizard shown without a dialog loop closes it
 * with OK.
 */
using System.Linq;
using System.Windows.Forms;
using DirectoryHelper.ImportManager;
using SWConfigDataClientLib;
using Xunit;

namespace DirectoryHelper.Wizzard.Tests
{
    public class WizzardFormTests : IClassFixture<DisplayFixture>
    {
        /// <summary>The program runs the wizard with Application.Run, as a window without a dialog loop.</summary>
        [Fact]
        public void Finish_OnTheResultSheet_ClosesTheWizard()
        {
            var wizzard = new WizzardForm();
            wizzard.AddSheets(new ResultForm(wizzard, new UserImportManager(new LibManager())));
            wizzard.Show();

            // Single throws unless exactly one button has the text &Finish, where the ampersand
            // marks its access key.
            wizzard.Controls.OfType<Button>().Single(b => b.Text == "&Finish").PerformClick();

            // A form shown with Show is disposed when it closes, so IsDisposed proves the wizard
            // closed.
            Assert.True(wizzard.IsDisposed);
            Assert.Equal(DialogResult.OK, wizzard.DialogResult);
        }
    }
}
