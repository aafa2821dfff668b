/*
 * Checks that the wizard's Excel import sheet maps each column of a spreadsheet to the matching
 * user property. Each test writes a temporary .xlsx with a Users worksheet and opens it in Sheet,
 * a subclass of ExcelImportForm wired to a wizard that does nothing. It then calls onShow and
 * onNext as the wizard would. The users read end up in the UserImportManager, which is inspected
 * after the form is disposed. DisplayFixture is shared by the test classes so that forms can be
 * created on Mono without a display already set.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DirectoryHelper.ImportManager;
using OfficeOpenXml;
using SWConfigDataClientLib;
using Xunit;

namespace DirectoryHelper.Wizzard.Tests
{
    /// <summary>Windows Forms on Mono need an X display: an Xvfb of its own where none is set.</summary>
    public sealed class DisplayFixture : IDisposable
    {
        /// <summary>
        /// Null unless this fixture started Xvfb itself, which is all Dispose checks.
        /// </summary>
        private readonly Process xvfb;

        public DisplayFixture()
        {
            // Mono.Runtime exists only on Mono, so on other runtimes, or when DISPLAY is already
            // set, no server is started.
            if (Type.GetType("Mono.Runtime") == null || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            {
                return;
            }
            // The display number is 90 plus the process id modulo 100, so it lies between :90 and
            // :189; process id 4321, for example, gives :111.
            var display = ":" + (90 + Process.GetCurrentProcess().Id % 100);
            xvfb = Process.Start(new ProcessStartInfo("Xvfb", display + " -nolisten tcp") { UseShellExecute = false });
            // A fixed wait for the server to come up; nothing checks that it did.
            Thread.Sleep(1500);
            // Set in this process's environment before any test creates a form.
            Environment.SetEnvironmentVariable("DISPLAY", display);
        }

        public void Dispose()
        {
            // Kill stops only the server this fixture started; the DISPLAY variable stays set.
            xvfb?.Kill();
        }
    }

    public class ExcelImportMappingTests : IClassFixture<DisplayFixture>
    {
        /// <summary>The sheet's headers, each named so the header guessing maps it to one user property.</summary>
        private static readonly string[] Headers =
        {
            "Comment", "User Name", "Login", "Password", "Email", "Public Number", "Internal Number", "Fax Number",
            "Internal Fax Number", "Forward to Fax Client", "Fax Forwarding", "Mobile Number", "VelvodexPhone PIN",
            "VelvodexPhone MAC", "VelvodexPhone Auto Login", "SIP UserID", "SIP Username", "SIP Password", "NT Account",
            "Default User", "Call Permission Profile", "Feature Profile", "Calendar Access Mailbox"
        };

        /// <summary>
        /// Satisfies IWizzard with plain properties: SetCursor hands the cursor back, there is no
        /// icon and SetMaxSize does nothing.
        /// </summary>
        private class Wizzard : IWizzard
        {
            public string SheetHeader { get; set; }
            public bool closeEnabled { get; set; }
            public DialogResult closeResult { get; set; }
            public string closeText { get; set; }
            public bool finishEnabled { get; set; }
            public bool nextEnabled { get; set; }
            public bool previousEnabled { get; set; }
            public Icon WizardIcon => null;
            public Cursor SetCursor(Cursor cursor) => cursor;
            public void SetMaxSize(bool maximize) { }
        }

        /// <summary>
        /// Builds the form straight from a file: the package is set directly and the private
        /// comboBoxSelectedSheet is reached by reflection, so renaming that field makes GetField
        /// return null and the constructor throw.
        /// </summary>
        private class Sheet : ExcelImportForm
        {
            public Sheet(UserImportManager importManager, string file) : base(new Wizzard(), importManager)
            {
                excelPackage = new ExcelPackage(new FileInfo(file));
                var comboBox = (ComboBox)typeof(ExcelImportForm).GetField("comboBoxSelectedSheet", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);
                // The single entry must match the worksheet name the tests add.
                comboBox.Items.Add("Users");
                comboBox.SelectedIndex = 0;
            }
        }

        [Fact]
        public void EveryColumnReachesItsUserProperty()
        {
            // A new GUID per run keeps parallel or repeated runs from sharing a file.
            var file = Path.Combine(Path.GetTempPath(), "DirectoryHelperTests-" + Guid.NewGuid().ToString("N") + ".xlsx");
            using (var package = new ExcelPackage(new FileInfo(file)))
            {
                var sheet = package.Workbook.Worksheets.Add("Users");
                for (var column = 0; column < Headers.Length; column++)
                {
                    // Cells are 1-based, so column index 0 lands in column 1; row 1 holds the
                    // headers and row 2 one user whose every value is v- plus its header.
                    sheet.Cells[1, column + 1].Value = Headers[column];
                    sheet.Cells[2, column + 1].Value = "v-" + Headers[column];
                }
                package.Save();
            }
            // Created outside the using block because the imported users are read from it after
            // the form is disposed.
            var importManager = new UserImportManager(new LibManager());
            try
            {
                using (var form = new Sheet(importManager, file))
                {
                    form.onShow();
                    Assert.True(form.onNext(out var offset));
                    // onNext must accept the sheet and report an offset of 3.
                    Assert.Equal(3, offset);
                }
            }
            finally
            {
                // Deleted even when an assert inside fails.
                File.Delete(file);
            }

            // One data row yields exactly one user.
            var user = Assert.Single(importManager.UserExcelImportTemplate.Users);
            var values = new[]
            {
                user.Comment, user.Name, user.Login, user.Password, user.EMail, user.PublicNumber, user.InternalNumber, user.FaxNumber,
                user.InternalFaxNumber, user.ForwardToFaxClient, user.FaxForwarding, user.MobileNumber, user.VelvodexPhonePin,
                user.VelvodexPhoneMac, user.VelvodexPhoneAutoLogin, user.SipUserId, user.SipUserName, user.SipPassword, user.NtAccount,
                user.DefaultUser, user.CallPermissionProfile, user.FeatureProfile, user.CalendarAccessMailbox
            };
            // The values array is in Headers order, so each value must be v- plus the header at
            // the same place.
            Assert.Equal(Headers.Select(h => "v-" + h), values);
            var template = importManager.UserExcelImportTemplate;
            // Import flags on the template and on the default values must all be set once these
            // columns are mapped.
            Assert.True(template.EmailAddress && template.importPublicNumber && template.importFaxNumber && template.NtAccount && template.FeatureProfile);
            Assert.True(importManager.UserDefaultValues.importPublic && importManager.UserDefaultValues.importPublicFax);
        }

        [Fact]
        public void ASheetWhoseFirstColumnIsEmptyIsReadFromItsHeaders()
        {
            var file = Path.Combine(Path.GetTempPath(), "DirectoryHelperTests-" + Guid.NewGuid().ToString("N") + ".xlsx");
            var headers = new[] { "Comment", "User Name", "Login", "Email" };
            using (var package = new ExcelPackage(new FileInfo(file)))
            {
                var sheet = package.Workbook.Worksheets.Add("Users");
                for (var column = 0; column < headers.Length; column++)
                {
                    // column + 2 leaves column A empty, so the headers start in column B.
                    sheet.Cells[1, column + 2].Value = headers[column];
                    sheet.Cells[2, column + 2].Value = "v-" + headers[column];
                }
                package.Save();
            }
            var importManager = new UserImportManager(new LibManager());
            try
            {
                using (var form = new Sheet(importManager, file))
                {
                    form.onShow();
                    // Only success is checked; the offset is discarded.
                    Assert.True(form.onNext(out _));
                }
            }
            finally
            {
                File.Delete(file);
            }

            var user = Assert.Single(importManager.UserExcelImportTemplate.Users);
            Assert.Equal(headers.Select(h => "v-" + h), new[] { user.Comment, user.Name, user.Login, user.EMail });
        }
    }
}
