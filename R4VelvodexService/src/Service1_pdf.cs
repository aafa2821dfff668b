/*
 * Generates report output and does data housekeeping for the service. For report requests not yet
 * marked processed, it loads each request, parses its date range from the request text, builds the
 * PDFs, mails them and stamps the request as processed on the same open connection. A separate
 * housekeeping pass reads three retention periods from the settings table and blanks or deletes
 * old call, mail, login and summary rows. It then walks the report folder on disk, deleting aged
 * PDF files and empty folders. The SQL connection string for that pass is built from registry
 * values, with a password that is unprotected for the local machine.
 */
using Spire.Pdf;
using Spire.Pdf.Graphics;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Security.Cryptography;

namespace R4VelvodexService
{
    public partial class Service1 : ServiceBase
    {
        /// <summary>
        /// Writes one line of text at vertical position y. If y is past 97% of the usable height,
        /// it first starts a new A4 page with its header. Both page and y are passed by reference,
        /// so the caller carries on from whatever page and position this leaves. The time range,
        /// header text, totals, logo and schedule parameters are only passed on to create_header.
        /// </summary>
        private void create_extrainfo(PdfDocument doc, ref PdfPageBase page, ref float y, PdfMargins margin, int reporttype, int repcolumns, List<STATQUEUE> livi, int startrow, int endrow, DateTime starttime, DateTime endtime, int frequency, string headtext, STATQUEUE stattotal, STATQUEUE metroblockheader, string bedrijfslogo, float y_bedrijfslogo, float zoom_bedrijfslogo, int queuenameid, string textsentence, bool lastrowfont, bool schedulemode) 
        {
            // left and borderlinethickness only receive values from create_header by reference;
            // this method does not read them afterwards.
            float left = 0;
            float borderlinethickness = 0;

            // Usable height is the canvas height minus the bottom margin. With a usable height of
            // 800, the page break below triggers once y passes 776.
            float height_prev_page = page.Canvas.ClientSize.Height - margin.Bottom;
            // new page may be  created here
            if (y > (height_prev_page)*0.97f && doc.Pages.Count < 10)
            {
                // This method adds no page once the document holds 10 pages; after that the text
                // goes onto the current page even when y is past the threshold.
                page = doc.Pages.Add(PdfPageSize.A4, margin);
                // y is passed by reference, so create_header can move it below the new header
                // before the text is drawn.
                create_header(page, margin, ref y, ref left, ref borderlinethickness, starttime, endtime, frequency, headtext, stattotal, metroblockheader, bedrijfslogo, y_bedrijfslogo, zoom_bedrijfslogo, queuenameid, schedulemode);

            }
            // then add the text
            if (lastrowfont)
            {
                // Last-row variant uses a 7pt font and leaves y unchanged, so any spacing after
                // this line is up to the caller.
                PdfTrueTypeFont font = new PdfTrueTypeFont(new Font("Calibri", 7, FontStyle.Regular));
                PdfStringFormat format = new PdfStringFormat(PdfTextAlignment.Left);
                page.Canvas.DrawString(textsentence, font, PdfBrushes.Black, 0, y + 1.0f, format);
            }
            else
            {
                PdfTrueTypeFont font = new PdfTrueTypeFont(new Font("Calibri", 9, FontStyle.Regular));
                PdfStringFormat format = new PdfStringFormat(PdfTextAlignment.Left);
                page.Canvas.DrawString(textsentence, font, PdfBrushes.Black, 0, y + 1.0f, format);
                // Advances y by the font height plus 20 points of spacing; a font height of 11
                // moves y down by 31.
                y += 20 + font.Height;
            }
        }

        /// <summary>
        /// Returns true only when the common application data folder contains T-Com\Traces;
        /// do_privacy uses this to pick the name of the reporting subfolder.
        /// </summary>
        private bool is_it_tcom()
        {
             bool istcom = false;

             if (Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\T-Com\\Traces"))
             {
                 istcom = true;
             }
            return istcom;
        }

        /// <summary>
        /// Reads three retention periods from svg_ta_globalsettings, runs a fixed sequence of
        /// updates and deletes that blank or remove rows older than those periods, and then prunes
        /// old report files on disk. fase is set before each step so any logged error names the
        /// step that failed. Each statement has its own try/catch, so one failing table does not
        /// stop the rest. A failure while reading the settings or opening a connection falls to the
        /// outer catch and skips everything after it.
        /// </summary>
        private void do_privacy_things()
        {
            // first, get all the variables from the table
            int callerinformationretentiondays = 7;
            // Defaults apply when a setting row is missing, null or not a whole number: 7 days for
            // caller and mail data, 62 days for user data.
            int mailinformationretentiondays = 7;
            int userinformationretentiondays = 62;
            string sqlpart;
            string deletepdflocation = string.Empty;
            string connectionstring = string.Empty;
            // Step marker copied into error log lines; it stays 0 while the settings are read.
            long fase = 0;
            // Captured once, so the day-summary cutoff further down is based on the moment this
            // run started.
            DateTime now = DateTime.Now;

            // If the registry yields an empty string, opening the first connection throws and the
            // outer catch ends the run.
            connectionstring = get_registry_generalconnectionstring();
            try
            {
                // Settings are stored as text, so each one is read with GetString and then
                // converted.
                sqlpart = String.Format("select  settingvalue from [dbo].[svg_ta_globalsettings] where [settingname] = 'callerinformationretentiondays'");
                global_log_to_file(String.Format("Do_privacy: {0}", sqlpart), 110, 4);
                using (SqlConnection connection = new SqlConnection(connectionstring))
                {
                    connection.Open();
                    using (SqlCommand sqlcmd = new SqlCommand(sqlpart, connection))
                    {
                        sqlcmd.CommandType = CommandType.Text;
                        SqlDataReader sqlread = sqlcmd.ExecuteReader();
                        if (sqlread.Read())
                        {
                            if (!sqlread.IsDBNull(0))
                            {
                                try
                                {
                                    // A value that is not an integer, such as '7 days', or a
                                    // column that is not text, throws inside this try, and the
                                    // default 7 is restored.
                                    callerinformationretentiondays = Convert.ToInt32(sqlread.GetString(0));
                                }
                                catch (Exception)
                                {
                                    callerinformationretentiondays = 7;
                                }

                            }
                        }
                        sqlread.Close();
                    }
                }

                // The mail retention governs mail rows, report request rows and the report PDFs on
                // disk.
                sqlpart = String.Format("select  settingvalue from [dbo].[svg_ta_globalsettings] where [settingname] = 'mailinformationretentiondays'");
                global_log_to_file(String.Format("Do_privacy: {0}", sqlpart), 110, 4);
                using (SqlConnection connection = new SqlConnection(connectionstring))
                {
                    connection.Open();
                    using (SqlCommand sqlcmd = new SqlCommand(sqlpart, connection))
                    {
                        sqlcmd.CommandType = CommandType.Text;
                        SqlDataReader sqlread = sqlcmd.ExecuteReader();
                        if (sqlread.Read())
                        {
                            if (!sqlread.IsDBNull(0))
                            {
                                try
                                {
                                    mailinformationretentiondays = Convert.ToInt32(sqlread.GetString(0));
                                }
                                catch (Exception)
                                {
                                    mailinformationretentiondays = 7;
                                }

                            }
                        }
                        sqlread.Close();
                    }
                }

                // The user retention governs whole-row deletes of queue, call, connection, login,
                // wrap-up and client request data.
                sqlpart = String.Format("select  settingvalue from [dbo].[svg_ta_globalsettings] where [settingname] = 'userinformationretentiondays'");
                global_log_to_file(String.Format("Do_privacy: {0}", sqlpart), 110, 4);
                // This connection stays open for the rest of the housekeeping, so every update and
                // delete below runs on it.
                using (SqlConnection connection = new SqlConnection(connectionstring))
                {
                    connection.Open();
                    using (SqlCommand sqlcmd = new SqlCommand(sqlpart, connection))
                    {
                        sqlcmd.CommandType = CommandType.Text;
                        SqlDataReader sqlread = sqlcmd.ExecuteReader();
                        if (sqlread.Read())
                        {
                            if (!sqlread.IsDBNull(0))
                            {
                                try
                                {
                                    userinformationretentiondays = Convert.ToInt32(sqlread.GetString(0));
                                }
                                catch (Exception)
                                {
                                    userinformationretentiondays = 62;
                                }

                            }
                        }
                        sqlread.Close();
                    }

                    fase = 100;
                    try
                    {
                        // Caller number and name are nulled, not deleted. dateadd(day, N,
                        // starttime) < getdate() selects rows that started more than N days ago:
                        // with N = 7, a row started 8 days ago gives a time one day in the past
                        // and is matched.
                        sqlpart = String.Format("update [dbo].[svg_ta_queue] set calling = null , callingname = null where dateadd(day, {0}, starttime) < getdate() ", callerinformationretentiondays);
                        global_log_to_file(String.Format("Do_privacy: {0}", sqlpart), 110, 4);
                        using (SqlCommand sqlcmd = new SqlCommand(sqlpart, connection))
                        {
                            sqlcmd.CommandType = CommandType.Text;
                            sqlcmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception e)
                    {
                        global_log_to_file(String.Format("Error in do_privacy {0}: {1}", fase, e.Message), 10, 0);
                    }
                    fase = 200;
                    try
                    {
                        // Applies the same caller retention to per-user call rows, clearing peer
                        // number, PBX user name, LCR prefix and charging details while the rows
                        // themselves remain. With the defaults of 7 and 62 days, rows are blanked
                        // after 7 days and removed after 62.
                        sqlpart = String.Format("update [dbo].[svg_ta_usercalls] set [peersnumber] = null ,[peerspabxusername] = null, [lcrprefix] = null , chargingdetails = null where dateadd(day, {0}, starttime) < getdate() ", callerinformationretentiondays);
                        global_log_to_file(String.Format("Do_privacy: {0}", sqlpart), 110, 4);
                        using (SqlCommand sqlcmd = new SqlCommand(sqlpart, connection))
                        {
                            sqlcmd.CommandType = CommandType.Text;
                            sqlcmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception e)
                    {
                        global_log_to_file(String.Format("Error in do_privacy {0}: {1}", fase, e.Message), 10, 0);
                    }
                    fase = 300;
                    try
                    {
                        // Whole queue rows go once they are older than the user retention; this
                        // runs after the blanking steps above.
                        sqlpart = String.Format("delete from [dbo].[svg_ta_queue]  where dateadd(day, {0}, starttime) < getdate() ", userinformationretentiondays);
                        global_log_to_file(String.Format("Do_privacy: {0}", sqlpart), 110, 4);
                        using (SqlCommand sqlcmd = new SqlCommand(sqlpart, connection))
                        {
                            sqlcmd.CommandType = CommandType.Text;
                            sqlcmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception e)
                    {
                        global_log_to_file(String.Format("Error in do_privacy {0}: {1}", fase, e.Message), 10, 0);
                    }
                    fase = 400;
                    try
                    {
                        sqlpart = String.Format("delete from [dbo].[svg_ta_usercalls]  where dateadd(day, {0}, starttime) < getdate() ", userinformationretentiondays);
                        global_log_to_file(String.Format("Do_privacy: {0}", sqlpart), 110, 4);
                        using (SqlCommand sqlcmd = new SqlCommand(sqlpart, connection))
                        {
                            sqlcmd.CommandType = CommandType.Text;
                            sqlcmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception e)
                    {
                        global_log_to_file(String.Format("Error in do_privacy {0}: {1}", fase, e.Message), 10, 0);
                    }
                    fase = 500;
                    try
                    {
                        // Connection log rows are aged by logtime rather than starttime.
                        sqlpart = String.Format("delete from [dbo].[svg_ta_swyxconnections] where dateadd(day, {0}, logtime) < getdate() ", userinformationretentiondays);
                        global_log_to_file(String.Format("Do_privacy: {0}", sqlpart), 110, 4);
                        using (SqlCommand sqlcmd = new SqlCommand(sqlpart, connection))
                        {
                            sqlcmd.CommandType = CommandType.Text;
                            sqlcmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception e)
                    {
                        global_log_to_file(String.Format("Error in do_privacy {0}: {1}", fase, e.Message), 10, 0);
                    }
                    fase = 600;
                    try
                    {
                        // Mail rows use the mail retention and are aged by creationdatetime.
                        sqlpart = String.Format("delete from [dbo].[svg_ta_smtpmails]  where dateadd(day, {0}, creationdatetime) < getdate() ", mailinformationretentiondays);
                        global_log_to_file(String.Format("Do_privacy: {0}", sqlpart), 110, 4);
                        using (SqlCommand sqlcmd = new SqlCommand(sqlpart, connection))
                        {
                            sqlcmd.CommandType = CommandType.Text;
                            sqlcmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception e)
                    {
                        global_log_to_file(String.Format("Error in do_privacy {0}: {1}", fase, e.Message), 10, 0);
                    }
                    fase = 700;
                    try
                    {
                        // Report requests also use the mail retention, so a request row is removed
                        // once its requestdate is older than that, whether or not it was
                        // processed.
                        sqlpart = String.Format("delete from [dbo].[svg_ta_reportrequests]  where dateadd(day, {0}, requestdate) < getdate() ", mailinformationretentiondays);
                        global_log_to_file(String.Format("Do_privacy: {0}", sqlpart), 110, 4);
                        using (SqlCommand sqlcmd = new SqlCommand(sqlpart, connection))
                        {
                            sqlcmd.CommandType = CommandType.Text;
                            sqlcmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception e)
                    {
                        global_log_to_file(String.Format("Error in do_privacy {0}: {1}", fase, e.Message), 10, 0);
                    }
                    fase = 800;
                    try
                    {
                        // Client request rows use the user retention and are aged by
                        // requestdatetime.
                        sqlpart = String.Format("delete from [dbo].[svg_ta_queueclientrequest]  where dateadd(day, {0}, requestdatetime) < getdate() ", userinformationretentiondays);
                        global_log_to_file(String.Format("Do_privacy: {0}", sqlpart), 110, 4);
                        using (SqlCommand sqlcmd = new SqlCommand(sqlpart, connection))
                        {
                            sqlcmd.CommandType = CommandType.Text;
                            sqlcmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception e)
                    {
                        global_log_to_file(String.Format("Error in do_privacy {0}: {1}", fase, e.Message), 10, 0);
                    }

                    fase = 900;
                    try
                    {
                        // Closes open sessions of users listed in svg_ta_queuewaitingusers whose
                        // heartbeat is more than two minutes old, using the last heartbeat as the
                        // logout time. This must run before the userslog delete below: that delete
                        // compares on logout, and a row with a null logout never satisfies the
                        // comparison.
                        sqlpart = "update svg_ta_userslog set logout = heartbeat from svg_ta_userslog inner join  svg_ta_queuewaitingusers on svg_ta_userslog.userid = svg_ta_queuewaitingusers.userid where logout is null and heartbeat < dateadd(minute, -2, getdate())";
                        global_log_to_file(String.Format("Do_privacy: {0}", sqlpart), 110, 4);
                        using (SqlCommand sqlcmd = new SqlCommand(sqlpart, connection))
                        {
                            sqlcmd.CommandType = CommandType.Text;
                            sqlcmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception e)
                    {
                        global_log_to_file(String.Format("Error in do_privacy {0}: {1}", fase, e.Message), 10, 0);
                    }
                    fase = 950;
                    try
                    {
                        // Rows are aged by logout, so a session closed just above with an old
                        // enough heartbeat can be deleted in this same run.
                        sqlpart = String.Format("delete from [dbo].[svg_ta_userslog]  where dateadd(day, {0}, logout) < getdate() ", userinformationretentiondays);
                        global_log_to_file(String.Format("Do_privacy: {0}", sqlpart), 110, 4);
                        using (SqlCommand sqlcmd = new SqlCommand(sqlpart, connection))
                        {
                            sqlcmd.CommandType = CommandType.Text;
                            sqlcmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception e)
                    {
                        global_log_to_file(String.Format("Error in do_privacy {0}: {1}", fase, e.Message), 10, 0);
                    }
                    fase = 1000;
                    try
                    {
                        // Wrap-up log rows use the user retention and are aged by logtime.
                        sqlpart = String.Format("delete from [dbo].[svg_ta_wrapuplogs]  where dateadd(day, {0}, logtime) < getdate() ", userinformationretentiondays);
                        global_log_to_file(String.Format("Do_privacy: {0}", sqlpart), 110, 4);
                        using (SqlCommand sqlcmd = new SqlCommand(sqlpart, connection))
                        {
                            sqlcmd.CommandType = CommandType.Text;
                            sqlcmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception e)
                    {
                        global_log_to_file(String.Format("Error in do_privacy {0}: {1}", fase, e.Message), 10, 0);
                    }
                    fase = 1050;
                    // Today's date as a yyyymmdd integer: year*10000 + month*100 + day, so month 4
                    // and day 7 add 407 to year*10000. Integer order then matches calendar order,
                    // which the less-than filters below rely on.
                    long daynumber = (now.Year * 10000) + (now.Month * 100) + (now.Day);
                    try
                    {
                        // Removes every queue day summary dated before today, whatever the
                        // retention settings are; only rows for today or later remain.
                        sqlpart = String.Format("delete from [dbo].[svg_ta_queuedaysummaries]  where yyyymmdd < {0} ", daynumber);
                        global_log_to_file(String.Format("Do_privacy: {0}", sqlpart), 110, 4);
                        using (SqlCommand sqlcmd = new SqlCommand(sqlpart, connection))
                        {
                            sqlcmd.CommandType = CommandType.Text;
                            sqlcmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception e)
                    {
                        global_log_to_file(String.Format("Error in do_privacy {0}: {1}", fase, e.Message), 10, 0);
                    }
                    fase = 1100;
                    try
                    {
                        // Same cutoff for user call day summaries: only rows for today or later
                        // remain.
                        sqlpart = String.Format("delete from [dbo].[svg_ta_usercalldaysummaries]  where yyyymmdd < {0} ", daynumber);
                        global_log_to_file(String.Format("Do_privacy: {0}", sqlpart), 110, 4);
                        using (SqlCommand sqlcmd = new SqlCommand(sqlpart, connection))
                        {
                            sqlcmd.CommandType = CommandType.Text;
                            sqlcmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception e)
                    {
                        global_log_to_file(String.Format("Error in do_privacy {0}: {1}", fase, e.Message), 10, 0);
                    }
                    fase = 1140;
                    try
                    {
                        // svg_ta_queueactual has a fixed retention of one day: rows that started
                        // more than 24 hours ago are deleted.
                        sqlpart = String.Format("delete from [dbo].[svg_ta_queueactual]  where dateadd(day, 1, starttime) < getdate() ");
                        global_log_to_file(String.Format("Do_privacy: {0}", sqlpart), 110, 4);
                        using (SqlCommand sqlcmd = new SqlCommand(sqlpart, connection))
                        {
                            sqlcmd.CommandType = CommandType.Text;
                            sqlcmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception e)
                    {
                        global_log_to_file(String.Format("Error in do_privacy {0}: {1}", fase, e.Message), 10, 0);
                    }
                    // remove old pdf documents..
                    fase = 1150;
                    // A value of 1 means the configured report path cannot be used and the default
                    // folder is taken. It is set to 0 only when the configured path is non-blank
                    // and exists.
                    long pdfpath_unc = 1;
                    // This step has no try block of its own: a failure reading this setting or
                    // walking the folder goes to the outer catch, which logs fase 1150.
                    sqlpart = String.Format("select  settingvalue from [dbo].[svg_ta_globalsettings] where [settingname] = 'reportbasepath'");
                    global_log_to_file(String.Format("Do_privacy: {0}", sqlpart), 110, 4);
                    using (SqlCommand sqlcmd = new SqlCommand(sqlpart, connection))
                    {
                        sqlcmd.CommandType = CommandType.Text;
                        SqlDataReader sqlread = sqlcmd.ExecuteReader();
                        if (sqlread.Read())
                        {
                            if (!sqlread.IsDBNull(0))
                            {
                                deletepdflocation = sqlread.GetString(0);
                            }
                        }
                    }
                    // Trimmed first, so a value made only of spaces counts as empty.
                    deletepdflocation = deletepdflocation.Trim();
                    if(deletepdflocation.Length > 0)
                    {
                        if (Directory.Exists(deletepdflocation))
                        {
                            pdfpath_unc = 0;            // path exists
                        }
                    }
                    if(pdfpath_unc == 1)
                    {
                        // path does not exist or is eempty, so use the default
                        deletepdflocation = Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData);
                        if (!deletepdflocation.EndsWith("\\"))
                        {
                            deletepdflocation += "\\";
                        }
                    }

                    // The subfolder name depends on is_it_tcom and is appended to whichever base
                    // was chosen above.
                    if (!is_it_tcom())
                    {
                        deletepdflocation += String.Format("Velvodex\\VisualGroups\\reporting");
                    }
                    else
                    {
                        deletepdflocation += String.Format("T-Com\\VisualGroups\\reporting");
                    }

                    global_log_to_file(String.Format("starting to remove old pdf documents ({0} days, path = {1}", mailinformationretentiondays, deletepdflocation), 4, 4);
                    // Report PDFs use the mail retention, the same period as the mail rows.
                    ProcessDirectory(deletepdflocation, mailinformationretentiondays);
                }
            }
            catch (Exception e)
            {
                global_log_to_file(String.Format("Error in do_privacy: {0}: {1}", fase, e.Message), 10, 0);
            }
        }

        /// <summary>
        /// Walks targetDirectory depth first, passing each file to ProcessFile and recursing into
        /// each subfolder. A folder is removed only if it had neither files nor subfolders when it
        /// was listed. So a folder whose files are all deleted in this pass is removed on a later
        /// pass, once it is found empty. The starting folder is removed too if it is empty. A
        /// folder that does not exist makes GetFiles throw, and that exception is not caught here.
        /// </summary>
        private void ProcessDirectory(string targetDirectory, int mailinformationretentiondays)
        {
            bool is_empty = true;

            global_log_to_file(String.Format("Processed map '{0}'.", targetDirectory), 1009, 4);
            // Process the list of files found in the directory.
            string[] fileEntries = Directory.GetFiles(targetDirectory);
            foreach (string fileName in fileEntries)
            {
                is_empty = false;
                ProcessFile(fileName, mailinformationretentiondays);
            }
            // Recurse into subdirectories of this directory.
            string[] subdirectoryEntries = Directory.GetDirectories(targetDirectory);
            foreach (string subdirectory in subdirectoryEntries)
            {
                is_empty = false;
                ProcessDirectory(subdirectory, mailinformationretentiondays);
            }
            if (is_empty)
            {
                try
                {
                    global_log_to_file(String.Format("Deleting empty directory {0}", targetDirectory), 11, 4);
                    // Non-recursive delete: if something appeared in the folder after it was
                    // listed, the delete fails, the error is logged and the walk continues.
                    Directory.Delete(targetDirectory);
                }
                catch (Exception e)
                {
                    global_log_to_file(String.Format("Error deleting directory {0}: {1}", targetDirectory, e.Message), 10, 0);
                }
            }
        }

        /// <summary>
        /// Deletes the file when its creation time, not its last write time, is more than the given
        /// number of days before now. With 7 days, a file created 8 days ago is deleted and one
        /// created 6 days ago is kept. A failing Delete is not caught here and ends the whole
        /// folder walk through the callers' handlers.
        /// </summary>
        private void ProcessFile(string path, int mailinformationretentiondays)
        {
            FileInfo fi = new FileInfo(path);
            if (fi.CreationTime < DateTime.Now.AddDays(-1 * mailinformationretentiondays))
            {
                fi.Delete();
                global_log_to_file(String.Format("Processed file '{0}' deleted.", path), 1009, 4);
                
            }
            else
            {
                global_log_to_file(String.Format("Processed file '{0}' not deleted.", path), 1009, 4);
            }
        }

        /// <summary>
        /// Handles queued on-demand report requests. It loads every request row not yet marked
        /// processed, together with its report definition. For each one it parses the date range,
        /// builds the PDFs, sends the mail and stamps the request as processed. All rows are read
        /// into a list and the reader is closed before any other command runs, because the same
        /// connection is reused and a SqlConnection without multiple active result sets allows only
        /// one open reader.
        /// </summary>
        private void requests(string connectionstring, string database)
        {
            string attachmentstring = string.Empty;
            DateTime startreport, endreport;
            // Makes update_hanging_lines run once per call, before the first request is handled.
            bool hanging_lines_updated = false;

            try
            {
                // download from sqlserver
                List<REPORTSTRUCT> reportstruct = new List<REPORTSTRUCT>();

                using (SqlConnection connection = new SqlConnection(connectionstring))
                {
                    connection.Open();

                    try
                    {
                        // The column order here fixes the ordinal indexes 0 to 22 used below;
                        // adding or moving a column means renumbering every read.
                        using (SqlCommand sqlcmd = new SqlCommand(String.Format("SELECT [dbo].[svg_ta_reportdefinitions].[reportid],[name],[frequencytype],[frequencydaysofweek],[frequencyexecutiontime],[reportdatetype], [torecipients]  ,[ccrecipients] ,[subject] ,[body]    ,[htmllayout] ,[importance]   ,[readconfirmation] ,[attachments]    ,[hiddenattachments]  ,[smtpconfigurationid]  ,[language]    ,[starttime_officehours]  ,[endtime_officehours]     ,[interval_in_minutes]   ,[bccrecipients] , [request] , [reportrequestid]   FROM [dbo].[svg_ta_reportdefinitions] inner join [dbo].[svg_ta_reportrequests] on [dbo].[svg_ta_reportdefinitions].[reportid] = [dbo].[svg_ta_reportrequests].[reportid] where processed is null"), connection))
                        {
                            sqlcmd.CommandType = CommandType.Text;

                            SqlDataReader sqlread = sqlcmd.ExecuteReader();
                            // The if/do-while pair reads every row; with no rows the list stays
                            // empty and nothing more happens.
                            if (sqlread.Read())
                            {
                                do
                                {
                                    REPORTSTRUCT aaa = new REPORTSTRUCT();
                                    // Each nullable column falls back to a default: 0 for numbers,
                                    // empty text for strings, false for flags and DateTime.Now for
                                    // times.
                                    if (!sqlread.IsDBNull(0))
                                    {
                                        aaa.m_reportid = sqlread.GetInt32(0);
                                    }
                                    else
                                    {
                                        aaa.m_reportid = 0;
                                    }
                                    if (!sqlread.IsDBNull(1))
                                    {
                                        aaa.m_name = sqlread.GetString(1);
                                    }
                                    else
                                    {
                                        aaa.m_name = String.Empty; ;
                                    }
                                    if (!sqlread.IsDBNull(2))
                                    {
                                        aaa.m_frequencytype = sqlread.GetInt32(2);
                                    }
                                    else
                                    {
                                        aaa.m_frequencytype = 0;
                                    }
                                    if (!sqlread.IsDBNull(3))
                                    {
                                        aaa.m_frequencydaysofweek = sqlread.GetInt32(3);
                                    }
                                    else
                                    {
                                        aaa.m_frequencydaysofweek = 0; ;
                                    }
                                    if (!sqlread.IsDBNull(4))
                                    {
                                        aaa.m_frequencyexecutiontime = sqlread.GetDateTime(4);
                                    }
                                    else
                                    {
                                        aaa.m_frequencyexecutiontime = DateTime.Now; ;
                                    }
                                    if (!sqlread.IsDBNull(5))
                                    {
                                        aaa.m_reportdatetype = sqlread.GetInt32(5);
                                    }
                                    else
                                    {
                                        aaa.m_reportdatetype = 0;
                                    }

                                    if (!sqlread.IsDBNull(6))
                                    {
                                        aaa.m_torecipients = sqlread.GetString(6);
                                    }
                                    else
                                    {
                                        aaa.m_torecipients = String.Empty; ;
                                    }
                                    if (!sqlread.IsDBNull(7))
                                    {
                                        aaa.m_ccrecipients = sqlread.GetString(7);
                                    }
                                    else
                                    {
                                        aaa.m_ccrecipients = String.Empty; ;
                                    }
                                    if (!sqlread.IsDBNull(8))
                                    {
                                        aaa.m_subject = sqlread.GetString(8);
                                    }
                                    else
                                    {
                                        aaa.m_subject = String.Empty; ;
                                    }
                                    if (!sqlread.IsDBNull(9))
                                    {
                                        aaa.m_body = sqlread.GetString(9);
                                    }
                                    else
                                    {
                                        aaa.m_body = String.Empty; ;
                                    }
                                    if (!sqlread.IsDBNull(10))
                                    {
                                        aaa.m_htmllayout = sqlread.GetBoolean(10);
                                    }
                                    else
                                    {
                                        aaa.m_htmllayout = false;
                                    }
                                    if (!sqlread.IsDBNull(11))
                                    {
                                        aaa.m_importance = sqlread.GetBoolean(11);
                                    }
                                    else
                                    {
                                        aaa.m_importance = false;
                                    }
                                    if (!sqlread.IsDBNull(12))
                                    {
                                        aaa.m_readconfirmation = sqlread.GetBoolean(12);
                                    }
                                    else
                                    {
                                        aaa.m_readconfirmation = false;
                                    }
                                    if (!sqlread.IsDBNull(13))
                                    {
                                        aaa.m_attachments = sqlread.GetString(13);
                                    }
                                    else
                                    {
                                        aaa.m_attachments = String.Empty; ;
                                    }
                                    if (!sqlread.IsDBNull(14))
                                    {
                                        aaa.m_hiddenattachments = sqlread.GetString(14);
                                    }
                                    else
                                    {
                                        aaa.m_hiddenattachments = String.Empty; ;
                                    }
                                    if (!sqlread.IsDBNull(15))
                                    {
                                        aaa.m_smtpconfigurationid = sqlread.GetInt32(15);
                                    }
                                    else
                                    {
                                        aaa.m_smtpconfigurationid = 0;
                                    }
                                    if (!sqlread.IsDBNull(16))
                                    {
                                        aaa.m_language = sqlread.GetInt32(16);
                                    }
                                    else
                                    {
                                        aaa.m_language = 0;
                                    }
                                    if (!sqlread.IsDBNull(17))
                                    {
                                        aaa.m_starttime_officehours = sqlread.GetDateTime(17);
                                    }
                                    else
                                    {
                                        aaa.m_starttime_officehours = DateTime.Now;
                                    }
                                    if (!sqlread.IsDBNull(18))
                                    {
                                        aaa.m_endtime_officehours = sqlread.GetDateTime(18);
                                    }
                                    else
                                    {
                                        aaa.m_endtime_officehours = DateTime.Now;
                                    }
                                    if (!sqlread.IsDBNull(19))
                                    {
                                        aaa.m_interval_in_minutes = sqlread.GetInt32(19);
                                    }
                                    else
                                    {
                                        aaa.m_interval_in_minutes = 0;
                                    }
                                    if (!sqlread.IsDBNull(20))
                                    {
                                        aaa.m_bccrecipients = sqlread.GetString(20);
                                    }
                                    else
                                    {
                                        aaa.m_bccrecipients = String.Empty; ;
                                    }
                                    if (!sqlread.IsDBNull(21))
                                    {
                                        aaa.m_request = sqlread.GetString(21);
                                    }
                                    else
                                    {
                                        aaa.m_request = String.Empty; ;
                                    }

                                    if (!sqlread.IsDBNull(22))
                                    {
                                        aaa.m_requestid = sqlread.GetInt32(22);
                                    }
                                    else
                                    {
                                        // -1 marks a missing request id; the processed update
                                        // below then uses -1 in its where clause.
                                        aaa.m_requestid = -1;
                                    }
                                    reportstruct.Add(aaa);
                                } while (sqlread.Read());
                            }
                            sqlread.Close();

                            if (reportstruct.Count > 0)
                            {
                                for (int i = 0; i < reportstruct.Count; i++)
                                {
                                    // globlanguage is shared class state, so it is set from each
                                    // request before that request's PDFs and mail are built.
                                    globlanguage = (int)reportstruct[i].m_language;
                                    // These values stay in place if get_start_and_endmoment fails
                                    // before it builds the dates.
                                    startreport = new DateTime(2018, 10, 1, 0, 0, 0);
                                    endreport = new DateTime(2018, 10, 1, 0, 0, 0);
                                    get_start_and_endmoment(reportstruct[i].m_request, ref startreport, ref endreport);

                                    if (!hanging_lines_updated)
                                    {
                                        // Without the enhanced license the loop stops at the first
                                        // request, so no request is built, mailed or marked
                                        // processed, and all of them stay pending.
                                        if (license_enhanced)
                                        {
                                            update_hanging_lines();
                                            hanging_lines_updated = true;
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }

                                    attachmentstring = string.Empty;
                                    // create_pdfs fills attachmentstring by reference; it is reset
                                    // first so one request's attachments do not carry into the
                                    // next mail.
                                    create_pdfs(reportstruct[i], startreport, endreport, ref attachmentstring, database, connectionstring, false);

                                    // An exception from building or sending is not caught per
                                    // request. It leaves the loop, this request and all later ones
                                    // stay unprocessed, and the handler below logs it.
                                    send_email_via_w2asmtpserver_new(connection, reportstruct[i], attachmentstring, connectionstring, database, startreport, endreport);

                                    // close the request
                                    try // svg_reportrequests processed
                                    {
                                        // Marks the request done only after the mail call returns,
                                        // so a request that failed earlier is selected again by
                                        // the same query on the next call.
                                        string updatestring = String.Format("update [svg_ta_reportrequests] set processed = getdate() where reportrequestid = {0}", reportstruct[i].m_requestid);
                                        global_log_to_file(updatestring, 9112, 4);
                                        using (SqlCommand sqlcmdy = new SqlCommand(updatestring, connection))
                                        {
                                            sqlcmdy.CommandType = CommandType.Text;
                                            sqlcmdy.ExecuteNonQuery();
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        global_log_to_file(String.Format("Execute error in inserting reportlog: {0} ", e.Message), 810, 0);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        global_log_to_file(String.Format("Exception: Problem in requests part 1: {0} ", e.Message), 820, 0);
                    }
                }
            }
            catch (Exception e)
            {
                global_log_to_file(String.Format("Exception: Problem with requests: {0} ", e.Message), 890, 0);
            }
        }

        /// <summary>
        /// Parses request text of the form day-month-year, optionally followed by " - " and a
        /// second day-month-year. The result is a range from 00:00:00 on the first date to 23:59:59
        /// on the last. Fields are taken between successive '-' characters. After the year, one
        /// extra character is skipped on each side of the separator, which is why the year
        /// substring is one shorter and start advances twice. Fields that are not reached keep
        /// today's values.
        /// </summary>
        private void get_start_and_endmoment(string request, ref DateTime startreport, ref DateTime endreport)
        {
            int index;
            int current = 0;
            int start = 0;
            int startday, startmonth, startyear, endday, endmonth, endyear;

            DateTime now = DateTime.Now;            
            try
            {
                startmonth = now.Month;
                startday = now.Day;
                startyear = now.Year;
                endday = startday;
                endmonth = startmonth;
                endyear = startyear;

                while (true)
                {
                    // For "dd-mm-yyyy - dd-mm-yyyy" with two-digit day and month, dashes are found
                    // at positions 2, 5, 11, 15 and 18, giving start day, start month, start year,
                    // end day and end month. The text after the last dash is the end year.
                    index = request.IndexOf("-",  start);
                    if (index < 0)
                    {
                        break;
                    }
                    if (current == 0)
                    {
                        startday = Convert.ToInt32(request.Substring(start, index - start));
                    }
                    if (current == 1)
                    {
                        startmonth = Convert.ToInt32(request.Substring(start, index - start));
                    }
                    if (current == 2)
                    {
                        startyear = Convert.ToInt32(request.Substring(start, (index - start -1)));
                    }
                    if (current == 3)
                    {
                        endday = Convert.ToInt32(request.Substring(start, index - start));
                    }
                    if (current == 4)
                    {
                        endmonth = Convert.ToInt32(request.Substring(start, index - start));
                    }
                    start = index+1;
                    if (current == 2)
                    {
                        start++;
                    }

                    current++;
                } 
                // current is 2 when only one date was given: the rest of the text is the year, and
                // the end date copies the start.
                if (current == 2)
                {
                    startyear = Convert.ToInt32(request.Substring(start));
                    endday = startday;
                    endyear = startyear;
                    endmonth = startmonth;
                }
                if (current == 5)
                {
                    // current is 5 after a full range, and the text after the fifth dash is the
                    // end year.
                    endyear = Convert.ToInt32(request.Substring(start));
                }
                startreport = new DateTime(startyear, startmonth, startday, 0, 0, 0);
                // An impossible date, such as day 31 in a 30-day month, makes DateTime throw. The
                // catch only logs, so startreport may already hold the new start while endreport
                // keeps the caller's value.
                endreport = new DateTime(endyear, endmonth, endday, 23, 59, 59);
                global_log_to_file(String.Format("{0} -> {1}-{2}-{3} {4}-{5}-{6}", request, startday, startmonth, startyear, endday, endmonth, endyear), 5566, 4);
            }
            catch (Exception e)
            {
                global_log_to_file(String.Format("Error in converting request {0}", e.Message), 5567, 0);
            }
        }    // of function get_start_and_endmoment

         /// <summary>
         /// Builds the SQL connection string from HKLM\SOFTWARE\Velvodex\VisualGroups. An empty result
         /// means no usable setting was found; callers get no exception.
         /// </summary>
         public static string get_registry_generalconnectionstring()
        {
            // phase records the last step reached and is included in the error log line.
            long phase = 0;

            String returnstring = String.Empty;
            try
            {
                phase = 1;
                Microsoft.Win32.RegistryKey myParent = Microsoft.Win32.Registry.LocalMachine;
                phase = 2;
                Microsoft.Win32.RegistryKey swykey = myParent.OpenSubKey("SOFTWARE\\Velvodex\\VisualGroups", Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree);
                phase = 3;
                // All four values (sqlpassword, sqluser, database, datasource) must exist for the
                // first method; if any is missing, the string stays empty and the fallback below
                // is tried. A missing key makes OpenSubKey return null, so this GetValue throws
                // and the error is logged with phase 3.
                byte[] passwordvalue = (byte[])swykey.GetValue("sqlpassword");
                String userstring = (String)swykey.GetValue("sqluser");
                String datasourcedatabase = (String)swykey.GetValue("database");
                if (passwordvalue != null)
                {
                    if (userstring != null)
                    {
                        if (datasourcedatabase != null)
                        {
                            object datasourceobj = swykey.GetValue("datasource");
                            if (datasourceobj != null)
                            {
                                byte[] passwordbytes = new byte[512];

                                // The stored password is protected with DPAPI at machine scope
                                // plus sql_entropy, so it can only be unprotected on the same
                                // machine with the same entropy bytes.
                                passwordbytes = ProtectedData.Unprotect(passwordvalue, sql_entropy, DataProtectionScope.LocalMachine);

                                String passwordstr = Encoding.UTF8.GetString(passwordbytes);

                                // will try inserting extra single quotes. hope this works. eh remove any leading or trailing spaces first
                                passwordstr = passwordstr.Trim().Replace("'", "''");

                                String datasourcestr = datasourceobj.ToString();
                                String datasourcedatabasestr = datasourcedatabase.ToString();
                                // Placeholders are {0} data source, {3} database, {1} user and {2}
                                // password. The password sits inside single quotes, which is why
                                // its quotes were doubled: a password a'b is written as 'a''b'.
                                returnstring = String.Format("Data Source={0};Initial Catalog={3};User Id={1};Password='{2}';", datasourcestr, userstring, passwordstr, datasourcedatabasestr);
                            }
                        }
                    }
                }
                phase = 4;
                phase = 5;
                swykey.Close();
                phase = 6;
                myParent.Close();
                phase = 7;
            }
            catch (Exception e)
            {
                global_log_to_file(String.Format("Error in getting registryvalue sql password pos {0} error {1}", phase, e.Message), 1039, 0);
            }
            // Fallback: a complete connection string stored as queuegeneralcon is used as is, and
            // a missing value yields the empty default.
            if (returnstring == string.Empty)
            {
                try
                {
                    phase = 1;
                    Microsoft.Win32.RegistryKey myParent = Microsoft.Win32.Registry.LocalMachine;
                    phase = 2;
                    Microsoft.Win32.RegistryKey swykey = myParent.OpenSubKey("SOFTWARE\\Velvodex\\VisualGroups", Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree);
                    phase = 3;
                    Object objvalue = swykey.GetValue("queuegeneralcon", String.Empty);
                    phase = 4;
                    returnstring = objvalue.ToString();
                    phase = 5;
                    swykey.Close();
                    phase = 6;
                    myParent.Close();
                    phase = 7;
                }
                catch (Exception e)
                {
                    global_log_to_file(String.Format("Error in getting registryvalue queuegeneralcon pos {0} error {1}", phase, e.Message), 1039, 0);
                }
            }

            // Logs only whether a string was found, not the string itself.
            global_log_to_file(String.Format("General connection string {0}", returnstring == string.Empty ? "not found" : "retrieved"), 1369, 4);

            return returnstring;
        }
    }     // of class Service
}         // of namespace
