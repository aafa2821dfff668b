/*
 * Drives a stateful admin page in which a session value, "userstate", chooses between showing a
 * login panel, showing a denial, or running the signed-in flow. In the signed-in state, the first
 * request checks or recreates the license and status service accounts. Every request checks a
 * 30-minute idle timeout and refreshes the license warning icon. A step code posted back in
 * HiddenFieldfunction then routes the request to either a wizard step (1 to 7) or the
 * administrative tool. Rendering is confined to UpdatePanel1, which only redraws when Update() is
 * called explicitly.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;
using SWConfigDataClientLib;
using System.DirectoryServices;

public partial class adminvg : System.Web.UI.Page, System.Web.SessionState.IRequiresSessionState
    {
        /// <summary>
        /// Appended as a query string to the stylesheet link, so changing this value makes browsers
        /// fetch the stylesheet again instead of using a cached copy.
        /// </summary>
        private const string versionstring = "1.11.3236.0";
        protected System.Web.UI.HtmlControls.HtmlLink cssStyle;
        protected System.Web.UI.ScriptManager ScriptManager1;
        protected System.Web.UI.WebControls.ImageButton warningsign;
        protected System.Web.UI.WebControls.ImageButton englishflag;
        protected System.Web.UI.WebControls.ImageButton germanflag;
        protected System.Web.UI.WebControls.ImageButton logoff;
        protected System.Web.UI.Timer Timer1;
        /// <summary>
        /// Carries the step code posted back by the client, for example "3+" or "5-". Empty means
        /// the first request after login, and Page_Load parses it to pick the view to build.
        /// </summary>
        protected System.Web.UI.WebControls.TextBox HiddenFieldfunction;
        protected System.Web.UI.WebControls.TextBox hiddenrecordid;
        protected System.Web.UI.WebControls.TextBox hiddendeleterecordid;
        protected System.Web.UI.WebControls.TextBox hiddenrecordsubid;
        protected System.Web.UI.WebControls.TextBox hiddendelete;
        protected System.Web.UI.WebControls.TextBox Hiddenblock;
        protected System.Web.UI.WebControls.TextBox HiddenCheckfunction;
        protected System.Web.UI.WebControls.TextBox HiddenAdminSort0;
        protected System.Web.UI.WebControls.TextBox HiddenDoubleSort0;
        protected System.Web.UI.WebControls.TextBox HiddenDoubleSort1;
        protected System.Web.UI.WebControls.Button CancelRef;
        protected System.Web.UI.UpdatePanel UpdatePanel1;
        protected System.Web.UI.HtmlControls.HtmlForm form1;
        protected System.Web.UI.HtmlControls.HtmlGenericControl bodyid;
        /// <summary>
        /// Exposes the request's profile cast to DefaultProfile; the cast throws if the configured
        /// profile is of another type.
        /// </summary>
        protected System.Web.Profile.DefaultProfile Profile
        {
            get { return (System.Web.Profile.DefaultProfile)this.Context.Profile; }
        }
        /// <summary>
        /// Returns the HttpApplication instance that is handling the current request.
        /// </summary>
        protected System.Web.HttpApplication ApplicationInstance
        {
            get { return this.Context.ApplicationInstance; }
        }

        /// <summary>
        /// Runs on every request and builds the view inside UpdatePanel1 according to
        /// Session["userstate"]. Each branch that renders ends with UpdatePanel1.Update(). The
        /// timeout branch and the parse-error branch instead arm Timer1 and return without updating
        /// the panel.
        /// </summary>
        protected void Page_Load(object sender, System.EventArgs e)
        {
            if (IsPostBack)
            {
                VGglobal.global_log_to_file("admin", "page load postback", 1);
                try
                {
                    // Both the postback source and argument must be present before they are
                    // logged; otherwise a placeholder message is logged, and any exception here is
                    // only logged.
                    if ((!string.IsNullOrEmpty(Request[Page.postEventSourceID])) && (!string.IsNullOrEmpty(Request[Page.postEventArgumentID])))
                    {
                        string senderstring = Request[Page.postEventSourceID];
                        string funcstring = Request[Page.postEventArgumentID];
                        VGglobal.global_log_to_file("admin", String.Format("page load postback eventtarget {0} and eventargument {1}", senderstring, funcstring), 1);
                    }
                    else
                        VGglobal.global_log_to_file("admin", String.Format("page load postback eventtarget no info and eventargument no info"), 1);

                }
                catch (Exception e1)
                {
                    VGglobal.global_log_to_file("admin", String.Format("Error in page_load {0}", e1.Message), 98);
                }
            }
            else
                VGglobal.global_log_to_file("admin", "page load non postback", 1);
            bool addorplus = true;
            int returnint = 0;
            // The timer is off by default and is only re-enabled by the timeout and parse-error
            // branches below, which return early.
            Timer1.Enabled = false;
            cssStyle.Href = "css\\adminvg.css?v=" + versionstring;
            string tekst = string.Empty;
            // Language flags are only set while both flags still show the unselected images, so a
            // flag chosen earlier is not overwritten. A return value of 0 selects German and 1
            // selects English; any other value leaves both flags unselected.
            if (englishflag.ImageUrl == "images/english_unselected.png" && germanflag.ImageUrl == "images/german_unselected.png")
            {
                returnint = get_language();
                VGglobal.global_log_to_file("admin", "setting language flags", 3);
                if (returnint == 0)
                    germanflag.ImageUrl = "images/german_selected.png";
                if (returnint == 1)
                    englishflag.ImageUrl = "images/english_selected.png";
            }
            // With Conditional mode and ChildrenAsTriggers off, the panel only refreshes through
            // the explicit Update() calls below.
            UpdatePanel1.UpdateMode = System.Web.UI.UpdatePanelUpdateMode.Conditional;
            UpdatePanel1.ChildrenAsTriggers = false;
            // An empty or missing userstate means a fresh session, so the login panel is shown and
            // the state moves to 1.
            tekst = System.Convert.ToString(Session["userstate"]);
            if (tekst == string.Empty)
            {
                VGglobal.global_log_to_file("admin", "beforecreating logpanel", 667);
                create_login_panel();
                Session["userstate"] = 1;
                Hiddenblock.Text = "";
                UpdatePanel1.Update();
                VGglobal.global_log_to_file("admin", "UpdatePanel1.Update()", 10001);
                return;
            }
            // Convert.ToInt32 throws here if the session holds a non-numeric value. Values other
            // than 1, 2 and 3 fall through to the final log without building anything.
            int userstateint = System.Convert.ToInt32(tekst);
            if (userstateint == 1)
            {
                Session["userstate"] = 1;
                Session.Remove("Userreaction");
                VGglobal.global_log_to_file("admin", "User reaction removed", 112);
                create_login_panel();
                Hiddenblock.Text = "";
                VGglobal.global_log_to_file("admin", "UpdatePanel1.Update()", 10002);
                UpdatePanel1.Update();
                return;
            }
            // The denial is rendered once, and the state is then set back to 1, so the next
            // request shows the login panel again.
            if (userstateint == 2)
            {
                Session["userstate"] = 2;
                create_login_denied(false);
                Hiddenblock.Text = "";
                Session["userstate"] = 1;
                VGglobal.global_log_to_file("admin", "UpdatePanel1.Update()", 10003);
                UpdatePanel1.Update();
                return;
            }
            // State 3 is the signed-in state. The username and password stored in the session are
            // used if the service accounts need to be recreated.
            if (userstateint == 3)
            {
                int intvalue = 0;
                string swyxusername = string.Empty;
                string swyxuserpin = string.Empty;
                tekst = HiddenFieldfunction.Text;
                string fieldusername = System.Convert.ToString(Session["Username"]);
                string fieldpassword = System.Convert.ToString(Session["password"]);
                // The account checks only run when no step code was posted, which is the first
                // request after login.
                if (tekst == string.Empty)
                {
                    VGglobal.global_log_to_file("admin", "Checking VG_License_user ", 222);
                    // If the license account's info cannot be read, any leftover "VG_License_user"
                    // entry is deleted before the account is recreated. Failing to recreate it
                    // denies the login with the true flag.
                    if (!VGglobal.get_swyxuserinfo("admin", ref intvalue, ref swyxusername, ref swyxuserpin, true))
                    {
                        LibManager libPTr = null;
                        delete_user_from_velvodex(ref libPTr, "VG_License_user");
                        if (VGglobal.create_swyxuser_and_swyxpassword_choice("admin", ref intvalue, fieldusername, fieldpassword, true) == false)
                        {
                            VGglobal.global_log_to_file("admin", String.Format("create_swyxuser_and_swyxpassword_choice not succesfull, system error denying login"), 226, LogSeverity.Error);
                            Session["userstate"] = 2;
                            create_login_denied(true);
                            Hiddenblock.Text = "";
                            Session["userstate"] = 1;
                            VGglobal.global_log_to_file("admin", "UpdatePanel1.Update()", 10003);
                            UpdatePanel1.Update();
                            return;
                        }
                    }
                    else
                    {
                        string tekst2 = string.Empty;
                        // A result of -1 triggers a rebuild of the license account. A result of -2
                        // (rebuild failed) or -3 denies the login. A result of 0 is only logged,
                        // and any other value continues without action.
                        int statusgroup = VGglobal.get_groupinfo("admin", ref tekst2, true);
                        if (statusgroup == -1)
                        {
                            VGglobal.global_log_to_file("admin", "Get groupinfo not succesfull, creating new swyxuser", 226, LogSeverity.Error);
                            LibManager libPTr = null;
                            remove_script_user_from_velvodex(ref libPTr, intvalue);
                            // The case-insensitive compare skips the name-based delete when the
                            // stored account name is already "VG_License_user" in any letter case.
                            if (string.Compare(swyxusername, "VG_License_user", true) != 0)
                                delete_user_from_velvodex(ref libPTr, "VG_License_user");
                            if (VGglobal.create_swyxuser_and_swyxpassword_choice("admin", ref intvalue, fieldusername, fieldpassword, true) == false)
                                statusgroup = -2;
                        }
                        if (statusgroup == 0)
                            VGglobal.global_log_to_file("admin", "Get groupinfo succesfull", 227);
                        if (statusgroup == -2 || statusgroup == -3)
                        {
                            VGglobal.global_log_to_file("admin", String.Format("Get groupinfo not succesfull, system error denying login {0}", statusgroup), 226, LogSeverity.Error);
                            Session["userstate"] = 2;
                            create_login_denied(true);
                            Hiddenblock.Text = "";
                            Session["userstate"] = 1;
                            VGglobal.global_log_to_file("admin", "UpdatePanel1.Update()", 10003);
                            UpdatePanel1.Update();
                            return;
                        }
                    }
                    VGglobal.global_log_to_file("admin", "Ending checking VG_License_user ", 222);
                    VGglobal.global_log_to_file("admin", "Checking VG_Status_user ", 222);
                    // The status account is only checked when exactly one matching settings row
                    // exists; a count of 0 or 2 skips the check.
                    string sqltext2 = string.Format("select  count(*) from [dbo].[svg_ta_globalsettings] where [settingname] = 'nonswyxitsupport' and [settingvalue] = '1'");
                    int numstatus = 0;
                    int statusintvalue = 0;
                    string statusswyxusername = string.Empty;
                    string statusswyxuserpin = string.Empty;
                    // Records how far the block got, so the catch below can log the last step
                    // reached. For example, position 200 means the exception came while recreating
                    // the status account.
                    int position = 0;
                    try
                    {
                        using (SqlConnection sqlConnection2 = new SqlConnection(VGglobal.get_registry_generalconnectionstring("admin")))
                        {
                            sqlConnection2.Open();
                            using (SqlCommand SqlCmd2 = new SqlCommand(sqltext2, sqlConnection2))
                            {
                                numstatus = System.Convert.ToInt32(SqlCmd2.ExecuteScalar());
                            }
                            position = 50;
                            VGglobal.global_log_to_file("admin", String.Format("First check count = {0} query = {1}.", numstatus, sqltext2), 1);
                            position = 51;
                            if (numstatus == 1)
                            {
                                position = 100;
                                // The false argument selects the status account, where the license
                                // check above passes true. A failed recreate denies the login the
                                // same way as for the license account.
                                if (!VGglobal.get_swyxuserinfo("admin", ref statusintvalue, ref statusswyxusername, ref statusswyxuserpin, false))
                                {
                                    LibManager libPTr = null;
                                    position = 500;
                                    delete_user_from_velvodex(ref libPTr, "VG_Status_user");
                                    position = 200;
                                    if (VGglobal.create_swyxuser_and_swyxpassword_choice("admin", ref statusintvalue, fieldusername, fieldpassword, false) == false)
                                    {
                                        position = 201;
                                        VGglobal.global_log_to_file("admin", String.Format("create_swyxuser_and_swyxpassword_choice not succesfull for VG_Status_user, system error denying login"), 226, LogSeverity.Error);
                                        position = 202;
                                        Session["userstate"] = 2;
                                        position = 203;
                                        create_login_denied(true);
                                        position = 204;
                                        Hiddenblock.Text = "";
                                        Session["userstate"] = 1;
                                        position = 205;
                                        VGglobal.global_log_to_file("admin", "UpdatePanel1.Update()", 10003);
                                        position = 206;
                                        UpdatePanel1.Update();
                                        position = 207;
                                        return;
                                    }
                                    position = 300;
                                }
                            }
                        }
                    }
                    catch (Exception e1)
                    {
                        // Any exception in the status-account check is logged and then ignored, so
                        // login continues without that account.
                        VGglobal.global_log_to_file("admin", String.Format("Error (on position {1} in VG_Status_user {0}", e1.Message, position), 222, LogSeverity.Error);
                    }
                    VGglobal.global_log_to_file("admin", "Ending VG_Status_user ", 222);
                }
                // Elapsed whole seconds since a fixed reference instant. This is compared against
                // the value saved in Session["Secondslast"] to measure idle time.
                TimeSpan secondssince1900tot = DateTime.UtcNow - new DateTime(2017, 1, 1);
                int epochseconds = (int)secondssince1900tot.TotalSeconds;

                tekst = System.Convert.ToString(Session["Secondslast"]);
                // Session["Secondslast"] is missing on the first signed-in request; that case is
                // handled by the else branch below, which skips the timeout test.
                if (tekst != string.Empty)
                {
                    int lastactiveintvalue = System.Convert.ToInt32(tekst);
                    VGglobal.global_log_to_file("admin", String.Format("Lastactive {0}", lastactiveintvalue), 2288);
                    // An idle gap of more than 1800 seconds (30 minutes) logs the user off. For
                    // example, last 10000 and now 11801 gives a gap of 1801, which ends the
                    // session.
                    if ((epochseconds - lastactiveintvalue) > 1800)
                    {
                        logoff.Style.Add(HtmlTextWriterStyle.Visibility, "hidden");
                        warningsign.Style.Add(HtmlTextWriterStyle.Visibility, "hidden");
                        // Removing userstate makes the next request start again at the login
                        // panel. The 500 ms timer triggers that request without redrawing the
                        // panel now.
                        Session.Remove("userstate");
                        Session.Remove("userreaction");
                        Session.Remove("queuecreator");
                        Session.Remove("Secondslast");
                        Session.Remove("invaliduser");
                        Session.Remove("licenseenhanced");
                        Session.Remove("licensenumber");
                        Session.Remove("wizardqueueerror");
                        Session.Remove("reporttypevar");
                        englishflag.ImageUrl = "images/english_unselected.png";
                        germanflag.ImageUrl = "images/german_unselected.png";
                        HiddenFieldfunction.Text = "";
                        Timer1.Interval = 500;
                        Timer1.Enabled = true;
                        return;
                    }
                    else
                    {
                        logoff.Style.Add(HtmlTextWriterStyle.Visibility, "visible");
                        bool echteenhanced = false;
                        int numberintegrator = 0;
                        int numberenhanced = 0;
                        int enhanced = -1;
                        // Fills in the license counts. When enhanced is 0, the integrator and
                        // enhanced counts together give the allowed number of queues.
                        get_licenses_loc(3, -1, out echteenhanced, out numberintegrator, out numberenhanced, out enhanced);
                        int totalqueues = numberintegrator + numberenhanced;
                        if (enhanced == 0)
                        {
                            // The warning shows when no queue licenses exist or the active queues
                            // exceed them. For example, 2 integrator plus 1 enhanced gives 3, so 4
                            // active queues show the warning. The tooltip is set in both cases.
                            if (totalqueues == 0 || get_number_of_active_queues() > totalqueues)
                            {
                                warningsign.Style.Add(HtmlTextWriterStyle.Visibility, "visible");
                                warningsign.ToolTip = get_tekst(323);
                            }
                            else
                            {
                                warningsign.Style.Add(HtmlTextWriterStyle.Visibility, "hidden");
                                warningsign.ToolTip = get_tekst(323);
                            }
                        }
                        else
                        {
                            // When enhanced is not 0, the warning shows only if both integrator
                            // and enhanced licenses are present, using message 440.
                            if (numberintegrator > 0 && numberenhanced > 0)
                            {
                                warningsign.Style.Add(HtmlTextWriterStyle.Visibility, "visible");
                                warningsign.ToolTip = get_tekst(440);
                            }
                            else
                            {
                                warningsign.Style.Add(HtmlTextWriterStyle.Visibility, "hidden");
                                warningsign.ToolTip = get_tekst(440);
                            }
                        }

                    }
                }
                else
                {
                    // Same license warning logic as above, used on the first signed-in request
                    // when no last-activity time is stored yet.
                    logoff.Style.Add(HtmlTextWriterStyle.Visibility, "visible");
                    bool echteenhanced = false;
                    int numberintegrator = 0;
                    int numberenhanced = 0;
                    int enhanced = -1;
                    get_licenses_loc(3, -1, out echteenhanced, out numberintegrator,out numberenhanced, out enhanced);
                    int totalqueues = numberintegrator + numberenhanced;
                    if (enhanced == 0)
                    {
                        if (totalqueues == 0 || get_number_of_active_queues() > totalqueues)
                        {
                            warningsign.Style.Add(HtmlTextWriterStyle.Visibility, "visible");
                            warningsign.ToolTip = get_tekst(323);
                        }
                        else
                        {
                            warningsign.Style.Add(HtmlTextWriterStyle.Visibility, "hidden");
                            warningsign.ToolTip = get_tekst(323);
                        }
                    }
                    else
                    {
                        if (numberintegrator > 0 && numberenhanced > 0)
                        {
                            warningsign.Style.Add(HtmlTextWriterStyle.Visibility, "visible");
                            warningsign.ToolTip = get_tekst(440);
                        }
                        else
                        {
                            warningsign.Style.Add(HtmlTextWriterStyle.Visibility, "hidden");
                            warningsign.ToolTip = get_tekst(440);
                        }
                    }
                }
                // Saving the current time on every signed-in request makes the 30-minute timeout
                // measure idle time, not time since login.
                Session["Secondslast"] = System.Convert.ToString(epochseconds);
                VGglobal.global_log_to_file("admin", string.Format("Epoch seconds are {0}", epochseconds), 1000);
                tekst = HiddenFieldfunction.Text;
                VGglobal.global_log_to_file("admin", String.Format("HiddenFieldfunction.Text = {0} hiddenrecordid = {1} hiddendeleterecordid {2}", tekst, hiddenrecordid.Text, hiddendeleterecordid.Text), 6612);
                // A code shorter than two characters has no step suffix. An empty code lands here
                // after the account checks; a single character skips those checks, so intvalue
                // stays 0 for the call below.
                if (tekst.Length < 2)
                {
                    int whenreset = 0;
                    try
                    {
                        // A queuecreator value that cannot be converted is treated as 0.
                        whenreset = System.Convert.ToInt32(Session["queuecreator"]);
                    }
                    catch (Exception et)
                    {
                        VGglobal.global_log_to_file("admin", String.Format("Error defining rights to create queue {0}", et.Message), 733, LogSeverity.Error);
                        whenreset = 0;
                    }
                    // A value of -2 skips loading users and groups; a value of 1 also runs the
                    // script update.
                    if (whenreset != -2)
                        get_users_and_groups_for_queue(intvalue);
                    if (whenreset == 1)
                        update_scripts_from_version_1_0();
                    int numberqueues = 0;
                    numberqueues = get_number_of_active_queues();
                    // With no active queues, the wizard starts at step 1. Otherwise 80001 sends
                    // the request to the administrative tool and queues the client script
                    // checklengths(0).
                    if (numberqueues == 0)
                    {
                        userstateint = 1;
                        hiddenrecordid.Text = "";
                        hiddendeleterecordid.Text = "";
                    }
                    else
                    {
                        userstateint = 80001;
                        hiddenrecordid.Text = "";
                        hiddendeleterecordid.Text = "";
                        string temp = string.Format("checklengths(0);");
                        System.Web.UI.ScriptManager.RegisterStartupScript(this.Page, typeof(System.Int64), "clientScriptLength", temp, true);
                    }
                }
                else
                {
                    try
                    {
                        // "7+" jumps straight to 80001, so moving forward from the last wizard
                        // step opens the administrative tool instead of a step 8.
                        if (tekst == "7+")
                            userstateint = 80001;
                        else
                        {
                            // All but the last character is parsed as the step number. A trailing
                            // "+" moves forward and "-" moves back, so "3+" becomes 4 going
                            // forward and "5-" becomes 4 going back. Any other final character
                            // leaves the number unchanged and the direction set to forward.
                            userstateint = System.Convert.ToInt32(tekst.Substring(0, tekst.Length - 1));
                            if (tekst.EndsWith("+"))
                            {
                                userstateint++;
                                addorplus = true;
                            }
                            if (tekst.EndsWith("-"))
                            {
                                userstateint--;
                                addorplus = false;
                            }
                        }
                    }
                    catch (Exception ert)
                    {
                        VGglobal.global_log_to_file("admin", String.Format("error in initvar {0}", ert.Message), 13, LogSeverity.Error);
                        // A code that cannot be parsed schedules a retry through the timer after 2
                        // seconds and returns without redrawing the panel.
                        Timer1.Interval = 2000;
                        Timer1.Enabled = true;
                        return;

                    }
                }
                VGglobal.global_log_to_file("admin", String.Format("25maartcalculate in pageload with string {0} int {1}", tekst, userstateint), 90);
                // Codes 1 to 7 are wizard steps. addorplus tells the step whether it was reached
                // moving forward or backward.
                if (userstateint >= 1 && userstateint <= 7)
                {
                    VGglobal.global_log_to_file("admin", String.Format("wizard method for part {0}.", userstateint), 1001);
                    create_wizard_part(userstateint, addorplus);
                    VGglobal.global_log_to_file("admin", "end wizard method", 1001);

                }
                else
                {
                    VGglobal.global_log_to_file("admin", String.Format("Extreem initvar {0} init {1}", tekst, userstateint), 83);
                    int calcresult;
                    // In this range the whole posted text is parsed again and encoded as value *
                    // 100 + value / 1000. For example, "12345" gives 1234500 + 12 = 1234512. If
                    // the parse throws, as for "7+" or an empty code, the error is logged and the
                    // value is kept, so 80001 stays 80001.
                    if (userstateint >= 100 && userstateint <= 100000)
                    {
                        try
                        {
                            VGglobal.global_log_to_file("admin", String.Format(String.Format("init {0}", userstateint)), 88);
                            userstateint = System.Convert.ToInt32(tekst);
                            calcresult = userstateint * 100 + (userstateint / 1000);
                            userstateint = calcresult;
                            VGglobal.global_log_to_file("admin", String.Format(String.Format("25maartCalculated init {0}", userstateint)), 89);
                        }
                        catch (Exception xyz1)
                        {
                            VGglobal.global_log_to_file("admin", String.Format("Error in init recalc {0}", xyz1.Message), 666);
                        }
                    }
                    // The administrative tool receives either the encoded value or the unchanged
                    // code, and the same client script checklengths(0) is queued after it.
                    create_administrative_tool(userstateint);
                    string temp = string.Format("checklengths(0);");
                    System.Web.UI.ScriptManager.RegisterStartupScript(this.Page, typeof(System.Int64), "clientScriptLength", temp, true);
                }
                // Hiddenblock is cleared before each redraw, as in the login and denial branches
                // above.
                Hiddenblock.Text = "";
                VGglobal.global_log_to_file("admin", "UpdatePanel1.Update()", 10004);
                UpdatePanel1.Update();
            }
            VGglobal.global_log_to_file("admin", "Ending page load", 999);
        }
    }
