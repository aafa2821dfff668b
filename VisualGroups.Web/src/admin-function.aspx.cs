/*
 * Provisions and maintains accounts on a telephony configuration server through
 * SWConfigDataClientLib and keeps matching rows in the svg_ta_* SQL tables. The private helpers do
 * several jobs: create a service user and store its encrypted password, rename a queue user, read
 * or write a registry value, count active queues, and run one-time upgrade steps. Each upgrade
 * step is gated by a svg_ta_globalsettings row whose settingvalue is still null. Two static
 * WebMethods let page script add or remove links between users, queues, skills, categories,
 * reports and wallboards, and a numeric panel type picks the table and the argument order.
 * Connection strings come from VGglobal registry helpers, and configuration-server credentials
 * come from the Session keys "username" and "password", so the session must hold them before these
 * helpers run.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using System.Web;
using System.Web.Configuration;
using System.Web.UI;
using System.Web.UI.WebControls;

using Microsoft.Win32;
using SWConfigDataClientLib.Proxies.Users;
using SWConfigDataClientLib;
using System.DirectoryServices;

using System.Web.Services;
using System.Collections.Generic;
using System.Data.SqlTypes;

using System.Web.UI.WebControls;
using System.Web.SessionState;
using System.Linq;

public partial class adminvg : System.Web.UI.Page, IRequiresSessionState
{

    /// <summary>
    /// Creates the "VisualGroups Service" user on the configuration server, sets its credentials,
    /// uploads its files, then stores the encrypted password in svg_ta_globalsettings. Returns 0 on
    /// success, -1 if the feature-profile lookup fails, -2 if none of the three profiles exists, -4
    /// if the server assigned no user id, and -6 on any exception in either the server or the
    /// database stage.
    /// </summary>
    private int add_swyxuser_for_aspxpages(SWConfigDataClientLib.LibManager libManager, int adminProfileID)
    {
        string sTemp = string.Empty;
        // Step marker: each statement sets it first, so the catch log shows where the failure
        // happened. For example, 1030 in the log means userEnum.Update() threw.
        int iTemp = 1000;

        int funcres = 0;

        // Placeholder only; replaced by the result of encrypt_password before it is written to the
        // database.
        byte[] logonDataEncrypted = new byte[512];

        string password = "CHANGE_ME_SERVICE_PASSWORD";

        try
        {

            // The global config supplies the default location, the default feature profile and the
            // access profile read below.
            iTemp = 1008; SWConfigDataClientLib.Proxies.GlobalConfig.GlobalConfigItems globalConfigItems = libManager.GetGlobalConfigItems();

            iTemp = 1009; SWConfigDataClientLib.Proxies.Users.UserEnum userEnum = libManager.GetUserEnum();

            iTemp = 1010; SWConfigDataClientLib.Proxies.Users.UserEntry userEntry = new SWConfigDataClientLib.Proxies.Users.UserEntry();
            iTemp = 1011; userEntry.SetDefaultValues();

            iTemp = 1012; userEntry.Name = "VisualGroups Service";
            iTemp = 1013; userEntry.ShortName = "visgroup";
            iTemp = 1014; userEntry.LocationID = globalConfigItems.DefautLocationID;
            iTemp = 1015; userEntry.AdminProfileID = adminProfileID;
            // Reads Setup/AccessProfile/AllCallsId and falls back to -1 when the item is absent.
            iTemp = 1016; userEntry.ProfileID = globalConfigItems.ReadGlobalConfigIntItem("Setup", "AccessProfile", "AllCallsId", -1);

            iTemp = 1017; int qstandardid = 0;
            iTemp = 1018; int qenhancedid = 0;

            iTemp = 1019; iTemp = 1019;
            int inactiveid = 0;
            // Fills the three profile ids by ref. A negative return stops creation with -1 and
            // logs the message left in sTemp.
            if (GetSmartGroupFeatureProfileIDs(libManager, ref qstandardid, ref qenhancedid, ref inactiveid, ref sTemp) < 0)
            {
                VGglobal.global_log_to_file("admin", String.Format("GetSmartGroupFeatureProfileIDs for queuename {0} returned {1}", "VisualGroups_Administrator", sTemp), 72);
                return -1;
            }

            iTemp = 1020;
            // All three ids at 0 means none of the named feature profiles exists on the server, so
            // the user is not created.
            if (qstandardid == 0 && qenhancedid == 0 && inactiveid == 0)
            {
                iTemp = 1080; sTemp = String.Format("Featureprofiles not found (\"VisualGroups Standard\" or \"VisualGroups Enhanced\" or \"Deactivated\"");
                iTemp = 1081; VGglobal.global_log_to_file("admin", String.Format("Featureprofiles not found (\"VisualGroups Standard\" or \"VisualGroups Enhanced\" or \"Deactivated\" for queuename {0}", "VisualGroups_Administrator"), 72);

                iTemp = 1082; return -2;
            }
            // Preference order is enhanced, then standard, then inactive. For example, qenhancedid
            // 0 and qstandardid 5 selects 5.
            if (qenhancedid != 0)
            {
                iTemp = 1083; userEntry.FeatureProfileID = qenhancedid;
                iTemp = 1084;
            }
            else
            {
                if (qstandardid != 0)
                {
                    iTemp = 1085; userEntry.FeatureProfileID = qstandardid;
                }
                else { iTemp = 1085; userEntry.FeatureProfileID = inactiveid; }
                iTemp = 1086;
            }
            // This assignment runs after the branch above and takes precedence, so the user is
            // sent with the global default feature profile.
            userEntry.FeatureProfileID = globalConfigItems.DefaultFeatureProfileID;

            // Only IP PBX login with auto-login is enabled. SIP, Windows, H.323 and
            // mobile-extension access stay off.
            iTemp = 1021; userEntry.IpPbxLoginAllowed = true;
            iTemp = 1022; userEntry.AutoLogin = true;
            iTemp = 1023; userEntry.MobileExtensionEnabled = false;
            iTemp = 1024; userEntry.SIPLoginAllowed = false;
            iTemp = 1025; userEntry.WindowsLoginAllowed = false;
            iTemp = 1026; userEntry.H323LoginAllowed = false;

            iTemp = 10260; userEntry.Locked = false;
            iTemp = 10261; userEntry.CodecG729 = true;

            iTemp = 1027; userEntry.CodecT38 = false;
            iTemp = 1028; userEntry.CodecTransparent = true;
            iTemp = 1029; userEntry.Comment = "Automatically created VelvodexPLUS VisualGroups account";

            // The entry is only queued in PrimaryCollection. Update() sends it, and UserID is read
            // from the entry afterwards.
            userEnum.PrimaryCollection.Add(userEntry);

            iTemp = 1030; userEnum.Update();

            // UserID still -1 after Update means the server gave no id, which is logged as an
            // existing user and yields -4.
            iTemp = 1031; if (userEntry.UserID == -1)
            {
                iTemp = 1032; VGglobal.global_log_to_file("admin", String.Format("Error creating user {0}, already existing, -1.", "VisualGroups_Administrator"), 81);
                iTemp = 1033; funcres = -4;
            }
            else
            {
                // Credentials need the new UserID, so they can only be set after the first Update.
                // A second Update commits them.
                userEnum.SetUserCredentials(userEntry.UserID, "VisualGroups Service", password.Trim(), false);
                userEnum.Update();



                iTemp = 1034; int tmpInt = userEntry.UserID;
                iTemp = 1035; VGglobal.global_log_to_file("admin", String.Format("User created {0}, new userid: {1}.", "VisualGroups Service", tmpInt), 181, LogLevelDebug);
                // Pushes files and sound files to the new user. The method reports success once
                // the user exists, whatever these uploads return.
                iTemp = 1036; funcres = uploadfiles(libManager, userEntry.UserID, ref sTemp, false);
                iTemp = 1037; funcres = uploadsoundfiles(libManager, tmpInt, false);
                funcres = 0;
            }
        }
        catch (Exception ex)
        {
            // Any server-side exception yields -6. The step marker in the log tells which call
            // failed.
            sTemp = String.Format("Error in create_velvodex_queueuser {0}.", ex.Message);
            VGglobal.global_log_to_file("admin", String.Format("{2} Error in create user {1}: {0}", ex.Message, "VisualGroups Service", iTemp), 82);

            funcres = -6;
        }

        // The database stage runs only after server creation succeeded. If it fails, the user
        // stays created on the server while the method returns -6.
        if (funcres >= 0)
        {
            string sConnection = VGglobal.get_registry_generalconnectionstring("admin");
            try
            {
                using (SqlConnection conn = new SqlConnection(sConnection))
                {
                    conn.Open();

                    // Encrypts the trimmed password using the open connection. The binary result
                    // goes into settingbinvalue.
                    logonDataEncrypted = VGglobal.encrypt_password("admin", conn, password.Trim(), 0, 8);

                    // password in globale Einstellungen für interne Anwendungen

                    sTemp = String.Format("insert into svg_ta_globalsettings ([settingname], [settingbinvalue]) values ('VisualGroups Service_Password', @parpw) ");
                    // The binary value is passed as the @parpw parameter rather than embedded in
                    // the SQL text.
                    using (SqlCommand insertCommand = new SqlCommand(sTemp, conn))
                    {
                        VGglobal.global_log_to_file("admin", sTemp, 44, LogLevelDebug);
                        insertCommand.CommandType = CommandType.Text;
                        insertCommand.Parameters.AddWithValue("@parpw", logonDataEncrypted);
                        insertCommand.ExecuteNonQuery();
                    }


                }
            }
            catch (Exception ex)
            {
                sTemp = String.Format("Error in create velvodex password in svg_ta-globalsettings {0}.", ex.Message);
                VGglobal.global_log_to_file("admin", String.Format("{2} Error in create velvodex password in svg_ta-globalsettings {1}: {0}", ex.Message, "VisualGroups Service", iTemp), 82);

                funcres = -6;
            }
        }


        VGglobal.global_log_to_file("admin", String.Format("Returning from create_velvodex_queueuser: {0}", funcres), 83, LogLevelDebug);
        return funcres;
    }


    /// <summary>
    /// Opens the HKLM key read-only. A missing key makes OpenSubKey return null, so GetValue throws
    /// and only a log entry results.
    /// </summary>
    private string get_swyxserver_registry_LM()
    {
        string sres = string.Empty;
        try
        {
            RegistryKey rk = Registry.LocalMachine;
            RegistryKey sk1 = rk.OpenSubKey("SOFTWARE\\Velvodex\\VisualGroups", RegistryKeyPermissionCheck.ReadSubTree);
            Object o = sk1.GetValue("swyxserver", "");
            sk1.Close();
            rk.Close();
        }
        catch (Exception ex)
        {
            VGglobal.global_log_to_file("admin", String.Format("Error in get_language {0}", ex.Message), 576, LogLevelDebug);
        }
        return sres;
    }
    /// <summary>
    /// Returns true only when the HKLM key exists and has a "swyxserver" value. A missing key or
    /// value yields false.
    /// </summary>
    private bool use_appooluser_to_cds()
    {
        bool res = false;
        try
        {
            RegistryKey rk = Registry.LocalMachine;
            RegistryKey sk1 = rk.OpenSubKey("SOFTWARE\\Velvodex\\VisualGroups", RegistryKeyPermissionCheck.ReadSubTree);
            Object o = sk1.GetValue("swyxserver");
            if (o != null) res = true;
            sk1.Close();
            rk.Close();
        }
        catch (Exception ex)
        {
            VGglobal.global_log_to_file("admin", String.Format("Error in use_appooluser_to_cds {0}", ex.Message), 576, LogLevelDebug);
        }
        return res;

    }
    /// <summary>
    /// CreateSubKey opens the HKCU key or creates it, so the write also works on first use. Errors
    /// are only logged.
    /// </summary>
    private void set_swyxserver_registry(string swyxserver)
    {
        try
        {
            RegistryKey rk = Registry.CurrentUser;
            RegistryKey sk1 = rk.CreateSubKey("SOFTWARE\\Velvodex\\VisualGroups", RegistryKeyPermissionCheck.ReadWriteSubTree);

            sk1.SetValue("swyxserver", swyxserver);

            sk1.Close();
            rk.Close();
        }
        catch (Exception ex)
        {
            VGglobal.global_log_to_file("admin", String.Format("Error in setting language", ex.Message), 9123, LogLevelDebug);
        }
    }

    /// <summary>
    /// Counts rows in svg_ta_queuenames with active = 1. A database error is logged and returns 0,
    /// so callers cannot tell it apart from having no active queues.
    /// </summary>
    private int get_number_of_active_queues()
    {
        int count = 0;
        string ssql = string.Empty;
        try
        {
            string sConnection = VGglobal.get_registry_generalconnectionstring("admin");
            using (SqlConnection conn = new SqlConnection(sConnection))
            {
                conn.Open();
                ssql = string.Format("SELECT count(*) from svg_ta_queuenames where active = 1");
                using (SqlCommand selectCommand = new SqlCommand(ssql, conn))
                {
                    count = Convert.ToInt32(selectCommand.ExecuteScalar());
                }
            }
        }
        catch (Exception ex)
        {
            VGglobal.global_log_to_file("admin", String.Format("Error in determining wizardrouting {0}", ex.Message), 67, LogLevelDebug);
        }
        return count;
    }

    /// <summary>
    /// Acts only when the click has positive image coordinates. It drops the three cached license
    /// values from Session and arms Timer1 to tick after 200 ms.
    /// </summary>
    protected virtual void Warning_Click(Object sender, ImageClickEventArgs e)
    {
        VGglobal.global_log_to_file("admin", String.Format("warning click, clicked {0},{1}", e.X.ToString(), e.Y.ToString()), 3001, LogLevelDebug);
        if (e.X > 0 && e.Y > 0)
        {
            Session.Remove("licenseenhanced");
            Session.Remove("licensenumber");
            Session.Remove("licensesystem");
            Timer1.Interval = 200;
            Timer1.Enabled = true;
        }
    }

    /// <summary>
    /// Runs three one-time upgrade steps in order, each on the shared connection. A step runs only
    /// when its marker row exists with a null settingvalue (count exactly 1), and on success the
    /// marker is stamped with the current time so later calls skip it.
    /// </summary>
    private void update_scripts_from_version_1_0()
    {
        string sres = string.Empty;
        VGglobal.global_log_to_file("admin", "Entering update_scripts_from_version_1_0()", 8888, LogLevelDebug);
        try
        {
            string sConnection = VGglobal.get_registry_generalconnectionstring("admin");
            using (SqlConnection conn = new SqlConnection(sConnection))
            {
                conn.Open();
                string ssql = string.Format("SELECT count(*) from svg_ta_globalsettings where settingname = 'upgrade_script_1_0' and settingvalue is null");
                VGglobal.global_log_to_file("admin", ssql, 8888, LogLevelDebug);
                int foundtostart;
                using (SqlCommand selectCommand = new SqlCommand(ssql, conn))
                {
                    foundtostart = Convert.ToInt32(selectCommand.ExecuteScalar());
                }

                // A count of 0 (no marker row, or already stamped) skips the step.
                if (foundtostart == 1)
                {
                    SWConfigDataClientLib.LibManager libManager = new SWConfigDataClientLib.LibManager();
                    libManager.AuthenticationMode = SWConfigDataClientLib.SProxyObject.AuthenticationMode.Simple;
                    libManager.WSBaseUrl = VGglobal.get_registry_swyxadmin("admin");
                    libManager.Username = Convert.ToString(Session["username"]);
                    libManager.Password = Convert.ToString(Session["password"]);
                    ssql = "select swyxuserid from svg_ta_queuenames where active = 1";

                    using (SqlCommand selectCommand2 = new SqlCommand(ssql, conn))
                    {
                        selectCommand2.CommandType = CommandType.Text;
                        // Walks the swyxuserid of every active queue and re-uploads its files and
                        // sound files. Rows with a NULL id are skipped.
                        SqlDataReader results = selectCommand2.ExecuteReader();
                        // update queue contents for all defined queues
                        if (results.Read())
                        {
                            // The first Read happened in the if, so do-while processes each row
                            // exactly once and does nothing on an empty result.
                            do
                            {
                                if (!results.IsDBNull(0))
                                {
                                    int swyxuserid = results.GetInt32(0);
                                    uploadfiles(libManager, swyxuserid, ref sres, true);
                                    VGglobal.uploadsoundfiles_static(libManager, swyxuserid, true);
                                }
                            } while (results.Read());
                        }
                        results.Close();
                    }
                    DateTime foo = DateTime.Now;
                    // Stamps the marker as year-MM-dd HH-mm-ss with two-digit padding, so month 3
                    // becomes "03". The "settingvalue is null" condition keeps an existing stamp.
                    ssql = String.Format("update svg_ta_globalsettings set settingvalue = '{0}-{1:00}-{2:00} {3:00}-{4:00}-{5:00}' where settingname = 'upgrade_script_1_0' and settingvalue is null",
                        foo.Year, foo.Month, foo.Day, foo.Hour, foo.Minute, foo.Second);
                    VGglobal.global_log_to_file("admin", ssql, 8888, LogLevelDebug);
                    using (SqlCommand updateCommand = new SqlCommand(ssql, conn))
                    {
                        updateCommand.ExecuteNonQuery();
                    }
                }

                foundtostart = 0;
                // Second step: recreate the VG_Login_user account and remember its server id.
                ssql = string.Format("SELECT count(*) from svg_ta_globalsettings where settingname = 'vg_login_user_created' and settingvalue is null");
                VGglobal.global_log_to_file("admin", ssql, 8888, LogLevelDebug);
                using (SqlCommand selectCommand = new SqlCommand(ssql, conn))
                {
                    foundtostart = Convert.ToInt32(selectCommand.ExecuteScalar());
                }


                SWConfigDataClientLib.LibManager libManager2;
                int swyxuserid2;
                if (foundtostart == 1)
                {
                    libManager2 = new SWConfigDataClientLib.LibManager();
                    libManager2.AuthenticationMode = SWConfigDataClientLib.SProxyObject.AuthenticationMode.Simple;
                    libManager2.WSBaseUrl = VGglobal.get_registry_swyxadmin("admin");
                    libManager2.Username = Convert.ToString(Session["username"]);
                    libManager2.Password = Convert.ToString(Session["password"]);

                    int existid = 0;
                    int licensesystem = 0;
                    bool restapilicense = false;
                    int max_access_clients = 0;
                    int license_systemmajor = 0;


                    // Fills licensesystem by ref. The value 3 selects the REST API creation path
                    // below.
                    VGglobal.get_licenses_glob("admin", 4, -1, ref restapilicense, ref max_access_clients, ref license_systemmajor, ref licensesystem);


                    // Removes any existing VG_Login_user first, so the creation below starts from
                    // no such user.
                    delete_user_from_velvodex(ref libManager2, "VG_Login_user");
                    if (licensesystem != 3)
                    {
                        VGglobal.global_log_to_file("admin", "create_velvodex_queueuser_static", 1956, LogLevelDebug);
                        create_velvodex_queueuser_static(libManager2, "VG_Login_user", ref sres, ref existid, false);
                    }
                    else
                    {
                        VGglobal.global_log_to_file("admin", "create_velvodex_queueuser_via_restapi_static", 1956, LogLevelDebug);
                        string username = string.Empty;
                        string password = string.Empty;
                        username = System.Convert.ToString(HttpContext.Current.Session["username"]);
                        password = System.Convert.ToString(HttpContext.Current.Session["password"]);
                        VGglobal.create_velvodex_queueuser_via_restapi_static("admin", "VG_Login_user", ref sres, ref existid, username, password, false);

                    }
                    // existid stays 0 unless creation reported an id. In that case the marker
                    // stays null and the step runs again on the next call.
                    if (existid > 0)
                    {
                        DateTime foo = DateTime.Now;
                        ssql = string.Format("SELECT count(*) from svg_ta_globalsettings where settingname = 'vg_login_user_id'");
                        VGglobal.global_log_to_file("admin", ssql, 8888, LogLevelDebug);
                        using (SqlCommand selectCommand = new SqlCommand(ssql, conn))
                        {
                            foundtostart = Convert.ToInt32(selectCommand.ExecuteScalar());
                        }

                        // Inserts or updates vg_login_user_id, depending on whether the row
                        // already exists.
                        if (foundtostart == 0)
                            ssql = string.Format("insert into svg_ta_globalsettings (settingname, settingvalue) values ('vg_login_user_id', '{0}')", existid);
                        else
                            ssql = string.Format("update svg_ta_globalsettings set settingvalue = '{0}' where settingname = 'vg_login_user_id'", existid);
                        VGglobal.global_log_to_file("admin", ssql, 8888, LogLevelDebug);
                        using (SqlCommand updateCommand = new SqlCommand(ssql, conn))
                        {
                            updateCommand.ExecuteNonQuery();
                        }

                        ssql = String.Format("update svg_ta_globalsettings set settingvalue = '{0}-{1:00}-{2:00} {3:00}-{4:00}-{5:00}' where settingname = 'vg_login_user_created' and settingvalue is null",
                            foo.Year, foo.Month, foo.Day, foo.Hour, foo.Minute, foo.Second);
                        VGglobal.global_log_to_file("admin", ssql, 8888, LogLevelDebug);
                        using (SqlCommand updateCommand = new SqlCommand(ssql, conn))
                        {
                            updateCommand.ExecuteNonQuery();
                        }

                    }
                }


                foundtostart = 0;
                // Third step: upload files for VG_Login_user. It depends on vg_login_user_id
                // stored by the second step, so the order matters.
                ssql = string.Format("SELECT count(*) from svg_ta_globalsettings where settingname = 'vg_login_user_updatescript' and settingvalue is null");
                VGglobal.global_log_to_file("admin", ssql, 8888, LogLevelDebug);
                using (SqlCommand selectCommand = new SqlCommand(ssql, conn))
                {
                    foundtostart = Convert.ToInt32(selectCommand.ExecuteScalar());
                }
                if (foundtostart == 1)
                {
                    // get userid for VG_Login_user
                    ssql = string.Format("SELECT settingvalue from svg_ta_globalsettings where settingname = 'vg_login_user_id'");
                    VGglobal.global_log_to_file("admin", ssql, 8888, LogLevelDebug);
                    using (SqlCommand selectCommand = new SqlCommand(ssql, conn))
                    {
                        // With no vg_login_user_id row, ExecuteScalar returns null and
                        // Convert.ToInt32 yields 0.
                        swyxuserid2 = Convert.ToInt32(selectCommand.ExecuteScalar());
                    }

                    libManager2 = new SWConfigDataClientLib.LibManager();
                    libManager2.AuthenticationMode = SWConfigDataClientLib.SProxyObject.AuthenticationMode.Simple;
                    libManager2.WSBaseUrl = VGglobal.get_registry_swyxadmin("admin");
                    libManager2.Username = Convert.ToString(Session["username"]);
                    libManager2.Password = Convert.ToString(Session["password"]);

                    VGglobal.uploadfiles_VG_Login_user_static(libManager2, swyxuserid2, ref sres, false);
                    VGglobal.uploadsoundfiles_VG_login_user_static(libManager2, swyxuserid2, false);

                    DateTime foo = DateTime.Now;
                    ssql = String.Format("update svg_ta_globalsettings set settingvalue = '{0}-{1:00}-{2:00} {3:00}-{4:00}-{5:00}' where settingname = 'vg_login_user_updatescript' and settingvalue is null",
                            foo.Year, foo.Month, foo.Day, foo.Hour, foo.Minute, foo.Second);

                    VGglobal.global_log_to_file("admin", ssql, 8888, LogLevelDebug);
                    using (SqlCommand updateCommand = new SqlCommand(ssql, conn))
                    {
                        updateCommand.ExecuteNonQuery();
                    }
                }
            }

        }
        catch (Exception ex)
        {
            // An exception ends the remaining steps. Markers already stamped stay set, and the
            // unfinished steps run again on the next call.
            VGglobal.global_log_to_file("admin", String.Format("Error in updating ECRscripts {0}", ex.Message), 1067, 0);
        }
    }
    /// <summary>
    /// Renames the server user with id curuserid to queuename. If libManager is null, builds one
    /// from the session credentials. Returns 0 on success or when no user matches, -4 when the
    /// error text reports a unique-key violation (name already used), and -6 for other errors.
    /// </summary>
    private int velvodex_currentqueueuser_newname(SWConfigDataClientLib.LibManager libManager, string queuename, ref string errormessage, int curuserid)
    {
        int iTemp = 1000;

        int funcres = 0;

        try
        {
            iTemp = 1001; if ((object)libManager == null)
            {
                iTemp = 1002; libManager = new SWConfigDataClientLib.LibManager();
                iTemp = 1003; libManager.AuthenticationMode = SWConfigDataClientLib.SProxyObject.AuthenticationMode.Simple;
                iTemp = 1004; libManager.WSBaseUrl = VGglobal.get_registry_swyxadmin("admin");
                iTemp = 1005; libManager.Username = Convert.ToString(Session["username"]);
                iTemp = 1006; libManager.Password = Convert.ToString(Session["password"]);
                iTemp = 1007;
            }

            iTemp = 1008; SWConfigDataClientLib.Proxies.Users.UserEnum userEnum = libManager.GetUserEnum();
            VGglobal.global_log_to_file("admin", String.Format("Execute for swyxusernumber: {0} to swyxname {1}", curuserid, queuename), 83, LogLevelDebug);

            // The ID filter limits PrimaryCollection to the user with that id, so the loop runs
            // once, or not at all if the id is unknown.
            userEnum.ExecuteIDFilter(curuserid);
            foreach (SWConfigDataClientLib.Proxies.Users.UserEntry QUser in userEnum.PrimaryCollection)
            {
                VGglobal.global_log_to_file("admin", String.Format("Updating: {0} {1} to {2}", QUser.UserID, QUser.Name, queuename), 83, LogLevelDebug);
                QUser.Name = queuename;
                // Each entry is saved individually right after its name changes.
                QUser.Update(true);
            }
        }
        catch (Exception ex)
        {
            errormessage = String.Format("Error in velvodex_currentqueueuser_newname {0}.", ex.Message);
            VGglobal.global_log_to_file("admin", String.Format("{2} Error in velvodex_currentqueueuser_newname {1}: {0}", ex.Message, queuename, iTemp), 82);

            if (ex.Message.IndexOf("Violation of UNIQUE KEY constraint") >= 0) funcres = -4;
            else funcres = -6;
        }

        VGglobal.global_log_to_file("admin", String.Format("Returning from velvodex_currentqueueuser_newname: {0}", funcres), 83, LogLevelDebug);
        return funcres;
    }



    /// <summary>
    /// Static page method callable from client script. It deletes one link chosen by paneltype and
    /// always returns "0", even for unknown types or database errors, which are only logged.
    /// </summary>
    [WebMethod]
    public static string remove_in_doublepanel(int paneltype, int id1, int id2)
    {
        string ssql = string.Empty;

        string sConnection = VGglobal.get_registry_generalconnectionstring("admin");



        VGglobal.global_log_to_file("admin", String.Format("remove_in_doublepanel {0}-{1}-{2}", paneltype, id1, id2), 2288, LogLevelDebug);

        //   1   user > queue with average settings for logout and skills  svg_ta_queuemembers
        //   4   queue < user with average settings for logout and skills  svg_ta_queuemembers
        //   3   user > queue to preverts list  svg_ta_queuemembers


        //   103   skill > user       svg_ta_userskills
        //   15    user > skill       svg_ta_userskills
        //   104   category < queue  svg_ta_queuecallcategories
        //   204   skill   > queue  svg_ta_queueskills

        //   6     queue < report no additional values svg_ta_reportqueues
        //   9     queue < wallboard no additional values svg_ta_wallboardqueues

        try
        {
            // The meaning of id1 and id2 swaps between types. For example, with id1 = 7 and id2 =
            // 12, type 4 removes user 12 from queue 7, while type 3 removes user 7 from queue 12.
            if (paneltype == 4) ssql = string.Format("delete from svg_ta_queuemembers where userid = {0} and queuenameid = {1}", id2, id1);
            if (paneltype == 104) ssql = string.Format("delete from svg_ta_queuecallcategories where callcategoryid = {0} and queuenameid = {1}", id2, id1);
            if (paneltype == 103) ssql = string.Format("delete from svg_ta_userskills where skillid = {0} and userid = {1}", id2, id1);
            if (paneltype == 15) ssql = string.Format("delete from svg_ta_userskills where skillid = {0} and userid = {1}", id1, id2);
            if (paneltype == 204) ssql = string.Format("delete from svg_ta_queueskills where skillid = {0} and queuenameid = {1}", id2, id1);

            if (paneltype == 3) ssql = string.Format("delete from svg_ta_queuemembers where userid = {1} and queuenameid = {0}", id2, id1);
            // For type 1, id2 is a swyxuserid and is mapped to the internal userid through
            // svg_ta_users by a subquery.
            if (paneltype == 1) ssql = string.Format("delete from svg_ta_queuemembers where queuenameid = {1} and userid in (select userid from svg_ta_users where swyxuserid = {0})", id2, id1);
            if (paneltype == 6) ssql = string.Format("delete from svg_ta_reportqueues where reportid = {1} and queuenameid = {0}", id2, id1);
            if (paneltype == 9) ssql = string.Format("delete from svg_ta_wallboardqueues where wallboardid = {1} and queuenameid = {0}", id2, id1);

            // Type 109 removes user id2 from wallboard id1.
            if (paneltype == 109) ssql = string.Format("delete from svg_ta_wallboardusers where wallboardid = {1} and userid = {0}", id2, id1);

            VGglobal.global_log_to_file("admin", ssql, 2364, LogLevelDebug);

            // An unlisted paneltype leaves ssql empty, so nothing runs and "no action done" is
            // logged.
            if (ssql != string.Empty)
            {
                using (SqlConnection conn = new SqlConnection(sConnection))
                {
                    conn.Open();
                    using (SqlCommand insertCommand = new SqlCommand(ssql, conn))
                    {
                        insertCommand.CommandType = CommandType.Text;
                        insertCommand.ExecuteNonQuery();
                    }
                    // After a user loses a skill (type 15, user id2), queue data is recalculated
                    // on the same open connection.
                    if (paneltype == 15) recalculate_queues_for_skillchange_user(conn, id2);
                }
            }
            else VGglobal.global_log_to_file("admin", String.Format("remove_in_doublepanel {0}-{1}-{2}, no action done", paneltype, id1, id2), 2288, 0);
        }
        catch (Exception ex)
        {
            VGglobal.global_log_to_file("admin", String.Format("Error in remove_in_doublepanel executestring {0} error {1}", ssql, ex.Message), 2288, 0);
        }
        return "0";
    }

    /// <summary>
    /// Static page method. Types 3, 4, 6 and 9 insert a single link row. Every other type creates
    /// or reactivates user id2 in svg_ta_users, type 1 then also adds queue membership, and types 1
    /// and 11 save the skin. Always returns "0".
    /// </summary>
    [WebMethod]
    public static string add_in_doublepanel(int paneltype, int id1, int id2, string skin, int aftercallmode)
    {
        string ssql = string.Empty;

        string sConnection = VGglobal.get_registry_generalconnectionstring("admin");

        VGglobal.global_log_to_file("admin", String.Format("add_in_doublepanel {0}-{1}-{2}", paneltype, id1, id2), 2288, LogLevelDebug);

        //    1   user > queue with average settings for logout and skills  svg_ta_queuemembers
        //    4   queue < user with average settings for logout and skills  svg_ta_queuemembers
        //    3   user > queue to preverts list  svg_ta_queuemembers

        //    6     queue < report no additional values svg_ta_reportqueues
        //    9     queue < wallboard no additional values svg_ta_wallboardqueues

        switch (paneltype)
        {
            case 3:
            case 4:
            case 6:
            case 9:
                // New queue members start with skilllevel -1. As in removal, types 3 and 4 swap
                // which id is the user and which is the queue.
                if (paneltype == 4) ssql = string.Format("insert into svg_ta_queuemembers  ([userid] , [queuenameid],[skilllevel]) values  ('{0}' , '{1}', '-1')", id2, id1);
                if (paneltype == 3) ssql = string.Format("insert into svg_ta_queuemembers  ([userid] , [queuenameid],[skilllevel]) values  ('{1}' , '{0}', '-1')", id2, id1);
                if (paneltype == 6) ssql = string.Format("insert into svg_ta_reportqueues  (reportid , queuenameid) values  ('{1}' , '{0}')", id2, id1);
                if (paneltype == 9) ssql = string.Format("insert into svg_ta_wallboardqueues  (wallboardid , queuenameid) values  ('{1}' , '{0}')", id2, id1);
                VGglobal.global_log_to_file("admin", ssql, 2365, LogLevelDebug);
                try
                {
                    if (ssql != string.Empty)
                    {
                        using (SqlConnection conn = new SqlConnection(sConnection))
                        {
                            conn.Open();
                            using (SqlCommand insertCommand = new SqlCommand(ssql, conn))
                            {
                                insertCommand.CommandType = CommandType.Text;
                                insertCommand.ExecuteNonQuery();
                            }
                        }
                    }
                    else VGglobal.global_log_to_file("admin", String.Format("add_in_doublepanel {0}-{1}-{2}, no action done", paneltype, id1, id2), 2288, 0);
                }
                catch (Exception ex)
                {
                    VGglobal.global_log_to_file("admin", String.Format("1 Error in add_in_doublepanel executestring {0} error {1}", ssql, ex.Message), 2288, 0);
                }
                break;

            // Any other paneltype, including unlisted values, treats id2 as a swyxuserid and makes
            // sure it has an active svg_ta_users row.
            default:
                try
                {
                    using (SqlConnection conn = new SqlConnection(sConnection))
                    {
                        conn.Open();

                        // A result of 0 means no row yet, so the user is copied from
                        // svg_ta_swyxusers with its name. Otherwise the existing row is
                        // reactivated. Both paths set aftercalltimemode.
                        if (check_user_already_in_usertabele(conn, id2) == 0)
                            ssql = string.Format("insert into svg_ta_users ([swyxuserid], [name], [aftercalltimemode])  select swyxuserid, swyxusername, {1} from svg_ta_swyxusers where swyxuserid = {0}", id2, aftercallmode);
                        else
                            ssql = string.Format("update svg_ta_users set [active] = 1 , [aftercalltimemode] = {1} where [swyxuserid] = '{0}'", id2, aftercallmode);

                        VGglobal.global_log_to_file("admin", ssql, 22365, LogLevelDebug);
                        using (SqlCommand insertCommand = new SqlCommand(ssql, conn))
                        {
                            insertCommand.CommandType = CommandType.Text;
                            insertCommand.ExecuteNonQuery();
                        }

                        // An empty skin leaves the saved skin unchanged.
                        if (paneltype == 1 || paneltype == 11)
                            if (skin != "")
                                save_skin_for_userid(id2, skin);

                        if (paneltype == 1)
                        {
                            // Maps the swyxuserid to the internal userid that svg_ta_queuemembers
                            // uses. If no row is found, the result is 0.
                            ssql = string.Format("SELECT userid from svg_ta_users where swyxuserid = {0}", id2);
                            VGglobal.global_log_to_file("admin", ssql, 8888, LogLevelDebug);
                            int dbuserid;
                            using (SqlCommand selectCommand = new SqlCommand(ssql, conn))
                            {
                                dbuserid = Convert.ToInt32(selectCommand.ExecuteScalar());
                            }


                            // Inserts membership of queue id1 without checking for an existing row
                            // first.
                            ssql = string.Format("insert into svg_ta_queuemembers  (userid , queuenameid, skilllevel) values  ('{0}' , '{1}' , '-1')", dbuserid, id1);
                            using (SqlCommand insertCommand = new SqlCommand(ssql, conn))
                            {
                                insertCommand.CommandType = CommandType.Text;
                                insertCommand.ExecuteNonQuery();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    VGglobal.global_log_to_file("admin", String.Format("2 Error in add_in_doublepanel executestring {0} error {1}", ssql, ex.Message), 2288, 0);
                }
                break;
        }

        // Errors in either branch are only logged, so the caller always receives "0".
        return "0";

    }
}
