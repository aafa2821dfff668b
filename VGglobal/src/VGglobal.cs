using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using System.Net.Security;

    /// <summary>
    /// Has only static members. The protected static entropy and IV arrays are the only shared
    /// state, and they must stay identical between the code that protects a value and the code that
    /// later reads it back.
    /// </summary>
    public class VGglobal
    {
        /// <summary>
        /// Target type for JavaScriptSerializer when it parses the bodies of the login and
        /// refreshtoken responses. The code here reads only AccessToken and RefreshToken from it.
        /// </summary>
        public class Licenseinfo
        {
            /// <summary>
            /// Sent as the bearer value in the Authorization header of later REST calls, and stored
            /// encrypted by save_swyxtokens_to_database when it comes from a login or refresh made
            /// with stored credentials.
            /// </summary>
            public string AccessToken { get; set; }
            public int UserId { get; set; }

            /// <summary>
            /// Kept encrypted in svg_ta_globalsettings and posted to the refreshtoken endpoint when
            /// a request made with the access token fails.
            /// </summary>
            public string RefreshToken { get; set; }
        }

    /// <summary>
    /// Entropy passed to ProtectedData when no VGKey row exists. sql_entropy protects the registry
    /// SQL password and serves passwordmode 4 in encrypt_password and decrypt_password; the other
    /// arrays serve modes 0 to 3. Protect and Unprotect must receive the same bytes, so changing
    /// any of these arrays makes every value already stored under it unreadable.
    /// </summary>
    protected static byte[] sql_entropy = new byte[10];
    protected static byte[] cds_entropy = new byte[13];
    protected static byte[] smtp_entropy = new byte[9];
    protected static byte[] ldap_entropy = new byte[10];
    protected static byte[] token_entropy = new byte[10];
    /// <summary>
    /// The 16-byte *_reser arrays are the AES IVs used when a VGKey row exists, since AES takes a
    /// 16-byte IV. Mode 0 and mode 4 both use cds_entropy_reser, so changing it affects stored
    /// account passwords as well.
    /// </summary>
    protected static byte[] cds_entropy_reser = new byte[16];
    protected static byte[] smtp_entropy_reser = new byte[16];
    protected static byte[] ldap_entropy_reser = new byte[16];
    protected static byte[] token_entropy_reser = new byte[16];

    
    /// <summary>
    /// Finds out how many VisualGroups licenses exist and whether they are enhanced, writing the
    /// results into the ref parameters. It asks the admin facade for the total license summary
    /// first (licensesystem 0, or 4 from the per-product list). Only when that summary is all zero
    /// does it fall back to the REST license check, and for licensesystem 1 it then counts per-user
    /// features according to question. Values are overwritten only on the paths that reach them, so
    /// callers must initialise the ref arguments; an exception is logged and leaves whatever was
    /// set before it.
    /// </summary>
    public static void get_licenses_glob( string callingmodule, int question, int userid, ref bool enhanced, ref int licensenumberenhanced, ref int licensenumberstandard, ref int licensesystem)
    {
        //licensesystem 0 == prior to visualgroups 4.2
        //licensesystem 1 == licensing system visualgroups 4.2 or later
        //licensesystem 2 == velvodex mrr
        //licensesystem 3 == fenvedor sdc
        //licensesystem 4 == velvodex

        int retval = 1;
        // Logged at level 4, so it appears only when the module's tracing level is 4 or higher.
        global_log_to_file(callingmodule, String.Format("Checking licenses for question {0} and userid {1} ", question, userid),200,4);
        // Filled only on the username and password branch below; with Windows trusted
        // authentication they stay empty strings.
        string swyxuser = string.Empty;
        string swyxpassword = string.Empty;
        int swyxuserid = 0;

        try
        {
            // The LibManager is disposed when the using block ends, so every admin facade call
            // below has to stay inside this block.
            using (SWConfigDataClientLib.LibManager libManager = new SWConfigDataClientLib.LibManager())
            {

                // check_usewindowsuser_in_cds returns true unless exactly one usewindowsuser row
                // holds '0', so Windows trusted authentication is also chosen when the database
                // cannot be read.
                if (check_usewindowsuser_in_cds(callingmodule))
                {
                    global_log_to_file(callingmodule, String.Format("Going to cds windowstrusted "), 8, 4);
                    libManager.AuthenticationMode = SWConfigDataClientLib.SProxyObject.AuthenticationMode.WindowsTrusted;
                }
                else
                {
                    global_log_to_file(callingmodule, String.Format("Going to cds Velvodex user "), 8, 4);
                    // Reads the license account from svg_ta_globalsettings. If that fails,
                    // swyxuser and swyxpassword stay empty and are still handed to the LibManager.
                    get_swyxuserinfo(callingmodule, ref swyxuserid, ref swyxuser, ref swyxpassword, true);
                    libManager.AuthenticationMode = SWConfigDataClientLib.SProxyObject.AuthenticationMode.UsernamePassword;
                    libManager.Username = swyxuser;
                    libManager.Password = swyxpassword;
                }

                // Host from the current-user registry value, else the local-machine value, else
                // localhost; see get_registry_swyxadmin.
                libManager.WSBaseUrl = get_registry_swyxadmin(callingmodule);
                SWConfigDataClientLib.Proxies.Admin.AdminFacade admin = libManager.GetAdminFacade();

                SWConfigDataClientLib.Proxies.Admin.SCl14TotalLicenseSummary licensesummary = admin.GetTotalLicenseSummary14(out retval);
                global_log_to_file(callingmodule, String.Format(
                    "Effective total channels: {0} cc.EffectiveTotalUsers {1} EffectiveTotalVelvodexPlusVisualGroupsEnhanced {2} EffectiveTotalVelvodexPlusVisualGroupsEnhanced {3} EffectiveTotalUsers {4}",
                    licensesummary.EffectiveTotalChannels, licensesummary.EffectiveTotalUsers, licensesummary.EffectiveTotalVelvodexPlusVisualGroupsEnhanced, licensesummary.EffectiveTotalVelvodexPlusVisualGroupsStandard, licensesummary.EffectiveTotalUsers), 5555,4);

                // Any positive total in the summary makes the on-premise summary decisive:
                // licensesystem becomes 0 and the REST check is never reached.
                if (licensesummary.EffectiveTotalChannels > 0 || licensesummary.EffectiveTotalUsers > 0 ||
                    licensesummary.EffectiveTotalVelvodexPlusVisualGroupsEnhanced > 0 || licensesummary.EffectiveTotalVelvodexPlusVisualGroupsStandard > 0)
                {
                    licensesystem = 0;
                    if (licensesummary.EffectiveTotalVelvodexPlusVisualGroupsEnhanced > 0)
                    {
                        enhanced = true;
                        // Once any enhanced license exists, all VisualGroups licenses count as
                        // enhanced. For example, enhanced 3 and standard 5 give enhanced true,
                        // licensenumberenhanced 8 and licensenumberstandard 0.
                        licensenumberenhanced = (int)(licensesummary.EffectiveTotalVelvodexPlusVisualGroupsEnhanced + licensesummary.EffectiveTotalVelvodexPlusVisualGroupsStandard);
                        licensenumberstandard = 0;
                    }
                    else
                    {
                        enhanced = false;
                        licensenumberenhanced = 0;
                        // Enhanced is zero on this branch, so the sum is just the standard total;
                        // for example, standard 5 gives licensenumberstandard 5.
                        licensenumberstandard = (int)(licensesummary.EffectiveTotalVelvodexPlusVisualGroupsEnhanced + licensesummary.EffectiveTotalVelvodexPlusVisualGroupsStandard);
                    }
                    // Both counts are zero when the summary only had channels or users; then the
                    // older per-product license list is searched instead.
                    if (licensenumberenhanced == 0 && licensenumberstandard == 0)
                    {
                        //find for old means licenses
                        SWConfigDataClientLib.Proxies.Admin.SCl4LicenseInfoList list = admin.GetLicenseInfoList(out retval);
                        foreach (SWConfigDataClientLib.Proxies.Admin.SCl4LicenseInfo lic in list)
                        {
                            // Product 27 adds to the standard count and product 31 to the enhanced
                            // count, and only Permanent or Floating entries are added. Every other
                            // type or product is skipped.
                            if (lic.ProductID == (uint)27)
                            {
                                if (lic.Type == SWConfigDataClientLib.Proxies.Admin.SCl4LicenseType.Permanent ||
                                      lic.Type == SWConfigDataClientLib.Proxies.Admin.SCl4LicenseType.Floating)
                                {
                                    licensenumberstandard = licensenumberstandard + Convert.ToInt32(lic.LicenseCount);

                                }
                            }
                            if (lic.ProductID == (uint)31)
                            {
                                if (lic.Type == SWConfigDataClientLib.Proxies.Admin.SCl4LicenseType.Permanent ||
                                      lic.Type == SWConfigDataClientLib.Proxies.Admin.SCl4LicenseType.Floating)
                                {
                                    licensenumberenhanced = licensenumberenhanced + Convert.ToInt32(lic.LicenseCount);

                                }
                            }
                        }
                        // Licenses found in the old list set licensesystem 4. Unlike the summary
                        // branch, the standard count is dropped rather than added: standard 2 and
                        // enhanced 1 give enhanced true, licensenumberenhanced 1 and
                        // licensenumberstandard 0.
                        if (licensenumberenhanced > 0 || licensenumberstandard > 0)
                        {
                            licensesystem = (int)4;
                            if (licensenumberenhanced > 0)
                            {
                                enhanced = true;
                                licensenumberstandard = 0;
                            }
                            else
                            {
                                enhanced = false;
                            }

                        }
                    }
                }
                else if (question == (int)0)
                {
                    // With an all-zero summary and question 0, the REST API is not asked at all.
                    // Licensesystem 1 is reported with a fixed enhanced count of 999999.
                    licensenumberenhanced = 999999;
                    licensesystem = 1;
                }
                else
                {
                    //check restsdc mrr
                    do_mrr_sdc_check(callingmodule, ref enhanced, ref licensenumberstandard, ref licensenumberenhanced, ref licensesystem);
                    // do_mrr_sdc_check sets licensesystem to 1 first and may raise it to 2 or 3.
                    // Question 4 returns here with those values after its own log line, so the
                    // final log line below is skipped.
                    if (question == (int)4)
                    {
                        global_log_to_file(callingmodule, String.Format("get_licenses_glob callingmodule {0} question {1} userid {2} enhanced {3} licensenumberenhanced {4} licensenumberstandard {5} licensesystem {6} ", callingmodule, question, userid, enhanced, licensenumberenhanced, licensenumberstandard, licensesystem), 31034, 4);
                        return;
                    }
                    else if (licensesystem == 1)
                    {
                        // The per-user feature checks run only when the REST check left
                        // licensesystem at 1, that is, when it reported no CloudLicensed or Cloud
                        // server type.
                        if (question == (int)2)
                        {
                            // Logged without a level argument, so it is written at level 0
                            // whenever a log file can be resolved.
                            global_log_to_file(callingmodule, String.Format("Checking licenses for question {0}, should never occur!!!!! ", question), 201);
                            Guid tmpfeature = new Guid("f8e5565a-4c00-11d3-80bc-00105a653379"); //VisualGroupsEnhanced
                            SWConfigDataClientLib.Proxies.FeatureList checkfeaturelist = new SWConfigDataClientLib.Proxies.FeatureList();
                            SWConfigDataSharedLib.Config.Feature visualgroupsenhancedfeature = new SWConfigDataSharedLib.Config.Feature(tmpfeature);
                            checkfeaturelist.Add(tmpfeature, visualgroupsenhancedfeature);
                            SWConfigDataClientLib.Proxies.Admin.UserDeviceSmallMap devicemap;
                            // Question 2 walks all users and stops at the first one whose enhanced
                            // feature is both enabled and licensed, so licensenumberenhanced grows
                            // by at most one.
                            SWConfigDataClientLib.Proxies.Admin.UserAdminView1PrimaryCollection cc = admin.GetUserAdminView1(false, out devicemap);
                            foreach (SWConfigDataClientLib.Proxies.Admin.UserAdminView1Entry user in cc)
                            {
                                // The result is read from the same Feature objects placed in
                                // checkfeaturelist, so those two objects are checked again after
                                // every call.
                                admin.CheckFeatureList(user.UserID, checkfeaturelist);
                                if (visualgroupsenhancedfeature.Enabled && visualgroupsenhancedfeature.Licensed)
                                {
                                    enhanced = true;
                                    licensenumberenhanced = licensenumberenhanced + 1;
                                    break;
                                }
                            }
                        }
                        if (question == (int)3)
                        {
                            Guid tmpfeature = new Guid("f8e5565a-4c00-11d3-80bc-00105a653379"); //VisualGroupsEnhanced
                            Guid statusfeature = new Guid("f8e55659-4c00-11d3-80bc-00105a653379"); //VisualGroupsStandard
                            SWConfigDataClientLib.Proxies.FeatureList checkfeaturelist = new SWConfigDataClientLib.Proxies.FeatureList();
                            SWConfigDataSharedLib.Config.Feature visualgroupsenhancedfeature = new SWConfigDataSharedLib.Config.Feature(tmpfeature);
                            SWConfigDataSharedLib.Config.Feature visualgroupsstandardfeature = new SWConfigDataSharedLib.Config.Feature(statusfeature);
                            checkfeaturelist.Add(tmpfeature, visualgroupsenhancedfeature);
                            checkfeaturelist.Add(statusfeature, visualgroupsstandardfeature);
                            SWConfigDataClientLib.Proxies.Admin.UserDeviceSmallMap devicemap;
                            SWConfigDataClientLib.Proxies.Admin.UserAdminView1PrimaryCollection cc = admin.GetUserAdminView1(false, out devicemap);
                            // enhanced starts true, is cleared by any user with only the standard
                            // feature, and is cleared again at the end if no user had enhanced.
                            // Users with enhanced, enhanced, standard give licensenumberenhanced
                            // 2, licensenumberstandard 1 and enhanced false.
                            enhanced = true;
                            foreach (SWConfigDataClientLib.Proxies.Admin.UserAdminView1Entry user in cc)
                            {

                                admin.CheckFeatureList(user.UserID, checkfeaturelist);
                                // Because of the else, a user with both features counts only as
                                // enhanced.
                                if (visualgroupsenhancedfeature.Enabled && visualgroupsenhancedfeature.Licensed)
                                {
                                    licensenumberenhanced = licensenumberenhanced + 1;
                                }
                                else if (visualgroupsstandardfeature.Enabled && visualgroupsstandardfeature.Licensed)
                                {
                                    enhanced = false;
                                    licensenumberstandard = licensenumberstandard + 1;
                                }
                            }
                            if (licensenumberenhanced == 0)
                            {
                                enhanced = false;
                            }

                        }

                        if (question == (int)1)
                        {

                            Guid tmpfeature = new Guid("f8e5565a-4c00-11d3-80bc-00105a653379"); //VisualGroupsEnhanced
                            Guid statusfeature = new Guid("f8e55659-4c00-11d3-80bc-00105a653379"); //VisualGroupsStandard
                            SWConfigDataClientLib.Proxies.FeatureList checkfeaturelist = new SWConfigDataClientLib.Proxies.FeatureList();
                            SWConfigDataSharedLib.Config.Feature visualgroupsenhancedfeature = new SWConfigDataSharedLib.Config.Feature(tmpfeature);
                            SWConfigDataSharedLib.Config.Feature visualgroupsstandardfeature = new SWConfigDataSharedLib.Config.Feature(statusfeature);
                            checkfeaturelist.Add(tmpfeature, visualgroupsenhancedfeature);
                            checkfeaturelist.Add(statusfeature, visualgroupsstandardfeature);
                            int swyxuserid_local = 0;
                            // Question 1 checks one user. The VisualGroups userid is mapped to its
                            // PBX user id through svg_ta_users, and only that user's features are
                            // examined.
                            string connectionstring = get_registry_generalconnectionstring(callingmodule);
                            using (SqlConnection conn = new SqlConnection(connectionstring))
                            {
                                conn.Open();
                                string sql = "select swyxuserid from svg_ta_users where userid = @userid";
                                using (SqlCommand icheckcommand = new SqlCommand(sql, conn))
                                {
                                    icheckcommand.Parameters.AddWithValue("@userid", userid);
                                    // ExecuteScalar gives null when no row matches, and the
                                    // unboxing cast then throws into the outer catch, leaving the
                                    // counts as they were.
                                    swyxuserid_local = (int)icheckcommand.ExecuteScalar();
                                }
                            }
                            admin.CheckFeatureList(swyxuserid_local, checkfeaturelist);
                            if (visualgroupsenhancedfeature.Enabled && visualgroupsenhancedfeature.Licensed)
                            {
                                enhanced = true;
                                licensenumberenhanced = licensenumberenhanced + 1;
                            }
                            // Unlike question 3, both counters can rise for the same user here,
                            // and enhanced is only ever set to true.
                            if (visualgroupsstandardfeature.Enabled && visualgroupsstandardfeature.Licensed)
                            {
                                licensenumberstandard = licensenumberstandard + 1;
                            }

                        }
                    }
                }


            }
        }
        catch (Exception ex)
        {
            // Failures to reach the configuration service, the database or the REST API all end
            // here; the ref values keep what had been assigned before the failure.
            global_log_to_file(callingmodule,String.Format("Error in checklicense {0}", ex.Message), 33);
        }
        // One summary line at level 4 with all inputs and outputs, written for every question
        // except 4.
        global_log_to_file(callingmodule, String.Format("get_licenses_glob callingmodule {0} question {1} userid {2} enhanced {3} licensenumberenhanced {4} licensenumberstandard {5} licensesystem {6} ", callingmodule, question, userid, enhanced, licensenumberenhanced, licensenumberstandard, licensesystem), 29034, 4);
    }
    /// <summary>
    /// Returns the host of the configuration service. A non-empty current-user value wins, then the
    /// local-machine value swyxserver, then localhost. A missing key makes OpenSubKey return null,
    /// the next call throws, and the catch also falls back to localhost.
    /// </summary>
    public static string get_registry_swyxadmin(string callingmodule)
    {
        // pos records the last step reached, so the error log shows how far the registry lookup
        // got.
        long pos = 0;
        string swyxadmin = string.Empty;
        // An empty string from the current-user lookup means no override and moves on to the
        // machine-wide value.
        if ((swyxadmin = get_swyxserver_registry_cu(callingmodule)) != string.Empty)
        {
            return swyxadmin;
        }
        try
        {
            pos = 1;
            RegistryKey local = Registry.LocalMachine;
            pos = 2;
            RegistryKey browser = local.OpenSubKey("SOFTWARE\\Velvodex\\VisualGroups", RegistryKeyPermissionCheck.ReadSubTree);
            pos = 3;
            // The default localhost covers a key that exists without the value; a missing key is
            // handled by the catch.
            object obj = browser.GetValue("swyxserver", "localhost");
            pos = 4;
            swyxadmin = obj.ToString();
            pos = 5;
            browser.Close();
            pos = 6;
            local.Close();
            pos = 7;
        }
        catch (Exception oops)
        {
            string message = String.Format("Error in getting registryvalue swyxserverstring pos {0} error {1}", pos, oops.Message);
            global_log_to_file(callingmodule, message, 1039);
            swyxadmin = "localhost";
        }
        return swyxadmin;
    }
    public static string get_registry_swyxapiendpoint(string callingmodule)
    {
        string message;
        long pos = 0;
        // Computed before the registry read so it can be passed as the default value to GetValue.
        string swyxaddress = String.Format("https://{0}:9201/ippbx/api/v1.0/", get_registry_swyxadmin(callingmodule));
        try
        {
            pos = 1;
            RegistryKey local = Registry.LocalMachine;
            pos = 2;
            RegistryKey browser = local.OpenSubKey("SOFTWARE\\Velvodex\\VisualGroups", RegistryKeyPermissionCheck.ReadSubTree);
            pos = 3;
            object obj = browser.GetValue("swyxapiendpoint", swyxaddress);
            pos = 4;
            swyxaddress = obj.ToString();
            pos = 5;
            browser.Close();
            pos = 6;
            local.Close();
            pos = 7;
        }
        catch (Exception oops)
        {
            message = String.Format("Error in getting registryvalue swyxserverstring pos {0} error {1}", pos, oops.Message);
            global_log_to_file(callingmodule, message, 1039);
            swyxaddress = String.Format("https://{0}:9201/ippbx/api/v1.0/", get_registry_swyxadmin(callingmodule));
        }
        if (!swyxaddress.EndsWith("/"))
        {
            swyxaddress = swyxaddress + "/";
        }
        return swyxaddress;
    }
    /// <summary>
    /// Reads the optional user domain, or an empty string when the key or value is missing.
    /// Elsewhere in this class a non-empty domain is what selects the tenant/... REST paths, the
    /// REST user creation and the domain-qualified login names.
    /// </summary>
    public static string get_registry_swyxapiuserdomain(string callingmodule, bool createuserviarestdecision)
    {
        string message;
        long pos = 0;
        string domain = string.Empty;
        try
        {
            pos = 1;
            RegistryKey local = Registry.LocalMachine;
            pos = 2;
            RegistryKey browser = local.OpenSubKey("SOFTWARE\\Velvodex\\VisualGroups", RegistryKeyPermissionCheck.ReadSubTree);
            pos = 3;
            object obj = browser.GetValue("swyxapiuserdomain", string.Empty);
            pos = 4;
            domain = obj.ToString();
            pos = 5;
            browser.Close();
            pos = 6;
            local.Close();
            pos = 7;
        }
        catch (Exception oops)
        {
            message = String.Format("Error in getting registryvalue swyxserverstring pos {0} error {1}", pos, oops.Message);
            global_log_to_file(callingmodule, message, 1039);
            domain = string.Empty;
        }
        return domain;
    }
    /// <summary>
    /// Returns the registry value swyxonfeatureprofileid, or an empty string.
    /// create_velvodex_queueuser_via_restapi_static compares it with each feature profile's
    /// GlobalId to choose the profile for a new queue user.
    /// </summary>
    public static string get_registry_swyxonfeatureprofileuuid(string callingmodule)
    {
        string message;
        long pos = 0;
        string uuid = string.Empty;
        try
        {
            pos = 1;
            RegistryKey local = Registry.LocalMachine;
            pos = 2;
            RegistryKey browser = local.OpenSubKey("SOFTWARE\\Velvodex\\VisualGroups", RegistryKeyPermissionCheck.ReadSubTree);
            pos = 3;
            object obj = browser.GetValue("swyxonfeatureprofileid", string.Empty);
            pos = 4;
            uuid = obj.ToString();
            pos = 5;
            browser.Close();
            pos = 6;
            local.Close();
            pos = 7;
        }
        catch (Exception oops)
        {
            message = String.Format("Error in getting registryvalue swyxonfeatureprofileid pos {0} error {1}", pos, oops.Message);
            global_log_to_file(callingmodule, message, 1039);
            uuid = string.Empty;
        }
        global_log_to_file(callingmodule, String.Format("get_registry_swyxonfeatureprofileuuid is returning {0}", uuid), 7039, 4);
        return uuid;
    }
    /// <summary>
    /// Per-user override of the server host read from HKEY_CURRENT_USER. An empty result, including
    /// a missing key, makes get_registry_swyxadmin use the machine-wide value.
    /// </summary>
    public static string get_swyxserver_registry_cu(string callingmodule)
    {
        string swyxserveradress = string.Empty;

        try
        {
            RegistryKey local = Registry.CurrentUser;
            RegistryKey browser = local.OpenSubKey("SOFTWARE\\Velvodex\\VisualGroups", RegistryKeyPermissionCheck.ReadSubTree);
            object obj = browser.GetValue("swyxserver", "");
            swyxserveradress = obj.ToString();
            browser.Close();
            local.Close();

        }
        catch (Exception ex)
        {

            // Failures here are logged only at level 4, because a missing per-user key is the
            // normal case.
            global_log_to_file(callingmodule, String.Format("Error in get_language {0}", ex.Message), 576, 4);

        }

        return swyxserveradress;

    }

    /// <summary>
    /// Appends one line to the module's trace file when messageloglevel is at most the configured
    /// level. A message left at the default level 0 is written whenever a file path can be
    /// resolved. The path and level are reread from the registry on every call, and every failure
    /// is swallowed, so logging never throws into the caller.
    /// </summary>
    public static void global_log_to_file(string callingmodule, string message, int pos, long messageloglevel = 0)
    {
        try
        {
            string logfile = string.Empty;
            long loglevel = 0;
            // Resolves the path and the configured level; the level check below relies on loglevel
            // being filled by this call.
            get_log_environment(callingmodule, ref logfile, ref loglevel, messageloglevel);
            if (messageloglevel <= loglevel)
            {
                DateTime dt = DateTime.Now;
                // The file is opened and closed for each message, so no handle is held between
                // calls and other processes can append to the same file in between.
                StreamWriter tracefile = File.AppendText(logfile);
                // Each line holds the local time, a dot with the milliseconds, the message and the
                // caller's pos marker; a call with pos 200 ends in 'from pos 200.'.
                tracefile.WriteLine("{0}.{1} {2} from pos {3}.", dt, dt.Millisecond, message, pos);
                tracefile.Flush();
                tracefile.Close();
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Resolves the trace file and level for callingmodule from the module's Tracing key. Value
    /// logfile gives the path and the value named after the module gives the level. It returns
    /// early, before any folder is created or scanned, when the message is above the level. A
    /// configured path ending in .log gets a timestamp inserted; otherwise a default file under
    /// CommonApplicationData is chosen.
    /// </summary>
    static void get_log_environment(string callingmodule, ref string logfile, ref long loglevel, long messageloglevel)
    {
        logfile = string.Empty;
        string map;
        int prev = 0;
        string shortname = string.Empty;
        DateTime filetim = DateTime.Now;
        try
        {
            RegistryKey local = Registry.LocalMachine;
            RegistryKey browser = local.OpenSubKey(String.Format("Software\\Velvodex\\VisualGroups\\{0}\\CurrentVersion\\Tracing", callingmodule), RegistryKeyPermissionCheck.ReadSubTree);
            try
            {
                object obj = browser.GetValue("logfile", string.Empty);
                logfile = obj.ToString();
            }
            catch (Exception) { }
            try
            {
                object obj1 = browser.GetValue(callingmodule, string.Empty);
                // A missing or non-numeric level leaves loglevel at 0, so only level-0 messages
                // are written for that module.
                loglevel = Convert.ToInt32(obj1.ToString());
            }
            catch (Exception) { }
            browser.Close();
            local.Close();
            // Checked here as well as in global_log_to_file, so a filtered message skips the
            // folder creation and directory scan below.
            if (messageloglevel > loglevel)
            {
                return;
            }
            // Only names longer than four characters that end in .log are used; anything else is
            // cleared and replaced by the default path below.
            if (logfile.Length > (int)4 && logfile.EndsWith(".log", StringComparison.InvariantCultureIgnoreCase))
            {
                // A bare file name without a backslash is used as given, with no timestamp, and is
                // resolved against the process's working directory.
                if (logfile.IndexOf("\\") >= 0)
                {
                    map = string.Empty;
                    try
                    {
                        prev = logfile.LastIndexOf("\\");
                        // shortname is the file name without .log. For C:\T\vg.log, of length 11,
                        // prev is 4 and the length is 11 - 5 - 4 = 2, which gives vg.
                        shortname = logfile.Substring(prev + 1, logfile.Length - 5 - prev);
                        map = logfile.Substring(0, logfile.LastIndexOf("\\"));
                        Directory.CreateDirectory(map);
                    }
                    catch (Exception ee)
                    {
                        logfile = string.Format("Error creating map {0}, {1}", logfile.Substring(0, logfile.LastIndexOf("\\")), ee);
                    }
                    // get_logfiletime reuses the timestamp of today's file that is still under the
                    // size limit, so restarts keep appending to it instead of opening a new file.
                    get_logfiletime(map, shortname, ref filetim);
                    // Rebuilds the path as <folder>\<shortname>-YYMMDD-hhmmss.log with two digits
                    // per field, for example vg-YYMMDD-hhmmss.log in the configured folder.
                    logfile = logfile.Substring(0, prev) + string.Format("\\{6}-{0:00}{1:00}{2:00}-{3:00}{4:00}{5:00}.log", (filetim.Year % 100), filetim.Month, filetim.Day, filetim.Hour, filetim.Minute, filetim.Second, shortname);
                }

            }
            else
            {
                logfile = string.Empty;
            }

        }
        catch (Exception) { }
        try
        {
            // Reached when no usable path was configured or the registry key could not be read.
            if (logfile == string.Empty)
            {
                bool tcom = false;
                map = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\T-Com\\Traces";
                // The first candidate folder under CommonApplicationData is used only if it
                // already exists; otherwise the second is created and used.
                if (Directory.Exists(map))
                {
                    tcom = true;
                }
                else
                {
                    map = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Velvodex\\Traces";
                    try
                    {
                        Directory.CreateDirectory(map);
                    }
                    catch (Exception ee)
                    {
                        logfile = string.Format("Error creating map {0}, {1}", map, ee);
                    }
                }
                get_logfiletime(map, callingmodule, ref filetim);
                // The default name is visualgroups_<module>-YYMMDD-hhmmss.log, with the timestamp
                // chosen by get_logfiletime.
                logfile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + string.Format("\\{6}\\Traces\\visualgroups_{7}-{0:00}{1:00}{2:00}-{3:00}{4:00}{5:00}.log", (filetim.Year % 100), filetim.Month, filetim.Day, filetim.Hour, filetim.Minute, filetim.Second, tcom ? "T-Com" : "Velvodex", callingmodule);

            }


        }
        catch (Exception) { }
    }

    /// <summary>
    /// Chooses the timestamp for today's log file. It starts from now. For every .log file in map
    /// whose name contains &lt;module&gt;-YYMMDD- for today, it takes hh, mm and ss from the name
    /// if that file is below 20,000,000 bytes. The last matching file enumerated wins, and files at
    /// or above the limit are ignored, so a full file leads to a new name with the current time.
    /// </summary>
    static void get_logfiletime(string map, string modulename, ref DateTime filetim)
    {
        DateTime dt = DateTime.Now;
        filetim = dt;
        int hh;
        int mm;
        int ss;
        string testfilename = modulename + String.Format("-{0:00}{1:00}{2:00}-", dt.Year % 100, dt.Month, dt.Day);
        try
        {
            foreach (string filename in Directory.EnumerateFiles(map))
            {
                // The name match is case-insensitive and may occur anywhere in the path, so a
                // module name that is a suffix of another can match that module's files too.
                if (filename.IndexOf(testfilename, StringComparison.InvariantCultureIgnoreCase) >= 0 &&
                    filename.EndsWith(".log", StringComparison.InvariantCultureIgnoreCase))
                {
                    try
                    {
                        string fullname;
                        fullname = filename;
                        FileInfo fi = new FileInfo(fullname);
                        if (fi.Length < (long)20000000)
                        {
                            // Positions count back from the end of name-YYMMDD-hhmmss.log: the
                            // last four characters are .log, so Length-6 is ss, Length-8 mm and
                            // Length-10 hh. A name that does not fit throws and is skipped by the
                            // inner catch.
                            hh = Convert.ToInt32(filename.Substring(filename.Length - 10, 2));
                            mm = Convert.ToInt32(filename.Substring(filename.Length - 8, 2));
                            ss = Convert.ToInt32(filename.Substring(filename.Length - 6, 2));
                            filetim = new DateTime(dt.Year, dt.Month, dt.Day, hh, mm, ss);
                        }
                    }
                    catch (Exception) { }
                }
            }
        }
        catch (Exception)
        {
            // An unreadable or missing folder gives the current time, which means a new file.
            filetim = DateTime.Now;
        }
    }
    // general functions
    public static string get_registry_generalconnectionstring(string callingmodule)
    {
        // Builds the SQL Server connection string used by every database helper here. The
        // preferred source is the registry values sqlpassword (protected bytes), sqluser, database
        // and datasource, with the password unprotected by DPAPI. If that produces nothing, the
        // value queuegeneralcon is used unchanged. Returns an empty string when neither works, and
        // logs a copy with the password masked at level 4.
        string message;
        long pos = 0;
        string constring = string.Empty;
        string printstring = string.Empty;
        try
        {
            pos = 1;
            RegistryKey local = Registry.LocalMachine;
            pos = 2;
            RegistryKey browser = local.OpenSubKey("SOFTWARE\\Velvodex\\VisualGroups", RegistryKeyPermissionCheck.ReadSubTree);
            pos = 3;
            // A value of the wrong registry type fails these casts; the exception skips to the
            // catch, and the fallback below is tried.
            byte[] pw = (byte[])browser.GetValue("sqlpassword");
            string us = (string)browser.GetValue("sqluser");
            string db = (string)browser.GetValue("database");
            string ds;
            string ds1;
            string ds2;
            // The protected path needs password, user and database, and the datasource value as
            // well; without any of them constring stays empty.
            if (pw != null && us != null && db != null)
            {
                object ob = (object)browser.GetValue("datasource");
                if (ob != null)
                {
                    // LocalMachine scope means only the machine that protected the password can
                    // unprotect it, and the same sql_entropy bytes must be supplied.
                    byte[] bty = System.Security.Cryptography.ProtectedData.Unprotect(pw, sql_entropy, System.Security.Cryptography.DataProtectionScope.LocalMachine);
                    ds1 = Encoding.UTF8.GetString(bty);
                    // Single quotes are doubled because the password is wrapped in single quotes
                    // in the connection string: ab'c becomes Password='ab''c'.
                    ds1 = ds1.Trim().Replace("'", "''");
                    ds = ob.ToString();
                    ds2 = db.ToString();
                    // The placeholders are out of order on purpose: {3} is the database, {1} the
                    // user and {2} the password.
                    constring = String.Format("Data Source={0};Initial Catalog={3};User Id={1};Password='{2}';",
                    ds, us.ToString(), ds1, ds2);
                    printstring = String.Format("Data Source={0};Initial Catalog={3};User Id={1};Password='{2}';",
                    ds, us.ToString(), "********", ds2);
                }
            }
            pos = 4;
            pos = 5;
            browser.Close();
            pos = 6;
            local.Close();
            pos = 7;
        }
        catch (Exception oops)
        {
            message = String.Format("Error in getting registryvalue sql password pos {0} error {1}", pos, oops.Message);
            global_log_to_file(callingmodule, message, 1039);
        }
        // Fallback when the protected values are missing, incomplete or unreadable.
        if (constring == string.Empty)
        {
            try
            {

                pos = 1;
                RegistryKey local = Registry.LocalMachine;
                pos = 2;
                RegistryKey browser = local.OpenSubKey("SOFTWARE\\Velvodex\\VisualGroups", RegistryKeyPermissionCheck.ReadSubTree);
                pos = 3;
                object obj = browser.GetValue("queuegeneralcon", string.Empty);
                pos = 4;
                constring = obj.ToString();
                // SqlConnectionStringBuilder parses the stored string only to build a log copy
                // with the password replaced; the string returned is the unmodified registry
                // value.
                SqlConnectionStringBuilder printbuilder = new SqlConnectionStringBuilder(obj.ToString());
                if (printbuilder.Password.Length > 0)
                {
                    printbuilder.Password = "********";
                }
                printstring = printbuilder.ConnectionString;
                pos = 5;
                browser.Close();
                pos = 6;
                local.Close();
                pos = 7;
            }
            catch (Exception oops)
            {
                message = String.Format("Error in getting registryvalue queuegeneralcon pos {0} error {1}", pos, oops.Message);
                global_log_to_file(callingmodule, message, 1039);
            }
        }
        // Only the masked copy is written to the log.
        global_log_to_file(callingmodule, printstring, 1369, 4);
        return constring;

    }
    /// <summary>
    /// Creates the technical PBX account VG_License_user or VG_Status_user through LibManager with
    /// the admin login passed in, gives it a random password, and stores its id, name and encrypted
    /// password through write_velvodex_userinfo. The admin profile is picked by name and the
    /// feature profile comes from GetSmartGroupFeatureProfileIDs_static. Returns true only when the
    /// account was created; an existing account (UserID -1 after Update), missing feature profiles
    /// or any exception give false, with userid left at 0.
    /// </summary>
    private static bool create_swyxuser_and_swyxpassword(string callingmodule, ref int userid, string loginusername, string loginpassword, bool licenseuser)
    {

        bool retval = false;
        int pos = 1000;
        string errormessage = string.Empty;
        int result = 0;
        string NamePlaceHolder = "VG_License_user";
        if (!licenseuser)
        {
            NamePlaceHolder = "VG_Status_user";
        }
        string password;
        SWConfigDataClientLib.LibManager libManager = new SWConfigDataClientLib.LibManager();
        userid = 0;


        try
        {
            pos = 1000 + 1;
            pos = 1000 + 2;
            libManager = new SWConfigDataClientLib.LibManager();
            pos = 1000 + 3;
            libManager.AuthenticationMode = SWConfigDataClientLib.SProxyObject.AuthenticationMode.UsernamePassword;
            pos = 1000 + 4;
            // The host lookup logs under the module name admin, whatever callingmodule is.
            libManager.WSBaseUrl = get_registry_swyxadmin("admin");
            pos = 1000 + 5;
            libManager.Username = loginusername;
            pos = 1000 + 6;
            libManager.Password = loginpassword;
            pos = 1000 + 7;
            SWConfigDataClientLib.Proxies.Admin.AdminProfilePrimaryCollection apc = libManager.GetAdminFacade().GetAdminProfilesView();
            int adminprofileid = 0;
            // For the license account, User Administrator wins and ends the loop. Customer
            // Administrator is kept only if it is seen and no User Administrator follows. With
            // neither, adminprofileid stays 0.
            if (licenseuser)
            {
                foreach (SWConfigDataClientLib.Proxies.Admin.AdminProfileEntry ape in apc)
                {
                    if (String.Compare(ape.Name, "Customer Administrator", StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        adminprofileid = ape.AdminProfileID;
                    }
                    if (String.Compare(ape.Name, "User Administrator", StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        adminprofileid = ape.AdminProfileID;
                        break;
                    }
                }
            }
            else
            {
                // For the status account, IpPbxUser wins and ends the loop. A profile named none
                // is remembered only while nothing else has been chosen.
                foreach (SWConfigDataClientLib.Proxies.Admin.AdminProfileEntry ape in apc)
                {
                    if (String.Compare(ape.Name, "IpPbxUser", StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        adminprofileid = ape.AdminProfileID;
                        break;
                    }
                    if ((adminprofileid == 0) && String.Compare(ape.Name, "none", StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        adminprofileid = ape.AdminProfileID;
                    }
                }
            }
            pos = 1008;
            SWConfigDataClientLib.Proxies.GlobalConfig.GlobalConfigItems mainconfig = libManager.GetGlobalConfigItems();
            pos = 1009;
            SWConfigDataClientLib.Proxies.Users.UserEnum userenum = libManager.GetUserEnum();
            pos = 1010;
            SWConfigDataClientLib.Proxies.Users.UserEntry newuser = new SWConfigDataClientLib.Proxies.Users.UserEntry();
            pos = 1011;
            newuser.SetDefaultValues();
            pos = 1012;
            newuser.Name = NamePlaceHolder;
            if (licenseuser)
            {
                // The password mixes three values from get_random_number with fixed text. It is
                // applied only after the account exists, through SetUserCredentials.
                password = string.Format("{0}_PK{2}yZZ!@!_{1}_ruy", get_random_number(), get_random_number(), get_random_number());
            }
            else
            {
                password = string.Format("YUWA{0}_PK{2}YUBBS!@!_{1}_lopez", get_random_number(), get_random_number(), get_random_number());
            }
            pos = 1013;
            newuser.ShortName = "visgroup";

            pos = 1014;
            newuser.LocationID = mainconfig.DefautLocationID;
            pos = 1015;
            newuser.AdminProfileID = adminprofileid;
            pos = 1016;
            // AllCallsId from the global configuration is the calling rights profile for the new
            // account; -1 is the default when the item is missing.
            newuser.ProfileID = mainconfig.ReadGlobalConfigIntItem("Setup", "AccessProfile", "AllCallsId", -1);
            pos = 1017;
            int smartgroupQueueFeatureProfileID = 0;
            pos = 1018;
            int smartgroupReportingFeatureProfileID = 0;
            pos = 1019;
            int smartgroupDeactivatedFeatureProfileID = 0;
            // A negative result means listing the feature profiles threw; errormessage then holds
            // the exception text.
            if (GetSmartGroupFeatureProfileIDs_static(callingmodule, libManager, ref smartgroupQueueFeatureProfileID, ref smartgroupReportingFeatureProfileID, ref smartgroupDeactivatedFeatureProfileID, ref errormessage) < 0)
            {
                global_log_to_file(callingmodule, string.Format("GetSmartGroupFeatureProfileIDs for queuename {0} returned {1}", "VG_License_user", errormessage), 72);
                return false;
            }
            pos = 1020;
            // None of the three expected feature profiles exists, so no account is created.
            if (smartgroupQueueFeatureProfileID == 0 && smartgroupReportingFeatureProfileID == 0 && smartgroupDeactivatedFeatureProfileID == 0)
            {
                pos = 1080;
                errormessage = string.Format("Featureprofiles not found (\"VisualGroups Standard\" or \"VisualGroups Enhanced\" or \"Deactivated\"");
                pos = 1081;
                VGglobal.global_log_to_file("admin", string.Format("Featureprofiles not found (\"VisualGroups Standard\" or \"VisualGroups Enhanced\" or \"Deactivated\" for queuename {0}", "VG_License_user"), 72);
                pos = 1082;
                return false;
            }
            {
                // The new account's feature profile is chosen in this order: enhanced, then
                // standard, then Deactivated.
                if (smartgroupReportingFeatureProfileID != 0)
                {
                    pos = 1083;
                    newuser.FeatureProfileID = smartgroupReportingFeatureProfileID;
                    pos = 1084;
                }
                else if (smartgroupQueueFeatureProfileID != 0)
                {
                    pos = 1085;
                    newuser.FeatureProfileID = smartgroupQueueFeatureProfileID;
                }
                else
                {
                    pos = 1085;
                    newuser.FeatureProfileID = smartgroupDeactivatedFeatureProfileID;
                }
            }
            pos = 1021;
            newuser.IpPbxLoginAllowed = true;
            pos = 1022;
            newuser.AutoLogin = false;
            pos = 1023;
            newuser.MobileExtensionEnabled = false;
            pos = 1024;
            newuser.SIPLoginAllowed = false;
            pos = 1025;
            newuser.WindowsLoginAllowed = false;
            pos = 1026;
            newuser.H323LoginAllowed = false;
            pos = 10260;
            newuser.Locked = false;
            pos = 10261;
            newuser.CodecG729 = true;
            pos = 1027;
            newuser.CodecT38 = false;
            pos = 1028;
            newuser.CodecTransparent = true;
            pos = 1029;
            newuser.Comment = "Automatically created VisualGroups account";
            // Adding to PrimaryCollection and calling Update creates the account; newuser.UserID
            // is read afterwards for the id that was assigned.
            userenum.PrimaryCollection.Add(newuser);
            pos = 1030;
            userenum.Update();
            pos = 1031;
            // An id of -1 after Update is treated as a clash with an existing account. The stored
            // credentials are read only to log what is on record, and result -4 makes the method
            // return false.
            if (newuser.UserID == -1)
            {
                pos = 1032;
                global_log_to_file(callingmodule, string.Format("Error creating user {0}, already existing, -1.", NamePlaceHolder), 81);
                pos = 1033;
                result = -4;
                int checkuserid = -1;
                string checkusername = string.Empty;
                string checkpassword = string.Empty;
                get_swyxuserinfo(callingmodule, ref checkuserid, ref checkusername, ref checkpassword, licenseuser);
                global_log_to_file(callingmodule, string.Format("checking swyxuserid {0}  swyxusername {1}  password ****  ", checkuserid, checkusername), 81, 4);
            }
            else
            {
                // Credentials are set in a second update because they need the id the first update
                // assigned.
                userenum.SetUserCredentials(newuser.UserID, NamePlaceHolder, password, false);
                userenum.Update();
                pos = 1034;
                userid = newuser.UserID;
                pos = 1035;
                global_log_to_file(callingmodule, string.Format("User created via CDS {0}, new userid: {1}. Before writing globalsettings.", "VG_License_user", userid), 81, 4);
                // Stores id, name and password so later calls can log in as this account; the
                // outcome of this write does not change the return value.
                write_velvodex_userinfo(callingmodule, userid, NamePlaceHolder, password, licenseuser);
                int checkuserid = -1;
                string checkusername = string.Empty;
                string checkpassword = string.Empty;
                // Reads the stored values back only to log them next to the new ones.
                get_swyxuserinfo(callingmodule, ref checkuserid, ref checkusername, ref checkpassword, licenseuser);
                global_log_to_file(callingmodule, string.Format("checking swyxuserid {0} {1} swyxusername {2} {3} password **** **** ", userid, checkuserid, NamePlaceHolder, checkusername), 81, 4);
                result = 0;
            }
        }
        catch (Exception oops)
        {

            errormessage = String.Format("Error in create_velvodex_queueuser {0}.", oops.Message);
            global_log_to_file(callingmodule, String.Format("{2} Error in create user {1}: {0}", oops.Message, NamePlaceHolder, pos), 82);
            result = -6;
        }
        global_log_to_file(callingmodule, String.Format("Returning from create_swyxuser_and_swyxpassword: {0}, licenseuser {1}.", result, licenseuser), 83, 4);
        // Any negative result, -4 or -6, becomes false.
        if (result < 0)
        {
            retval = false;
        }
        else
        {
            retval = true;
        }
        return retval;

    }

    /// <summary>
    /// Lists all feature profiles and records ids by name, case-insensitively and with or without
    /// the space: VisualGroups Standard goes to the queue id, VisualGroups Enhanced to the
    /// reporting id, Deactivated to the deactivated id. Ids not found keep their incoming values,
    /// so callers pass 0 to detect a missing profile. Returns 0, or -2 with errormessage set when
    /// listing throws.
    /// </summary>
    public static int GetSmartGroupFeatureProfileIDs_static(string callingmodule, SWConfigDataClientLib.LibManager libManager, ref int smartgroupQueueFeatureProfileID, ref int smartgroupReportingFeatureProfileID, ref int smartgroupDeactivatedFeatureProfileID, ref string errormessage)
    {

        int retval = 0;
        try
        {

            SWConfigDataClientLib.Proxies.FeatureProfiles.FeatureProfileEnum featureprofileEnum = libManager.GetFeatureProfileEnum();
            // Loads every profile, unsorted, into PrimaryCollection for the loop below.
            featureprofileEnum.ExecuteAllFilter(new SWConfigDataClientLib.Data.OrderByList());
            global_log_to_file("admin", "getting all features", 7761, 4);
            foreach (SWConfigDataClientLib.Proxies.FeatureProfiles.FeatureProfileEntry fpe in featureprofileEnum.PrimaryCollection)
            {
                // Every profile name is logged at level 4, which shows what was available when an
                // expected name is not found.
                global_log_to_file("admin", fpe.Name, 7762, 4);
                if (String.Compare(fpe.Name, "VisualGroups Standard", StringComparison.InvariantCultureIgnoreCase) == 0 ||
                    String.Compare(fpe.Name, "VisualGroupsStandard", StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    smartgroupQueueFeatureProfileID = fpe.FeatureProfileID;
                }
                if (String.Compare(fpe.Name, "VisualGroups Enhanced", StringComparison.InvariantCultureIgnoreCase) == 0 ||
                    String.Compare(fpe.Name, "VisualGroupsEnhanced", StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    smartgroupReportingFeatureProfileID = fpe.FeatureProfileID;
                }
                if (String.Compare(fpe.Name, "Deactivated", StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    smartgroupDeactivatedFeatureProfileID = fpe.FeatureProfileID;
                }

            }
            global_log_to_file("admin", "end getting all features", 7763, 4);

        }
        catch (Exception oops)
        {
            errormessage = oops.Message;
            global_log_to_file("admin", String.Format("Error in GetSmartGroupFeatureProfileIDs {0}", oops.Message), 109);
            retval = -2;
        }
        return retval;
    }
    /// <summary>
    /// Upserts three rows in svg_ta_globalsettings for the chosen account: id and name as text in
    /// settingvalue, and the password, encrypted by encrypt_password in mode 4, in settingbinvalue.
    /// Setting names carry the vgstatus prefix when licenseuser is false. Each value is a count
    /// followed by an insert or update on one connection, with no transaction, so a failure part
    /// way leaves the earlier values written. Returns false on any exception.
    /// </summary>
    private static bool write_velvodex_userinfo(string callingmodule, int swyxuserid, string swyxusername, string swyxpassword, bool licenseuser)
    {
        bool retval = true;
        string sqltext;
        String constring;
        int numberofrecords;
        try
        {
            global_log_to_file(callingmodule, String.Format("starting writing swyxuserinfo for licenseuser {0}", licenseuser), 443, 4);
            constring = get_registry_generalconnectionstring(callingmodule);
            using (SqlConnection conn = new SqlConnection(constring))
            {
                conn.Open();

                byte[] epr = new byte[512];
                // The password is encrypted before any row is touched: AES with the VGKey and
                // cds_entropy_reser if a key is stored, otherwise DPAPI with sql_entropy. The
                // argument 2 only labels error logs.
                epr = encrypt_password(callingmodule, conn, swyxpassword, 4, 2);
                {
                    if (licenseuser)
                    {
                        sqltext = "select count(*) from svg_ta_globalsettings where settingname = 'swyxuserid'";
                    }
                    else
                    {
                        sqltext = "select count(*) from svg_ta_globalsettings where settingname = 'vgstatusswyxuserid'";
                    }
                    global_log_to_file(callingmodule, sqltext, 443, 4);
                    using (SqlCommand loginCommand1 = new SqlCommand(sqltext, conn))
                    {
                        global_log_to_file(callingmodule, sqltext, 344, 4);
                        numberofrecords = (int)loginCommand1.ExecuteScalar();
                    }
                    // A count of 0 inserts the row; any other count updates every row with that
                    // setting name.
                    if (numberofrecords == 0)

                    {
                        if (licenseuser)
                        {
                            sqltext = "Insert into svg_ta_globalsettings ([settingname], [settingvalue]) values ('swyxuserid', @parvalue)";
                        }
                        else
                        {
                            sqltext = "Insert into svg_ta_globalsettings ([settingname], [settingvalue]) values ('vgstatusswyxuserid', @parvalue)";
                        }
                    }
                    else
                    {
                        if (licenseuser)
                        {
                            sqltext = "update svg_ta_globalsettings set [settingvalue] = @parvalue where  [settingname] = 'swyxuserid'";
                        }
                        else
                        {
                            sqltext = "update svg_ta_globalsettings set [settingvalue] = @parvalue where  [settingname] = 'vgstatusswyxuserid'";
                        }
                    }
                    global_log_to_file(callingmodule, sqltext, 443, 4);
                    using (SqlCommand command = new SqlCommand(sqltext, conn))
                    {
                        // The id is stored as text, and get_swyxuserinfo converts it back with
                        // Convert.ToInt32.
                        command.Parameters.AddWithValue("@parvalue", swyxuserid.ToString());
                        command.ExecuteNonQuery();
                    }
                    if (licenseuser)
                    {
                        sqltext = "select count(*) from svg_ta_globalsettings where settingname = 'swyxusername'";
                    }
                    else
                    {
                        sqltext = "select count(*) from svg_ta_globalsettings where settingname = 'vgstatusswyxusername'";
                    }
                    global_log_to_file(callingmodule, sqltext, 443, 4);
                    using (SqlCommand loginCommand1 = new SqlCommand(sqltext, conn))
                    {
                        global_log_to_file(callingmodule, sqltext, 344, 4);
                        numberofrecords = (int)loginCommand1.ExecuteScalar();
                    }
                    if (numberofrecords == 0)

                    {
                        if (licenseuser)
                        {
                            sqltext = "Insert into svg_ta_globalsettings ([settingname], [settingvalue]) values ('swyxusername', @parvalue)";
                        }
                        else
                        {
                            sqltext = "Insert into svg_ta_globalsettings ([settingname], [settingvalue]) values ('vgstatusswyxusername', @parvalue)";
                        }
                    }
                    else
                    {
                        if (licenseuser)
                        {
                            sqltext = "update svg_ta_globalsettings set [settingvalue] = @parvalue where  [settingname] = 'swyxusername'";
                        }
                        else
                        {
                            sqltext = "update svg_ta_globalsettings set [settingvalue] = @parvalue where  [settingname] = 'vgstatusswyxusername'";
                        }
                    }
                    global_log_to_file(callingmodule, sqltext, 443, 4);
                    using (SqlCommand command = new SqlCommand(sqltext, conn))
                    {
                        // A null name is stored as an empty string.
                        command.Parameters.AddWithValue("@parvalue", swyxusername ?? string.Empty);
                        command.ExecuteNonQuery();
                    }

                    if (licenseuser)
                    {
                        sqltext = "select count(*) from svg_ta_globalsettings where settingname = 'swyxpassword'";
                    }
                    else
                    {
                        sqltext = "select count(*) from svg_ta_globalsettings where settingname = 'vgstatusswyxpassword'";
                    }
                    global_log_to_file(callingmodule, sqltext, 443, 4);
                    using (SqlCommand loginCommand1 = new SqlCommand(sqltext, conn))
                    {
                        global_log_to_file(callingmodule, sqltext, 344, 4);
                        numberofrecords = (int)loginCommand1.ExecuteScalar();
                    }
                    if (numberofrecords == 0)

                    {

                        if (licenseuser)
                        {
                            sqltext = String.Format("Insert into svg_ta_globalsettings ([settingname], [settingbinvalue]) values ('swyxpassword', @parpw)");
                        }
                        else
                        {
                            sqltext = String.Format("Insert into svg_ta_globalsettings ([settingname], [settingbinvalue]) values ('vgstatusswyxpassword', @parpw)");
                        }
                    }
                    else
                    {
                        if (licenseuser)
                        {
                            sqltext = String.Format("update svg_ta_globalsettings set [settingbinvalue] = @parpw where  [settingname] = 'swyxpassword'");
                        }
                        else
                        {
                            sqltext = String.Format("update svg_ta_globalsettings set [settingbinvalue] = @parpw where  [settingname] = 'vgstatusswyxpassword'");
                        }
                    }
                    global_log_to_file(callingmodule, sqltext, 443, 4);
                    using (SqlCommand command = new SqlCommand(sqltext, conn))
                    {
                        {
                            command.CommandType = System.Data.CommandType.Text;
                            command.Parameters.AddWithValue("@parpw", epr);
                            command.ExecuteNonQuery();
                        }

                    }
                }
            }    
        }
        catch (Exception oops)
        {
            string message = string.Format("Error in setting in svg_ta_globalsettings swyxuser {0} licenseuser {1}", oops.Message, licenseuser);
            global_log_to_file(callingmodule, message, 443);
            retval = false;
        }
        return retval;
    }

    /// <summary>
    /// Reads one stored account from svg_ta_globalsettings: the id, the name and the decrypted
    /// password. All three rows must exist; if any count is 0 it returns false and leaves the ref
    /// values untouched. Values that cannot be converted, such as a non-numeric id or a NULL
    /// password, throw; the exception is logged, false is returned, and the ref values may be
    /// partly set.
    /// </summary>
    public static bool get_swyxuserinfo(string callingmodule, ref int swyxuserid, ref string swyxusername, ref string swyxpassword, bool licenseuser)
    {

        bool retval = true;
        string sqltext;
        String constring;
        int numberofrecords;
        try
        {
            constring = get_registry_generalconnectionstring(callingmodule);

            using (SqlConnection conn = new SqlConnection(constring))
            {
                conn.Open();

                // The three existence checks run in order and stop at the first missing row, so an
                // incomplete set is never partly read.
                if (licenseuser)
                {
                    sqltext = "select count(*) from svg_ta_globalsettings where settingname = 'swyxuserid'";
                }
                else
                {
                    sqltext = "select count(*) from svg_ta_globalsettings where settingname = 'vgstatusswyxuserid'";
                }
                using (SqlCommand loginCommand1 = new SqlCommand(sqltext, conn))
                {
                    global_log_to_file(callingmodule, sqltext, 344, 4);
                    numberofrecords = (int)loginCommand1.ExecuteScalar();
                }
                if (numberofrecords == 0)

                {
                    retval = false;
                }
                else
                {
                    if (licenseuser)
                    {
                        sqltext = "select count(*) from svg_ta_globalsettings where settingname = 'swyxusername'";
                    }
                    else
                    {
                        sqltext = "select count(*) from svg_ta_globalsettings where settingname = 'vgstatusswyxusername'";
                    }
                    using (SqlCommand loginCommand1 = new SqlCommand(sqltext, conn))
                    {
                        global_log_to_file(callingmodule, sqltext, 344, 4);
                        numberofrecords = (int)loginCommand1.ExecuteScalar();
                    }
                    if (numberofrecords == 0)
                    {
                        retval = false;
                    }
                    else
                    {
                        if (licenseuser)
                        {
                            sqltext = "select count(*) from svg_ta_globalsettings where settingname = 'swyxpassword'";
                        }
                        else
                        {
                            sqltext = "select count(*) from svg_ta_globalsettings where settingname = 'vgstatusswyxpassword'";
                        }
                        using (SqlCommand loginCommand1 = new SqlCommand(sqltext, conn))
                        {
                            global_log_to_file(callingmodule, sqltext, 344, 4);
                            numberofrecords = (int)loginCommand1.ExecuteScalar();
                        }
                        if (numberofrecords == 0)
                        {

                            retval = false;
                        }
                        else
                        {
                            if (licenseuser)
                            {
                                sqltext = "select settingvalue from svg_ta_globalsettings where settingname = 'swyxuserid'";
                            }
                            else
                            {
                                sqltext = "select settingvalue from svg_ta_globalsettings where settingname = 'vgstatusswyxuserid'";
                            }
                            using (SqlCommand command = new SqlCommand(sqltext, conn))
                            {
                                // settingvalue is cast to string; a NULL value arrives as DBNull,
                                // and that cast throws into the catch.
                                swyxuserid = Convert.ToInt32((string)command.ExecuteScalar());

                            }
                            if (licenseuser)
                            {
                                sqltext = "select settingvalue from svg_ta_globalsettings where settingname = 'swyxusername'";
                            }
                            else
                            {
                                sqltext = "select settingvalue from svg_ta_globalsettings where settingname = 'vgstatusswyxusername'";
                            }
                            using (SqlCommand command = new SqlCommand(sqltext, conn))
                            {
                                global_log_to_file(callingmodule, sqltext, 344, 4);
                                swyxusername = (string)command.ExecuteScalar();
                            }
                            if (licenseuser)
                            {
                                sqltext = "select settingbinvalue from svg_ta_globalsettings where settingname = 'swyxpassword'";
                            }
                            else
                            {
                                sqltext = "select settingbinvalue from svg_ta_globalsettings where settingname = 'vgstatusswyxpassword'";
                            }
                            byte[] prw;
                            using (SqlCommand command = new SqlCommand(sqltext, conn))
                            {
                                prw = (byte[])(command.ExecuteScalar());
                            }
                            // Decryption uses mode 4 to match write_velvodex_userinfo, and 11 only
                            // labels error logs. A failed decryption returns an empty string
                            // rather than throwing, so retval can be true with an empty password.
                            swyxpassword = decrypt_password(callingmodule, conn, prw, 4, 11);
                            global_log_to_file(callingmodule, String.Format("get_swyxuserinfo id {0} name {1} password {2}", swyxuserid, swyxusername, "****"), 4299, 4);


                        }

                    }
                }
            }
        }
        catch (Exception e)
        {
            string message = string.Format("Error in getting swyxinfo from  svg_ta_globalsettings {0}.", e.Message);
            global_log_to_file(callingmodule, message, 55443);
            retval = false;
        }
        return retval;
    }

    /// <summary>
    /// Installs the certificate callback and runs get_restlicenseinfo for the license account.
    /// licensesysteminfo is set to 1 before the call, so callers see 1 whenever the REST
    /// information is unavailable or reports a server type other than CloudLicensed,
    /// CloudLicensedEvaluation or Cloud.
    /// </summary>
    private static void do_mrr_sdc_check(string callingmodule, ref bool enhanced, ref int licensenumberstandard, ref int licensenumberenhanced, ref int licensesysteminfo)
    {
        string accesstoken = string.Empty;

        licensesysteminfo = 1;

        try
        {
            // Removing before adding keeps exactly one registration of the callback however often
            // these helpers run. The callback is a static ServicePointManager setting, so it
            // applies to every HTTPS request made through ServicePointManager in the process.
            ServicePointManager.ServerCertificateValidationCallback -= accept_velvodex_certificate;
            ServicePointManager.ServerCertificateValidationCallback += accept_velvodex_certificate;

            get_restlicenseinfo(callingmodule, ref accesstoken, ref enhanced, ref licensesysteminfo, ref licensenumberenhanced, ref licensenumberstandard, true);
            // Logged at level 0, so the REST outcome is always recorded when a log file can be
            // resolved.
            global_log_to_file(callingmodule, String.Format("Ending do_mrr_sdc_check enhanced {0} normal {1} enhanced status {2}", licensenumberenhanced, licensenumberstandard, enhanced), 208);


        }
        catch (Exception ex)
        {
            global_log_to_file(callingmodule, String.Format("Error in do_mrr_sdc_check {0} ", ex.Message), 502);
        }



    }

    /// <summary>
    /// Checks a user's credentials by posting them to the REST login endpoint, and returns true
    /// only for HTTP 200 or 202. With a configured domain, a name without @ gets the domain
    /// appended, and a name with @ must already carry that domain, otherwise false is returned
    /// without contacting the server. Every exception gives false, including the WebException
    /// HttpWebRequest raises for an error status such as 401.
    /// </summary>
    public static bool check_velvodex_userlogin(string callingmodule, string swyxusername, string swyxpassword)
    {
        bool retval = false;
  
        // Same single-registration pattern as in do_mrr_sdc_check, done before the try so it is in
        // place for the login request.
        ServicePointManager.ServerCertificateValidationCallback -= accept_velvodex_certificate;
        ServicePointManager.ServerCertificateValidationCallback += accept_velvodex_certificate;
      

        try
        {
            global_log_to_file(callingmodule, String.Format("Check_velvodex_userlogin: X{0}X", swyxusername), 9775, 4);
            string domain = get_registry_swyxapiuserdomain(callingmodule, false);
            if (domain.Trim().Length > 0)
            {
                if (domain_already_in_username(swyxusername))
                {
                    // A name such as U@E with domain D is rejected here, and so is U@ with nothing
                    // after the @.
                    if (username_not_in_domain(domain, swyxusername))
                    {
                        global_log_to_file(callingmodule, String.Format("Check_velvodex_userlogin: username_not_in_domain user X{0}X domain X{1}X", swyxusername, domain), 9775, 4);
                        return false;
                    }
                }
                else
                {
                    // A domain stored as @D is appended as it is, and a domain stored as D gets an
                    // @ first; either way user U becomes U@D.
                    if (domain.StartsWith("@"))
                    {
                        swyxusername = swyxusername + domain;
                    }
                    else
                    {
                        swyxusername = swyxusername + "@" + domain;
                    }
                }
            }
            global_log_to_file(callingmodule,String.Format("Check_velvodex_userlogin: after userdomaincheck X{0}X",swyxusername),9775, 4);
            string apiurl = String.Format("{0}login", get_registry_swyxapiendpoint(callingmodule));
            global_log_to_file(callingmodule, String.Format("check_velvodex_userlogin with {0}", apiurl), 772, 4);
            HttpWebRequest con = (HttpWebRequest)WebRequest.Create(apiurl);
            con.ContentType = "application/json";
            con.Method = "POST";
            using (var streamWriter = new StreamWriter(con.GetRequestStream()))
            {
                // JavaScriptSerializer produces the body and escapes quotes and backslashes in the
                // name and password.
                string s = new JavaScriptSerializer().Serialize(new { username = swyxusername, password = swyxpassword});
                streamWriter.Write(s);
                streamWriter.Flush();
                streamWriter.Close();
            }

            using (HttpWebResponse httpResponse = (HttpWebResponse)con.GetResponse())
            {
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    // The body is read to the end but not used; only the status code decides the
                    // result.
                    string result = streamReader.ReadToEnd();
               
                    streamReader.Close();
                }
                global_log_to_file(callingmodule, String.Format("Response is {0}", httpResponse.StatusCode), 773, 4);


                // Any status other than 200 or 202 that does not throw also leaves retval false.
                if (httpResponse.StatusCode == System.Net.HttpStatusCode.OK || httpResponse.StatusCode == System.Net.HttpStatusCode.Accepted)
                {
                    retval = true;
                }
            }
        }
        catch (Exception ex)
        {
            global_log_to_file(callingmodule, String.Format("Error in check_velvodex_userlogin: {0}", ex.Message), 9773);

        }
        return retval;
    }
    /// <summary>
    /// Escapes a string for placement between double quotes in hand-built JSON. Backslashes come
    /// first, then quotes: a"b\c becomes a"b\\c and then a\"b\\c. Reversing the order would double
    /// the backslash added before each quote. A null input throws.
    /// </summary>
    public static string adjust_string_for_json(string input)
    {
        string changed = input.Replace("\\", "\\\\"); //first replace \ -> \\ (escape \ so it remains \)
        changed = changed.Replace("\"", "\\\"");
        return changed;
    }

    /// <summary>
    /// Logs in with the stored account chosen by licenseuser. On HTTP 200 it returns the access
    /// token through the ref parameter and saves both tokens with source 0. Unlike
    /// check_velvodex_userlogin, the domain is appended even when the stored name already has an @.
    /// Returns 0 for success and for web errors other than a connection failure, -2 when the
    /// connection failed, and -3 for other exceptions.
    /// </summary>
    public static int get_accesstoken_by_login(string callingmodule, ref string accesstoken, bool licenseuser)
    {
        int retval = 0;
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        string apiurl = String.Format("{0}login", get_registry_swyxapiendpoint(callingmodule));
        global_log_to_file(callingmodule, String.Format("get_accesstoken_by_login with {0}", apiurl), 772, 4);


        string swyxusername = string.Empty;
        string swyxpassword = string.Empty;
        string swyxrefreshtoken = string.Empty;
        int swyxuserid = 0;
        try
        {
            // If no account is stored, the name and password stay empty and are posted as they
            // are.
            get_swyxuserinfo(callingmodule, ref swyxuserid, ref swyxusername, ref swyxpassword, licenseuser);
            global_log_to_file(callingmodule, String.Format("get_accesstoken_by_login: X{0}X", swyxusername), 9775, 4);
            string domain = get_registry_swyxapiuserdomain(callingmodule, false);
            if (domain.Trim().Length > 0)
            {
                if (domain.StartsWith("@"))
                {
                    swyxusername = swyxusername + domain;
                }
                else
                {
                    swyxusername = swyxusername + "@" + domain;
                }
            }
            global_log_to_file(callingmodule, String.Format("get_accesstoken_by_login: after userdomaincheck X{0}X", swyxusername), 9775, 4);

            HttpWebRequest con = (HttpWebRequest)WebRequest.Create(apiurl);
            con.ContentType = "application/json";
            con.Method = "POST";
            using (var streamWriter = new StreamWriter(con.GetRequestStream()))
            {
                string s = serializer.Serialize(new { username = swyxusername, password = swyxpassword });
                streamWriter.Write(s);
                streamWriter.Flush();
                streamWriter.Close();
            }


            using (HttpWebResponse httpResponse = (HttpWebResponse)con.GetResponse())
            {
                Licenseinfo licensedata;
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    string result = streamReader.ReadToEnd();
                    streamReader.Close();
                    licensedata = new JavaScriptSerializer().Deserialize<Licenseinfo>(result);
                }

                global_log_to_file(callingmodule, String.Format("Response is {0}", httpResponse.StatusCode), 773, 4);


                // Tokens are taken and saved only for HTTP 200; other 2xx statuses leave
                // accesstoken unchanged and return 0.
                if (httpResponse.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    accesstoken = licensedata.AccessToken;
                    swyxrefreshtoken = licensedata.RefreshToken;
                    save_swyxtokens_to_database(callingmodule, accesstoken, swyxrefreshtoken, 0, licenseuser);
                }
            }


        }
        catch (WebException webex)
        {
            string message = string.Format("WebException error in get_accesstoken_by_login: {0}, webstatus {1}", webex.Message, webex.Status);
            global_log_to_file(callingmodule, message, 443);
            // -2 lets get_groupinfo stop retrying at once when the server cannot be reached.
            if (webex.Status == WebExceptionStatus.ConnectFailure)
            {
                retval = -2;
            }

        }
        catch (Exception oops)
        {
            string message = string.Format("Exception error in get_accesstoken_by_login: {0}", oops.Message);
            global_log_to_file(callingmodule, message, 444);
            retval = -3;
        }
        return retval;
    }

    /// <summary>
    /// Reads the tenant license information over REST and maps it to licensesysteminfo and the
    /// counts. get_swyxversion_from_rest decides the API paths: 11 or lower uses tenants/1/...,
    /// higher uses tenant/.... The GET is retried with the usual token recovery. ServerType
    /// CloudLicensed or CloudLicensedEvaluation gives 2 from TenantFeatureLicenses; Cloud gives 3
    /// from UserAddOnFeatureLicenses, with TenantFeatureLicenses as fallback. Any other type leaves
    /// the values as passed in, and the method always returns 0.
    /// </summary>
    static int get_restlicenseinfo(string callingmodule, ref string accesstoken, ref bool enhanced, ref int licensesysteminfo, ref int licensenumberenhanced, ref int licensenumberstandard, bool licenseuser)

    {
        string model = string.Empty;
        int loglevel = 4;
        int retryint = 0;
        int swyxversion=0;
        bool giveup = false;
        
        JavaScriptSerializer js = new JavaScriptSerializer();
		System.Net.HttpStatusCode Status;
        // An empty token after this call means neither the stored token nor a login produced one,
        // and nothing else is attempted.
        get_accesstoken(callingmodule, ref accesstoken, licenseuser);
        
        //check version here
        if (accesstoken != string.Empty)
        {
            // Returns 12 when tenant/productinfo answered, 11 when only
            // serviceprovider/productinfo did, and 0 otherwise; 0 also selects the tenants/1 path.
            // The call may replace accesstoken.
            swyxversion = get_swyxversion_from_rest(callingmodule, ref accesstoken, licenseuser);
            string apiurl;
            do
            {
                if (swyxversion <= 11)
                {
                    apiurl = String.Format("{0}tenants/1/license/info", get_registry_swyxapiendpoint(callingmodule));
                }
                else
                {
                    apiurl = String.Format("{0}tenant/license/info", get_registry_swyxapiendpoint(callingmodule));
                }
                
                global_log_to_file(callingmodule, String.Format("get_restlicenseinfo {0}", apiurl), 772, 4);

                // A new request is built on every pass because an HttpWebRequest can be sent only
                // once.
                HttpWebRequest con = (HttpWebRequest)WebRequest.Create(apiurl);
                con.ContentType = "application/json";
                con.Method = "GET";
                // WebHeaderCollection.Add splits the single 'name: value' string at the colon into
                // the Authorization header.
                con.Headers.Add(string.Format("Authorization: bearer {0}", accesstoken));
                try
                {
                    using (HttpWebResponse httpResponse = (HttpWebResponse)con.GetResponse())
                    {
                        using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                        {
                            model = streamReader.ReadToEnd();
                            streamReader.Close();
                            global_log_to_file(callingmodule, model, 1001, 4);
                        }
                        Status = httpResponse.StatusCode;

                    }

                }
                catch (Exception)
                {
                    // Every failure, including timeouts and server errors, is treated as 401, so
                    // it also starts token recovery.
                    Status = HttpStatusCode.Unauthorized;
                }

                // Recovery sequence: the first failure refreshes the token, the second logs in
                // again, the third gives up. At most three GETs are sent.
                switch (Status)
                {
                    case HttpStatusCode.OK:
                    case HttpStatusCode.Accepted:
                        break;
                    default:
                        // The old token is cleared first, so a refresh or login that fails leaves
                        // an empty bearer value for the next attempt.
                        accesstoken = string.Empty;
                        
                        if (retryint == 0)
                        {
                            get_accesstoken_by_refresh(callingmodule, ref accesstoken, licenseuser);
                        }
                        if (retryint == 1)
                        {
                            get_accesstoken_by_login(callingmodule, ref accesstoken, licenseuser);
                        }
                        if (retryint > 1)
                        {
                            global_log_to_file(callingmodule, "get_restlicenseinfo serious error, not recovering in token mechanism", 555);
                            giveup = true;
                            // This break leaves only the switch; the loop ends because giveup is
                            // now true.
                            break;
                        }
                        retryint = retryint + 1;
                        break;
                }
                
            } while (!giveup && Status != HttpStatusCode.OK && Status != HttpStatusCode.Accepted);
            if (Status == HttpStatusCode.OK || Status == HttpStatusCode.Accepted)
            {
                // JavaScriptSerializer turns the body into nested dictionaries and arrays. A
                // missing key such as ServerType or TenantFeatureLicenses throws outside any try
                // here, so the exception reaches the catch in do_mrr_sdc_check.
                dynamic o = js.Deserialize<object>(model);
                string srvrtyp = o["ServerType"];
                
                global_log_to_file(callingmodule, String.Format("Environment = {0}", srvrtyp), 200, loglevel);

                // Server types are compared case-insensitively.
                if (String.Compare(srvrtyp, "CloudLicensed", true) == 0 ||
                    String.Compare(srvrtyp, "CloudLicensedEvaluation", true) == 0)
                {
                    licensesysteminfo = 2;
                    // Each license entry is a dictionary. FeatureId and Amount are matched
                    // case-insensitively, and an Amount that cannot be converted leaves 0.
                    foreach (dynamic feat in o["TenantFeatureLicenses"])
                    {
                        Dictionary<string, dynamic> o1 = feat;
                        string featureid = "";
                        int amount = 0;
                        foreach (KeyValuePair<string, dynamic> kvp in o1)
                        {
                            if (String.Compare(kvp.Key, "FeatureId", true) == 0)
                            {
                                featureid = kvp.Value;
                            }
                            if (String.Compare(kvp.Key, "Amount", true) == 0)
                            {
                                try
                                {
                                    amount = Convert.ToInt32(kvp.Value);
                                }
                                catch (Exception) { }
                            }
                        }
                        // sort out the featureid and stuff
                        if (String.Compare(featureid, "f8e55657-4c00-11d3-80bc-00105a653379", true) == 0)
                        {
                            // One feature id sets the standard count and another the enhanced
                            // count. A later entry with the same id overwrites the count rather
                            // than adding to it.
                            licensenumberstandard = amount;

                        }
                        if (String.Compare(featureid, "f8e55658-4c00-11d3-80bc-00105a653379", true) == 0)
                        {
                            licensenumberenhanced = amount;
                        }
                        // enhanced is recomputed after each entry, so it reflects the counts after
                        // the last entry. It is true only when enhanced licenses exist and
                        // standard ones do not: standard 0 and enhanced 5 give true, standard 2
                        // and enhanced 5 give false.
                        if (licensenumberenhanced > 0 && licensenumberstandard <= 0)
                        {
                            enhanced = true;
                        }
                        else
                        {
                            enhanced = false;
                        }
                    }
                    global_log_to_file(callingmodule, String.Format("{3} enhanced {0} normal {1} enhanced status {2}", licensenumberenhanced, licensenumberstandard, enhanced, srvrtyp), 208, 4);

                }
                else if (String.Compare(srvrtyp, "Cloud", true) == 0)
                {
                    // Cloud servers report VisualGroups licenses per user first, under the feature
                    // ids commented as VisualGroupsStandard and VisualGroupsEnhanced in
                    // get_licenses_glob.
                    licensesysteminfo = 3;
                    foreach (dynamic feat in o["UserAddOnFeatureLicenses"])
                    {
                        Dictionary<string, dynamic> o1 = feat;
                        string featureid = "";
                        int amount = 0;
                        foreach (KeyValuePair<string, dynamic> kvp in o1)
                        {
                            if (String.Compare(kvp.Key, "FeatureId", true) == 0)
                            {
                                featureid = kvp.Value;
                            }
                            if (String.Compare(kvp.Key, "Amount", true) == 0)
                            {
                                try
                                {
                                    amount = Convert.ToInt32(kvp.Value);
                                }
                                catch (Exception) { }
                            }
                        }
                        // sort out the featureid and stuff
                        if (String.Compare(featureid, "f8e55659-4c00-11d3-80bc-00105a653379", true) == 0)
                        {
                            // Same overwrite-per-id rule as above, with the per-user ids.
                            licensenumberstandard = amount;

                        }
                        if (String.Compare(featureid, "f8e5565a-4c00-11d3-80bc-00105a653379", true) == 0)
                        {
                            licensenumberenhanced = amount;
                        }
                        if (licensenumberenhanced > 0 && licensenumberstandard <= 0)
                        {
                            enhanced = true;
                        }
                        else
                        {
                            enhanced = false;
                        }
                    }
                    global_log_to_file(callingmodule, String.Format("Cloud enhanced {0} normal {1} enhanced status {2} after phase 1", licensenumberenhanced, licensenumberstandard, enhanced), 208, 4);

                    // Only when the per-user list gave no VisualGroups counts are the tenant-wide
                    // licenses read, with the same ids as the CloudLicensed branch.
                    if (licensenumberenhanced == 0 && licensenumberstandard == 0)
                    {
                        foreach (dynamic feat in o["TenantFeatureLicenses"])
                        {
                            Dictionary<string, dynamic> o1 = feat;
                            string featureid = "";
                            int amount = 0;
                            foreach (KeyValuePair<string, dynamic> kvp in o1)
                            {
                                if (String.Compare(kvp.Key, "FeatureId", true) == 0)
                                {
                                    featureid = kvp.Value;
                                }
                                if (String.Compare(kvp.Key, "Amount", true) == 0)
                                {
                                    try
                                    {
                                        amount = Convert.ToInt32(kvp.Value);
                                    }
                                    catch (Exception) { }
                                }
                            }
                            // sort out the featureid and stuff
                            if (String.Compare(featureid, "f8e55657-4c00-11d3-80bc-00105a653379", true) == 0)
                            {
                                licensenumberstandard = amount;

                            }
                            if (String.Compare(featureid, "f8e55658-4c00-11d3-80bc-00105a653379", true) == 0)
                            {
                                licensenumberenhanced = amount;
                            }
                            if (licensenumberenhanced > 0 && licensenumberstandard <= 0)
                            {
                                enhanced = true;
                            }
                            else
                            {
                                enhanced = false;
                            }
                        }
                    }
                    global_log_to_file(callingmodule, String.Format("Cloud enhanced {0} normal {1} enhanced status {2} after phase 2 (Flex in FenveDor).", licensenumberenhanced, licensenumberstandard, enhanced), 208, 4);

                }
             }
            else
            {
                // Logged at level 0; licensesysteminfo and the counts keep their incoming values
                // on this path.
                global_log_to_file(callingmodule, "Call to license info not succeeded", 44208);
            }
            global_log_to_file(callingmodule, String.Format("Ending do_mrr_sdc_check enhanced {0} normal {1} enhanced status {2}", licensenumberenhanced, licensenumberstandard, enhanced), 208);

        }

        return 0;
    }
    /// <summary>
    /// Exchanges the stored refresh token for new tokens. accesstoken is cleared first, so it stays
    /// empty on any failure. On HTTP 200 both new tokens replace the stored ones with source 1. The
    /// body is the refresh token as a bare JSON string literal.
    /// </summary>
    public static void get_accesstoken_by_refresh(string callingmodule, ref string accesstoken, bool licenseuser)
    {
        try
        {
            accesstoken = string.Empty;
            string apiurl = String.Format("{0}refreshtoken", get_registry_swyxapiendpoint(callingmodule));
            global_log_to_file(callingmodule, String.Format("get_accesstoken_by_refresh with {0}", apiurl), 772, 4);

            HttpWebRequest con = (HttpWebRequest)WebRequest.Create(apiurl);
            string swyxrefreshtoken = string.Empty;
            con.ContentType = "application/json";
            con.Method = "POST";
            // If no refresh token is stored, or more than one row exists, an empty literal "" is
            // sent.
            get_refreshtoken_from_database(callingmodule, ref swyxrefreshtoken, licenseuser);

            using (var streamWriter = new StreamWriter(con.GetRequestStream()))
            {
                // The token is wrapped in quotes without escaping; token abc is sent as "abc".
                string s = string.Format("\"{0}\"", swyxrefreshtoken);

                streamWriter.Write(s);
                streamWriter.Flush();
                streamWriter.Close();
            }


            using (HttpWebResponse httpResponse = (HttpWebResponse)con.GetResponse())
            {
                Licenseinfo licensedata;
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    string result = streamReader.ReadToEnd();
                    streamReader.Close();
                    licensedata = new JavaScriptSerializer().Deserialize<Licenseinfo>(result);
                }

                global_log_to_file(callingmodule, String.Format("Response is {0}", httpResponse.StatusCode), 773, 4);


                if (httpResponse.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    accesstoken = licensedata.AccessToken;
                    swyxrefreshtoken = licensedata.RefreshToken;
                    save_swyxtokens_to_database(callingmodule, accesstoken, swyxrefreshtoken, 1, licenseuser);
                }
            }
        }
        catch (Exception oops)
        {
            string message = string.Format("Error  in get_accesstoken_by_refresh:  {0}", oops.Message);
            global_log_to_file(callingmodule, message, 443);
        }
    }

    /// <summary>
    /// Fetches the tenant group list over REST with the same three-step token recovery as
    /// get_restlicenseinfo, and only logs the JSON at level 4. Returns 0 on success, -1 when
    /// recovery gave up, -2 or -3 when the re-login reported a connection failure or an exception,
    /// and -3 for other exceptions.
    /// </summary>
    public static int get_groupinfo(string callingmodule, ref string accesstoken, bool licenseuser)
    {
        int retval = -1;
        string model = string.Empty;
        
        int retryint = 0;
        int pos = 0;
        int swyxversion = 0;
        bool giveup = false;

        ServicePointManager.ServerCertificateValidationCallback -= accept_velvodex_certificate;
        ServicePointManager.ServerCertificateValidationCallback += accept_velvodex_certificate;
        // The token is loaded only when the caller passes an empty one, but
        // get_swyxversion_from_rest below calls get_accesstoken and replaces it anyway.
        if (accesstoken == string.Empty)
        {
            get_accesstoken(callingmodule, ref accesstoken, licenseuser);
        }
        try
        {
            swyxversion = get_swyxversion_from_rest(callingmodule, ref accesstoken, licenseuser);
            HttpStatusCode Status;
            do
            {
                
                pos = 1;
                string apiurl;
                if (swyxversion <= 11)
                {
                    apiurl = String.Format("{0}tenants/1/groups", get_registry_swyxapiendpoint(callingmodule));
                }
                else
                {
                    apiurl = String.Format("{0}tenant/groups", get_registry_swyxapiendpoint(callingmodule));
                }

                global_log_to_file(callingmodule, String.Format("get_groupinfo with {0}", apiurl), 772, 4);

                HttpWebRequest con = (HttpWebRequest)WebRequest.Create(apiurl);
                con.ContentType = "application/json";
                con.Method = "GET";
                con.Headers.Add(string.Format("Authorization: bearer {0}", accesstoken));
                pos = 2;
                try
                {

                    using (HttpWebResponse httpResponse = (HttpWebResponse)con.GetResponse())
                    {
                        pos = 3;
                        // The status is taken before the body is read.
                        Status = httpResponse.StatusCode;
                        pos = 4;
                        using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                        {
                            pos = 5;
                            model = streamReader.ReadToEnd();
                            streamReader.Close();
                        }
                    }
                }
                catch (Exception)
                {
                    Status = HttpStatusCode.Unauthorized;
                }
                pos = 10;

                switch (Status)
                {
                    case HttpStatusCode.OK:
                    case HttpStatusCode.Accepted:
                        break;
                    default:
                        accesstoken = string.Empty;
                        if (retryint == 0)
                        {
                            get_accesstoken_by_refresh(callingmodule, ref accesstoken, licenseuser);
                        }
                        if (retryint == 1)
                        {
                            int retl = get_accesstoken_by_login(callingmodule, ref accesstoken, licenseuser);
                            // A re-login that could not connect, or that threw, ends the method
                            // with its own code instead of a third attempt.
                            if (retl == -2 || retl == -3)
                            {
                                return retl;
                            }
                        }
                        if (retryint > 1)
                        {
                            global_log_to_file(callingmodule, "get_groupinfo serious error, not recovering in token mechanism", 555);
                            giveup = true;
                            break;
                        }
                        retryint = retryint + 1;
                        break;
                }

            } while (!giveup && Status != HttpStatusCode.OK && Status != HttpStatusCode.Accepted);
            // Only a successful status sets retval to 0; after giving up, retval stays -1.
            if (Status == HttpStatusCode.OK || Status == HttpStatusCode.Accepted)
            {
                retval = 0;
                global_log_to_file(callingmodule, String.Format("Group info {0} ", model), 208, 4);

            }
            else
            {
                global_log_to_file(callingmodule, "Call to group info not succeeded", 44208);
            }

        }
        catch (Exception oops)
        {
            string message = String.Format("Error on pos {1}  in get_groupinfo:  {0}", oops.Message, pos);
            global_log_to_file(callingmodule, message, 443);
            return -3;
        }

        return retval;
    }
    /// <summary>
    /// Stores the access and refresh tokens, encrypted in mode 3, in the settingbigbinvalue rows
    /// swyxaccess and swyxrefresh (vgstatus-prefixed for the status account), inserting or updating
    /// each. source only changes the log text: 0 means from login, anything else from refresh.
    /// Errors are logged with the last pos and swallowed, so callers cannot tell whether saving
    /// worked.
    /// </summary>
    private static void save_swyxtokens_to_database(string callingmodule, String accesstoken, string refreshtoken, int source, bool licenseuser)
    {
        long pos = 0;
        try
        {
            global_log_to_file(callingmodule,String.Format("save_swyxtokens_to_database source {0}" ,source==0?"swyxlogin":"refreshtoken"),10033, 4);
            string constring = get_registry_generalconnectionstring(callingmodule);
            string sqltext;
            using (SqlConnection conn = new SqlConnection(constring))
            {
                conn.Open();

                pos = 1;
                byte[] epr = new Byte[4096];
                pos = 2;

                pos = 3;
                // Both tokens are encrypted on the same connection before any row is written. The
                // arguments 3 and 4 only label error logs.
                epr = encrypt_password(callingmodule, conn, accesstoken,3,3);
                pos = 4;
                byte[] epr1 = new Byte[4096];
                pos = 5;

                pos = 6;
                epr1 = encrypt_password(callingmodule, conn, refreshtoken,3,4);
                pos = 7;
                int numberofrecords;
                if (licenseuser)
                {
                    sqltext = "select count(*) from svg_ta_globalsettings where settingname = 'swyxaccess'";
                }
                else
                {
                    sqltext = "select count(*) from svg_ta_globalsettings where settingname = 'vgstatusswyxaccess'";
                }
                using (SqlCommand loginCommand1 = new SqlCommand(sqltext, conn))
                {
                    global_log_to_file(callingmodule, sqltext, 344, 4);
                    numberofrecords = (int)loginCommand1.ExecuteScalar();
                }
                // Count 0 inserts the row; otherwise every row with this name is updated.
                if (numberofrecords == 0)

                {
                    if (licenseuser)
                    {
                        sqltext = String.Format("Insert into svg_ta_globalsettings ([settingname], [settingbigbinvalue]) values ('swyxaccess', @parpw)");
                    }
                    else
                    {
                        sqltext = String.Format("Insert into svg_ta_globalsettings ([settingname], [settingbigbinvalue]) values ('vgstatusswyxaccess', @parpw)");
                    }
                }
                else
                {
                    if (licenseuser)
                    {
                        sqltext = String.Format("update svg_ta_globalsettings set [settingbigbinvalue] = @parpw where  [settingname] = 'swyxaccess'");
                    }
                    else
                    {
                        sqltext = String.Format("update svg_ta_globalsettings set [settingbigbinvalue] = @parpw where  [settingname] = 'vgstatusswyxaccess'");
                    }
                }
                using (SqlCommand command = new SqlCommand(sqltext, conn))
                {
                    {
                        command.CommandType = System.Data.CommandType.Text;
                        command.Parameters.AddWithValue("@parpw", epr);
                        command.ExecuteNonQuery();
                    }

                }
                if (licenseuser)
                {
                    sqltext = "select count(*) from svg_ta_globalsettings where settingname = 'swyxrefresh'";
                }
                else
                {
                    sqltext = "select count(*) from svg_ta_globalsettings where settingname = 'vgstatusswyxrefresh'";
                }
                using (SqlCommand loginCommand1 = new SqlCommand(sqltext, conn))
                {
                    global_log_to_file(callingmodule, sqltext, 344, 4);
                    numberofrecords = (int)loginCommand1.ExecuteScalar();
                }
                if (numberofrecords == 0)

                {
                    if (licenseuser)
                    {
                        sqltext = String.Format("Insert into svg_ta_globalsettings ([settingname], [settingbigbinvalue]) values ('swyxrefresh', @parpw)");
                    }
                    else
                    {
                        sqltext = String.Format("Insert into svg_ta_globalsettings ([settingname], [settingbigbinvalue]) values ('vgstatusswyxrefresh', @parpw)");
                    }
                }
                else
                {
                    if (licenseuser)
                    {
                        sqltext = String.Format("update svg_ta_globalsettings set [settingbigbinvalue] = @parpw where  [settingname] = 'swyxrefresh'");
                    }
                    else
                    {
                        sqltext = String.Format("update svg_ta_globalsettings set [settingbigbinvalue] = @parpw where  [settingname] = 'vgstatusswyxrefresh'");
                    }
                }
                using (SqlCommand command = new SqlCommand(sqltext, conn))
                {
                    {
                        command.CommandType = System.Data.CommandType.Text;
                        command.Parameters.AddWithValue("@parpw", epr1);
                        command.ExecuteNonQuery();
                    }

                }
            }
        }
        catch (Exception oops)
        {
            string message = string.Format("Error on pos {1} in save_swyxtokens_to_database:  {0}. Licenseuser = {2}", oops.Message, pos, licenseuser);
            global_log_to_file(callingmodule,message,443);
        }


    }
    /// <summary>
    /// Returns the stored access token or, when none is stored or it cannot be read, a new one from
    /// a login with the stored account. Validity is not checked here; callers detect a stale token
    /// from a failed request and run the refresh and login steps themselves.
    /// </summary>
    public static void get_accesstoken(string callingmodule, ref string accesstoken, bool licenseuser)

    {
        accesstoken = string.Empty;
        get_accesstoken_from_database(callingmodule, ref accesstoken, licenseuser);
        if (accesstoken == string.Empty)
        {
            global_log_to_file(callingmodule, String.Format("get_accesstoken_by_login in , licenseuser = {0}", licenseuser), 10033, 4);
            get_accesstoken_by_login(callingmodule, ref accesstoken, licenseuser);
        }
        else
        {
            global_log_to_file(callingmodule, String.Format("get_accesstoken_from_database in get_accesstoken, licenseuser = {0}", licenseuser), 10033, 4);
        }
    }

    /// <summary>
    /// Reads and decrypts swyxaccess, or vgstatusswyxaccess for the status account. Without a row,
    /// accesstoken is left as passed in; a failed decryption gives an empty string. The result is
    /// true unless an exception occurred, so it does not say whether a token was found.
    /// </summary>
    public static bool get_accesstoken_from_database(string callingmodule, ref string accesstoken, bool licenseuser)

    {

        bool retval = true;
        string sqltext;
        String constring;
        int numberofrecords = 0;
        bool license_token_in_database = false;
        
        try
        {
            global_log_to_file(callingmodule, String.Format("get_accesstoken_from_database licenuser= {0}", licenseuser), 10035, 4);
            constring = get_registry_generalconnectionstring(callingmodule);

            using (SqlConnection conn = new SqlConnection(constring))
            {
                conn.Open();
                if (licenseuser)
                {
                    sqltext = "select count(*) from svg_ta_globalsettings where settingname = 'swyxaccess'";
                }
                else
                {
                    sqltext = "select count(*) from svg_ta_globalsettings where settingname = 'vgstatusswyxaccess'";
                }
                using (SqlCommand loginCommand1 = new SqlCommand(sqltext, conn))
                {
                    global_log_to_file(callingmodule, sqltext, 344, 4);
                    numberofrecords = (int)loginCommand1.ExecuteScalar();
                }
                // Any count above 0 is accepted here, while the refresh-token reader requires
                // exactly one row.
                if (numberofrecords > 0)
                {
                    license_token_in_database = true;
                }
                


                if (license_token_in_database)
                    {
                        byte[] prw = new byte[4096];
                        if (licenseuser)
                        {
                            sqltext = "select settingbigbinvalue from svg_ta_globalsettings where settingname = 'swyxaccess'";
                        }
                        else
                        {
                            sqltext = "select settingbigbinvalue from svg_ta_globalsettings where settingname = 'vgstatusswyxaccess'";
                        }
                        using (SqlCommand command = new SqlCommand(sqltext, conn))
                        {
                           
                            // A NULL column arrives as DBNull and fails this cast, which returns
                            // false through the catch.
                            prw =((byte[]) (command.ExecuteScalar()));
                          
                    }
                    // Mode 3 matches save_swyxtokens_to_database, and 12 only labels error logs.
                    accesstoken = decrypt_password(callingmodule, conn, prw, 3, 12);

                    global_log_to_file(callingmodule, String.Format("get_accesstoken_from_database succesfull, licenseuser = {0}.",licenseuser), 4299, 4);
                }
                    else
                    {
                        global_log_to_file(callingmodule, String.Format("get_accesstoken_from_database not succesfull, licenseuser = {0}.", licenseuser), 4299, 4);
                    }


                    retval = true;

                
            }
        }
        catch (Exception e)
        {
            string message = string.Format("Error in get_accesstoken_from_database from  svg_ta_globalsettings {0}, licenseuser = {1}.", e.Message, licenseuser);
            global_log_to_file(callingmodule, message, 443);
            retval = false;
        }
        return retval;
    }
    /// <summary>
    /// Reads and decrypts swyxrefresh, or vgstatusswyxrefresh, in the same way as the access-token
    /// reader. refreshtoken is left as passed in when the row is missing or duplicated.
    /// </summary>
    public static bool get_refreshtoken_from_database(string callingmodule, ref string refreshtoken, bool licenseuser)

    {

        bool retval = true;
        string sqltext;
        String constring;
        int numberofrecords = 0;
        bool license_token_in_database = false;

        try
        {
            global_log_to_file(callingmodule, String.Format("get_refreshtoken_from_database", licenseuser), 10036, 4);
            constring = get_registry_generalconnectionstring(callingmodule);

            using (SqlConnection conn = new SqlConnection(constring))
            {
                conn.Open();
                if (licenseuser)
                {
                    sqltext = "select count(*) from svg_ta_globalsettings where settingname = 'swyxrefresh'";
                }
                else
                {
                    sqltext = "select count(*) from svg_ta_globalsettings where settingname = 'vgstatusswyxrefresh'";
                }
                using (SqlCommand loginCommand1 = new SqlCommand(sqltext, conn))
                {
                    global_log_to_file(callingmodule, sqltext, 344, 4);
                    numberofrecords = (int)loginCommand1.ExecuteScalar();
                }
                // Exactly one row is required; with duplicates the refresh token is not read.
                if (numberofrecords == 1)
                {
                    license_token_in_database = true;
                }



                if (license_token_in_database)
                {
                    byte[] prw = new byte[4096];
                    if (licenseuser)
                    {
                        sqltext = "select settingbigbinvalue from svg_ta_globalsettings where settingname = 'swyxrefresh'";
                    }
                    else
                    {
                        sqltext = "select settingbigbinvalue from svg_ta_globalsettings where settingname = 'vgstatusswyxrefresh'";
                    }
                    using (SqlCommand command = new SqlCommand(sqltext, conn))
                    {

                        prw = ((byte[])(command.ExecuteScalar()));

                    }
                    // Mode 3 matches save_swyxtokens_to_database, and 13 only labels error logs.
                    refreshtoken = decrypt_password(callingmodule, conn, prw, 3, 13);

                    global_log_to_file(callingmodule, String.Format("get_refreshtoken_from_database succesfull."), 4299, 4);
                }
                else
                {
                    global_log_to_file(callingmodule, String.Format("get_refreshtoken_from_database not succesfull"), 4299);
                }


                retval = true;


            }
        }
        catch (Exception e)
        {
            string message = string.Format("Error in get_swyxtokens_from_database from  svg_ta_globalsettings {0}, licensuser = {1}.", e.Message, licenseuser);
            global_log_to_file(callingmodule, message, 443);
            retval = false;
        }
        return retval;
    }
    /// <summary>
    /// Probes which API generation answers rather than reading a number from it. Returns 12 if
    /// tenant/productinfo answers, 11 if that gives 404 and serviceprovider/productinfo answers,
    /// and 0 otherwise. The product Version is parsed into swyxversion only for the log. Its call
    /// to get_accesstoken replaces the caller's token with the stored or newly logged-in one, and
    /// any refreshed token goes back through the ref parameter.
    /// </summary>
    static int get_swyxversion_from_rest(string callingmodule, ref string accesstoken, bool userlicense)
    {
        string model = string.Empty;
        string apiurl;
        int retryint = 0;
        int retval = 0;
        int swyxversion = 0;
        int pos = 0;
        bool giveup = false;
        HttpStatusCode Status;
        JavaScriptSerializer js = new JavaScriptSerializer();
        //check version here
        get_accesstoken(callingmodule, ref accesstoken, userlicense);
        // An empty token skips both probes and returns 0, which callers treat like an older
        // server.
        if (accesstoken != string.Empty)
        {
            do
            {

                apiurl = String.Format("{0}tenant/productinfo", get_registry_swyxapiendpoint(callingmodule));

                HttpWebRequest con = (HttpWebRequest)WebRequest.Create(apiurl);
                global_log_to_file(callingmodule, String.Format("get_swyxversion_from_rest {0}", apiurl), 443, 4);

                con.ContentType = "application/json";
                con.Method = "GET";
                con.Headers.Add(string.Format("Authorization: bearer {0}", accesstoken));
                pos = 100;
                try
                {
                    pos = 101;
                    using (HttpWebResponse httpResponse = (HttpWebResponse)con.GetResponse())
                    {
                        pos = 102;
                        using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                        {
                            pos = 103;
                            model = streamReader.ReadToEnd();
                            streamReader.Close();
                            global_log_to_file(callingmodule, model, 1001, 4);
                            // Set as soon as the body is read, which happens only when GetResponse
                            // did not throw.
                            retval = 12;
                        }
                        Status = httpResponse.StatusCode;

                    }
                }
                catch (Exception ex)
                {
                    // A 404 is recognised from the exception message text; IndexOf > 0 means a
                    // message that begins with 404 would not count. Every other failure counts as
                    // 401 and starts token recovery.
                    if (ex.Message.IndexOf("404") > 0)
                    {
                        Status = HttpStatusCode.NotFound;
                    }
                    else
                    {
                        Status = HttpStatusCode.Unauthorized;
                    }
                    global_log_to_file(callingmodule, String.Format("get_swyxversion_from_rest catch  on pos {0} message {1} statuscode {2}", pos, ex.Message,Status), 443,4);
                }

                switch (Status)
                {
                    case HttpStatusCode.OK:
                    case HttpStatusCode.Accepted:
                    // NotFound ends the first loop without recovery, because it means this
                    // endpoint is absent, not that the token was refused.
                    case HttpStatusCode.NotFound:
                        break;
                    default:
                        accesstoken = string.Empty;
                        if (retryint == 0)
                        {
                            get_accesstoken_by_refresh(callingmodule, ref accesstoken, userlicense);
                        }
                        if (retryint == 1)
                        {
                            get_accesstoken_by_login(callingmodule, ref accesstoken, userlicense);
                        }
                        if (retryint > 1)
                        {
                            global_log_to_file(callingmodule, "get_swyxversion_from_rest serious error, not recovering in token mechanism", 555,4);
                            giveup = true;
                            break;
                        }
                        retryint = retryint + 1;
                        break;
                }
            } while (!giveup && Status != HttpStatusCode.OK && (Status != HttpStatusCode.Accepted && Status != HttpStatusCode.NotFound));
            // The second probe continues with the same retryint, so recovery steps already used
            // are not repeated; after one refresh in the first loop, a failure here goes straight
            // to login.
            if (Status == HttpStatusCode.NotFound)
            {
                global_log_to_file(callingmodule, "get_swyxversion_from_rest trying productinfo via serviceprovider", 443,4);
                do
                {

                    apiurl = String.Format("{0}serviceprovider/productinfo", get_registry_swyxapiendpoint(callingmodule));
                    global_log_to_file(callingmodule, String.Format("2: get_swyxversion_from_rest {0}", apiurl), 443, 4);

                    HttpWebRequest con = (HttpWebRequest)WebRequest.Create(apiurl);
                    con.ContentType = "application/json";
                    con.Method = "GET";
                    con.Headers.Add(string.Format("Authorization: bearer {0}", accesstoken));
                    try
                    {
                        using (HttpWebResponse httpResponse = (HttpWebResponse)con.GetResponse())
                        {
                            using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                            {
                                model = streamReader.ReadToEnd();
                                streamReader.Close();
                                global_log_to_file(callingmodule, model, 1001, 4);
                                // A successful answer from the service-provider endpoint marks the
                                // server as 11.
                                retval = 11;
                            }
                            Status = httpResponse.StatusCode;

                        }
                    }
                    catch (Exception)
                    {
                        Status = HttpStatusCode.Unauthorized;
                    }
                    switch (Status)
                    {
                        case HttpStatusCode.OK:
                        case HttpStatusCode.Accepted:
                        case HttpStatusCode.NotFound:
                            break;
                        default:
                            accesstoken = string.Empty;
                            if (retryint == 0)
                            {
                                get_accesstoken_by_refresh(callingmodule, ref accesstoken, userlicense);
                            }
                            if (retryint == 1)
                            {
                                get_accesstoken_by_login(callingmodule, ref accesstoken, userlicense);
                            }
                            if (retryint > 1)
                            {
                                global_log_to_file(callingmodule, "get_swyxversion_from_rest serious error, not recovering in token mechanism", 555);
                                giveup = true;
                                break;
                            }
                            retryint = retryint + 1;
                            break;
                    }
                } while (!giveup && Status != HttpStatusCode.OK && Status != HttpStatusCode.Accepted);
            }
            // For a 404 that was never followed by a successful second probe, this block is
            // skipped and retval stays 0.
            if (Status == HttpStatusCode.OK || Status == HttpStatusCode.Accepted)
            {
                try
                {
                    dynamic o = js.Deserialize<object>(model);
                    String version = o["Version"];
                    // Only the text before the first dot is parsed, so a value such as 5.4 gives
                    // 5. A value without a dot, or starting with one, leaves swyxversion at 0.
                    int idx = version.IndexOf(".");
                    if (idx > 0)
                    {
                        swyxversion = Convert.ToInt32(version.Substring(0, idx));
                    }
                }
                catch (Exception ex)
                {
                    global_log_to_file(callingmodule, String.Format("get_swyxversion_from_rest swyxversion error, json analysis: {0}", ex.Message), 555);
                }

            }
            


        }
        global_log_to_file(callingmodule, String.Format("get_swyxversion_from_rest returning  management version {0} , velvodex version - {1}", retval, swyxversion),443, 4);

        return retval;
    }
    /// <summary>
    /// Returns the registry value installationpath, or an empty string when the key or value is
    /// missing; the upload helpers use the private variant below instead.
    /// </summary>
    public static string get_registry_installationpath(string callingmodule)
    {

        string message;
        long pos = 0;
        string installationpath = string.Empty;

        try
        {
            pos = 1;
            RegistryKey local = Registry.LocalMachine;
            pos = 2;
            RegistryKey browser = local.OpenSubKey("SOFTWARE\\Velvodex\\VisualGroups", RegistryKeyPermissionCheck.ReadSubTree);
            pos = 3;
            object obj = browser.GetValue("installationpath", "");
            pos = 4;
            installationpath = obj.ToString();
            pos = 5;
            browser.Close();
            pos = 6;
            local.Close();
            pos = 7;
        }
        catch (Exception oops)
        {
            message = String.Format("Error in getting registryvalue installationpath pos {0} error {1}", pos, oops.Message);
            global_log_to_file(callingmodule, message, 1039);
            installationpath = "";
        }
        return installationpath;

    }
    /// <summary>
    /// Reads the server's licensing client id from the global configuration via LibManager,
    /// authenticating like get_licenses_glob. Returns its string form, the string form of
    /// Guid.Empty when the item is missing, or an empty string on any error.
    /// </summary>
    public static string get_serveruid(string callingmodule)
    {

        string user = string.Empty;
        string password = string.Empty;
        int uid = 0;

        try
        {

            using (SWConfigDataClientLib.LibManager libManager = new SWConfigDataClientLib.LibManager())

            {
                // Same authentication choice as in get_licenses_glob: Windows trusted unless the
                // database says otherwise, then the stored license account.
                if (check_usewindowsuser_in_cds(callingmodule))
                {
                    global_log_to_file(callingmodule, String.Format("Going to cds windowstrusted "), 30, 4);
                    libManager.AuthenticationMode = SWConfigDataClientLib.SProxyObject.AuthenticationMode.WindowsTrusted;
                }
                else
                {
                    global_log_to_file(callingmodule, String.Format("Going to cds Velvodex user "), 31, 4);
                    get_swyxuserinfo(callingmodule, ref uid, ref user, ref password, true);
                    libManager.AuthenticationMode = SWConfigDataClientLib.SProxyObject.AuthenticationMode.UsernamePassword;
                    libManager.Username = user;
                    libManager.Password = password;
                }

                libManager.WSBaseUrl = get_registry_swyxadmin("user");
                SWConfigDataClientLib.Proxies.GlobalConfig.GlobalConfigItems globalConfigService = libManager.GetGlobalConfigItems();
                // Guid.Empty is the default passed for a missing item; callers get its string form
                // rather than an empty string in that case.
                Guid uuid = globalConfigService.ReadGlobalConfigGuidItem("Server", "Licensing", "ClientID", Guid.Empty);
                return uuid.ToString();

            }

        }
        catch (Exception oops)
        {
            global_log_to_file("user", String.Format("Error in getting server unique ID {0}", oops.Message), 99);

        }
        return string.Empty;
    }
    /// <summary>
    /// Returns false only when exactly one usewindowsuser row has settingvalue '0'. No row, another
    /// value, duplicates or a database error all give true, which selects Windows trusted
    /// authentication for the configuration service.
    /// </summary>
    public static bool check_usewindowsuser_in_cds(string callingmodule)
    {
        bool retval = true;
        int pos=100;
        string sqltext;
        String constring;
        int numberofrecords;

       try
        {
  
            // general connectionstring
            constring = get_registry_generalconnectionstring(callingmodule);
            using (SqlConnection conn = new SqlConnection(constring))
            {
                conn.Open();
                sqltext = "select count(*) from svg_ta_globalsettings where settingname = 'usewindowsuser' and settingvalue = '0'";
                using (SqlCommand loginCommand1 = new SqlCommand(sqltext, conn))
                {
                    global_log_to_file(callingmodule, sqltext, 344, 4);
                    numberofrecords = (int)loginCommand1.ExecuteScalar();
                }
                // Two rows with '0' count as not configured, because only a count of exactly one
                // selects username and password authentication.
                if (numberofrecords == 1)

                {
                    retval = false;
                }
                else
                {
                    retval = true;
                }
                
            }

        }
        catch (Exception oops)
        {
            global_log_to_file(callingmodule, String.Format("Error in  check_usewindowsuser_in_cds pos {0} error {1}", pos, oops.Message), 1039);

        }
        return retval;
    }

    /// <summary>
    /// Chooses how to create the technical account. Without a user domain it is created through
    /// LibManager; with a domain, LibManager supplies the profile ids and the account is created by
    /// a REST POST. Any exception returns false.
    /// </summary>
    public static bool create_swyxuser_and_swyxpassword_choice(string callingmodule, ref int userid, string loginusername, string loginpassword, bool licenseuser)
    {
        bool retval = false;
        int pos = 10;
        try
        {
            if (get_registry_swyxapiuserdomain(callingmodule, true) == string.Empty)
            {
                pos = 11;
                global_log_to_file("admin", "create_swyxuser_and_swyxpassword", 4156, 4);
                pos = 12;
                retval = create_swyxuser_and_swyxpassword(callingmodule, ref userid, loginusername, loginpassword, licenseuser);
                pos = 13;
            }
            else
            {
                pos = 21;
                global_log_to_file("admin", "create_swyxuser_and_swyxpassword_for_fenvedor_with_rest", 4156, 4);
                pos = 22;
                retval = create_swyxuser_and_swyxpassword_for_fenvedor_with_rest(callingmodule, ref userid, loginusername, loginpassword, licenseuser);
                pos = 23;
            }

        }
        catch (Exception ex)
        {
            global_log_to_file("admin", string.Format("create_swyxuser_and_swyxpassword_choice (at pos {0}): error {1}", pos, ex.Message), 41526);

        }
        return retval;

    }

    /// <summary>
    /// Logs in with the credentials the caller passes, not the stored ones, and returns the access
    /// token through the out parameter without saving anything. The domain is appended only when
    /// the name has no @. Returns 0, -2 for a connection failure, and -3 for other exceptions; an
    /// HTTP error status other than a connection failure returns 0 with an empty token.
    /// </summary>
    private static int get_accesstoken_for_fenvedor_and_onetimeuse(string callingmodule, string loginusername, string loginpassword, out string accesstoken)

    {
        accesstoken = string.Empty;
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        string apiurl = String.Format("{0}login", get_registry_swyxapiendpoint(callingmodule));
        global_log_to_file(callingmodule, String.Format("get_accesstoken_for_fenvedor_and_onetimeuse: {0}", apiurl), 772, 4);


        string swyxusername = loginusername;
        string swyxpassword = loginpassword;
        int retval = 0;
        try
        {
            global_log_to_file(callingmodule, String.Format("get_accesstoken_for_fenvedor_and_onetimeuse: X{0}X", swyxusername), 9775, 4);
            string domain = get_registry_swyxapiuserdomain(callingmodule, false);
            // A name that already contains @ is sent unchanged, so a fully qualified admin login
            // is not doubled.
            if (domain.Trim().Length > 0 && swyxusername.IndexOf("@") < 0)
            {
                if (domain.StartsWith("@"))
                {
                    swyxusername = swyxusername + domain;
                }
                else
                {
                    swyxusername = swyxusername + "@" + domain;
                }
            }
            global_log_to_file(callingmodule, String.Format("get_accesstoken_for_fenvedor_and_onetimeuse: after userdomaincheck X{0}X", swyxusername), 9775, 4);

            HttpWebRequest con = (HttpWebRequest)WebRequest.Create(apiurl);
            con.ContentType = "application/json";
            con.Method = "POST";
            using (var streamWriter = new StreamWriter(con.GetRequestStream()))
            {
                string s = serializer.Serialize(new { username = swyxusername, password = swyxpassword });
                streamWriter.Write(s);
                streamWriter.Flush();
                streamWriter.Close();
            }


            using (HttpWebResponse httpResponse = (HttpWebResponse)con.GetResponse())
            {
                Licenseinfo licensedata;
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    string result = streamReader.ReadToEnd();
                    streamReader.Close();
                    licensedata = new JavaScriptSerializer().Deserialize<Licenseinfo>(result);
                }

                global_log_to_file(callingmodule, String.Format("get_accesstoken_for_fenvedor_and_onetimeuse: Response is {0}", httpResponse.StatusCode), 773, 4);


                if (httpResponse.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    accesstoken = licensedata.AccessToken;
                }
            }


        }
        catch (WebException webex)
        {
            string message = string.Format("WebException error in get_accesstoken_for_fenvedor_and_onetimeuse: {0}, webstatus {1}", webex.Message, webex.Status);
            global_log_to_file(callingmodule, message, 443);
            if (webex.Status == WebExceptionStatus.ConnectFailure)
            {
                retval = -2;
            }

        }
        catch (Exception oops)
        {
            string message = string.Format("Exception error in get_accesstoken_for_fenvedor_and_onetimeuse: {0}", oops.Message);
            global_log_to_file(callingmodule, message, 444);
            retval = -3;
        }
        return retval;
    }

    /// <summary>
    /// Masks the password line in the hand-built user JSON before it is logged. It looks for the
    /// exact text "Password": and replaces everything up to and including the next newline.
    /// '"Password":"p",\n"Change...' becomes '"Password": "******",\n"Change...'. Input without the
    /// key or without a newline after it comes back unchanged.
    /// </summary>
    private static string filteroutpassword(string jsonstring)
    {
        int pos= jsonstring.IndexOf("\"Password\":");
        int eoline = -1;
        if (pos >= 0)
        {
            eoline = jsonstring.IndexOf("\n", pos);
        }
        if (pos >= 0 && eoline >=0)
        {
            return (jsonstring.Substring(0, pos) + "\"Password\": \"******\",\n" + jsonstring.Substring(eoline + 1));
        }
        else
        {
            return jsonstring;
        }
    }

    /// <summary>
    /// Creates the technical account over REST for systems with a user domain. LibManager, logged
    /// in with the caller's admin credentials, supplies the admin profile, default location,
    /// calling rights profile and the Deactivated feature profile. Then a one-time token from the
    /// same credentials authorises a POST of the user JSON. On HTTP 201 the body is the new id, and
    /// id, name and password are stored via write_velvodex_userinfo. Exceptions are not caught here
    /// and reach the caller.
    /// </summary>
    private static bool create_swyxuser_and_swyxpassword_for_fenvedor_with_rest(string callingmodule, ref int userid, string loginusername, string loginpassword, bool licenseuser)
    {

        int retval = 0;
        string errormessage = string.Empty;
        string NamePlaceHolder = "VG_License_user";
        JavaScriptSerializer serializer = new JavaScriptSerializer();

        int adminprofileid = 0;
        int adminprofiletype = 0;
        int locationid = 0;
        int fetureprofileid = 0;
        int callrightsid = 0;
        string passwordformat = "{0}Tr#LM{2}765!@!_{1}_ABg";

        // A license-account password is generated first and replaced with one from the second
        // pattern for the status account.
        string password = String.Format(passwordformat, get_random_number(), get_random_number(), get_random_number());
        if (!licenseuser)
        {
            NamePlaceHolder = "VG_Status_user";
            string passwordformat2 = "RyU{0}Qr#LYY{2}665!@!_{1}_ccH";
            password = String.Format(passwordformat2, get_random_number(), get_random_number(), get_random_number());
        }

        SWConfigDataClientLib.LibManager libManager = new SWConfigDataClientLib.LibManager();

        try
        {


            userid = 0;
            libManager.AuthenticationMode = SWConfigDataClientLib.SProxyObject.AuthenticationMode.UsernamePassword;
            libManager.WSBaseUrl = get_registry_swyxadmin("admin");

            libManager.Username = loginusername;
            libManager.Password = loginpassword;
            SWConfigDataClientLib.Proxies.Admin.AdminProfilePrimaryCollection apc = libManager.GetAdminFacade().GetAdminProfilesView();

            // The status account first looks for IpPbxUser or none. The license account, and a
            // status account when neither exists, fall through to the administrator search below.
            if (!licenseuser)
            {
                foreach (SWConfigDataClientLib.Proxies.Admin.AdminProfileEntry ape in apc)
                {
                    if (String.Compare(ape.Name, "IpPbxUser", StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        adminprofileid = ape.AdminProfileID;
                        break;
                    }
                    if ((adminprofileid == 0) && String.Compare(ape.Name, "none", StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        adminprofileid = ape.AdminProfileID;
                    }
                }
            }

            // Here Customer Administrator is kept unless User Administrator appears, which also
            // ends the loop. adminprofiletype only feeds the log text.
            if (adminprofileid == 0)
            {
                foreach (SWConfigDataClientLib.Proxies.Admin.AdminProfileEntry ape in apc)
                {
                    if (String.Compare(ape.Name, "Customer Administrator", StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        adminprofileid = ape.AdminProfileID;
                        adminprofiletype = 1;
                    }
                    if (String.Compare(ape.Name, "User Administrator", StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        adminprofileid = ape.AdminProfileID;
                        adminprofiletype = 2;
                        break;
                    }

                }
            }

            SWConfigDataClientLib.Proxies.GlobalConfig.GlobalConfigItems mainconfig = libManager.GetGlobalConfigItems();

            locationid = mainconfig.DefautLocationID;
            // -1 is the default when the AllCallsId item is missing.
            callrightsid = mainconfig.ReadGlobalConfigIntItem("Setup", "AccessProfile", "AllCallsId", -1);




            int smartgroupQueueFeatureProfileID = 0;

            int smartgroupReportingFeatureProfileID = 0;

            int smartgroupDeactivatedFeatureProfileID = 0;

            if (GetSmartGroupFeatureProfileIDs_static(callingmodule, libManager, ref smartgroupQueueFeatureProfileID, ref smartgroupReportingFeatureProfileID, ref smartgroupDeactivatedFeatureProfileID, ref errormessage) < 0)
            {
                global_log_to_file(callingmodule, string.Format("GetSmartGroupFeatureProfileIDs from  create_swyxuser_and_swyxpassword_for_fenvedor_with_rest for name {0} returned {1}", "VG_License_user", errormessage), 72);
                return false;
            }

            // Unlike the LibManager path, an account created over REST always gets the Deactivated
            // feature profile.
            fetureprofileid = smartgroupDeactivatedFeatureProfileID;


            if (fetureprofileid == 0)
            {

                global_log_to_file(callingmodule, string.Format("GetSmartGroupFeatureProfileIDs from  create_swyxuser_and_swyxpassword_for_fenvedor_with_rest for name {0} could not find \"Deactivated\" featureprofile ", "VG_License_user"), 72);
                return false;
            }

        }
        finally
        {
            // The finally block disposes the LibManager on the early returns and on exceptions,
            // before any REST call is made.
            if (libManager != null)
            {
                ((IDisposable)libManager).Dispose();
            }
        }
        global_log_to_file(callingmodule, String.Format("create_swyxuser_and_swyxpassword_for_fenvedor_with_rest with following id values: LocationID {0} adminProfileID {1} ({2})  CallingRightsProfileId {3} FeatureProfileID {4}",
            locationid, adminprofileid, adminprofiletype==2? "User Administrator" : (adminprofiletype == 1 ? "Customer Administrator" : "Not found"), callrightsid, fetureprofileid),9000,4);

        // Same single-registration pattern as in do_mrr_sdc_check.
        ServicePointManager.ServerCertificateValidationCallback -= accept_velvodex_certificate;
        ServicePointManager.ServerCertificateValidationCallback += accept_velvodex_certificate;
        string accesstoken;



        get_accesstoken_for_fenvedor_and_onetimeuse(callingmodule, loginusername, loginpassword, out accesstoken);
        // Without a token no POST is sent and userid stays 0.
        if (accesstoken != string.Empty)
        {
            string apiurl = string.Empty;

            // When reached from create_swyxuser_and_swyxpassword_choice a domain is set, so the
            // tenant/users path is taken.
            if (get_registry_swyxapiuserdomain(callingmodule, false) != string.Empty)
            {
                apiurl = String.Format("{0}tenant/users", get_registry_swyxapiendpoint(callingmodule));
            }
            else
            {
                apiurl = String.Format("{0}tenants/1/users", get_registry_swyxapiendpoint(callingmodule));
            }
            
            global_log_to_file(callingmodule, String.Format("Going to restservice via {0}",apiurl), 37777, 4);

            HttpWebRequest con = (HttpWebRequest)WebRequest.Create(apiurl);
            string result = string.Empty;
            con.ContentType = "application/json";
            con.Method = "POST";
            con.Headers.Add(string.Format("Authorization: bearer {0}", accesstoken));
            using (var streamWriter = new StreamWriter(con.GetRequestStream()))
            {
                // The JSON is built by hand and values go in as they are, without
                // adjust_string_for_json; the fixed names and generated passwords contain no quote
                // or backslash.
                string s = " ";
                s = s + "{\n";
                s = s + string.Format("\"LocationId\":{0},\n", locationid);
                s = s + string.Format("\"CallingRightsId\":{0},\n", callrightsid);
                s = s + string.Format(" \"FeatureProfileId\":{0},\n", fetureprofileid);
                s = s + string.Format("\"AdminProfileId\":{0},\n", adminprofileid);
                s = s + string.Format("\"Name\":\"{0}\",\n", NamePlaceHolder);
                s = s + string.Format("\"Comment\":\"Automatically created VisualGroups account\",\n");
                s = s + "\"InternalNumber\":null,\n";
                s = s + "\"PublicNumber\":null,\n";
                s = s + "\"Email\":null,\n";
                // A doubled brace in a format string produces one literal brace.
                s = s + string.Format("\"IpPbxLoginCredentials\":{{\n");
                s = s + string.Format("\"WindowsLoginAllowed\":false,\n");
                s = s + string.Format("\"IpPbxLoginAllowed\":true,\n");
                s = s + string.Format("\"Login\":\"{0}\",\n", NamePlaceHolder);
                s = s + string.Format("\"Password\":\"{0}\",\n", password);
                s = s + "\"ChangePasswordOnFirstLogin\":false\n";
                s = s + "},\n";
                s = s + "\"AddCertifiedPhone\":false,\n";
                s = s + "\"Enabled\":true,\n";
                s = s + "\"IsLocked\":false,\n";
                s = s + "\"TemplateUserId\":0,\n";
                s = s + "\"HideInternalNumber\":true,\n";
                s = s + "\"SendWelcomeEmail\":false\n";
                s = s + string.Format("}}\n");
                // Only the masked copy is logged; filteroutpassword needs the Password line to end
                // with a newline, as written here.
                global_log_to_file(callingmodule, filteroutpassword(s), 7777, 4);
                global_log_to_file(callingmodule, "after json", 7777, 4);
                streamWriter.Write(s);
                streamWriter.Flush();
                streamWriter.Close();
            }

            using (HttpWebResponse httpResponse = (HttpWebResponse)con.GetResponse())
            {
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    result = streamReader.ReadToEnd();
                    streamReader.Close();
                }
                global_log_to_file(callingmodule, String.Format("Response is {0} and json = {1}", httpResponse.StatusCode, result), 773, 4);

                if (httpResponse.StatusCode == System.Net.HttpStatusCode.Created)
                {
                    retval = 0;
                    // The 201 body must be the bare numeric id; any other body makes
                    // Convert.ToInt32 throw out of this method.
                    userid = Convert.ToInt32(result);
                    write_velvodex_userinfo(callingmodule, userid, NamePlaceHolder, password, licenseuser);
                }
                else
                {
                    retval = -4;
                }

            }

        }
        global_log_to_file(callingmodule, String.Format("Returning from create_velvodex_queueuser: {0}", retval), 83, 4);

        if (retval < 0)
        {
            return false;
        }
        else
        {
            return true;
        }

    }
    /// <summary>
    /// Uploads the scripting files from &lt;installationpath&gt;\Ecr for curuserid through the
    /// given LibManager. With updatescriptversion only ruleVisualgroups.rse and
    /// ruleVisualgroups.vbs are sent, otherwise every file in the folder. Subfolders are not
    /// searched. Returns 0, or -3 with errormessage set when any step throws; files uploaded before
    /// the failure stay uploaded.
    /// </summary>
    public static int uploadfiles_static(SWConfigDataClientLib.LibManager libManager, int curuserid, ref string errormessage, bool updatescriptversion)
    {
        int retval = 0;
        int pos;
        string installationpath = string.Empty;


        try
        {

            installationpath = get_registry_installationpath_static();
            VGglobal.global_log_to_file("admin", String.Format("Upload files from map: {0}", installationpath), 76, 4);

            if (installationpath.Length > 0)
            {
                // With or without a trailing backslash the folder ends up as <path>\Ecr; C:\VG\
                // and C:\VG both give C:\VG\Ecr.
                if (installationpath.EndsWith(@"\"))
                {
                    installationpath = installationpath + @"Ecr";
                }
                else
                {
                    installationpath = installationpath + @"\Ecr";
                }
                VGglobal.global_log_to_file("admin", String.Format("Upload files from installation map: {0}", installationpath), 77, 4);
                SWConfigDataClientLib.Proxies.Files.FilesFacade test = libManager.GetFilesFacade();
                foreach (string fullname in Directory.EnumerateFiles(installationpath))
                {
                    VGglobal.global_log_to_file("admin", String.Format("Trying to upload file {0}", fullname), 78, 4);
                   
                    // pos is the start of the file name after the last backslash; for
                    // C:\VG\Ecr\a.vbs it is 10.
                    pos = fullname.LastIndexOf(@"\") + 1;
                    // The name comparison is case-insensitive, so RULEVISUALGROUPS.VBS also counts
                    // as a script update.
                    if (!updatescriptversion || String.Compare(fullname.Substring(pos), "ruleVisualgroups.rse", true) == 0 ||
                        String.Compare(fullname.Substring(pos), "ruleVisualgroups.vbs", true) == 0)
                    {
                        VGglobal.global_log_to_file("admin", String.Format("Actually trying to upload file {0}", fullname), 78, 4);
                        byte[] epr = File.ReadAllBytes(fullname);
                        test.AddIpPbxFile(fullname.Substring(pos), SWConfigDataClientLib.Proxies.Files.FileScope.IpPbx,
                            SWConfigDataClientLib.Proxies.Files.PreDefinedFileCategory.Scripting, curuserid,
                            false, false, "scripting file", false, false, "", epr, true);
                    }
                }
            }


        }
        catch (Exception oops)
        {
            errormessage = String.Format("Error in uploadfiles: {0}.", oops.Message);
            global_log_to_file("admin", errormessage, 79);
            retval = -3;
        }
        return retval;

    }
    /// <summary>
    /// Same lookup as get_registry_installationpath, logging under admin. Returns an empty string
    /// on failure, which makes the upload helpers skip their work and return 0.
    /// </summary>
    private static string get_registry_installationpath_static()
    {

        string message;
        string installationpath = string.Empty;

        try
        {
            RegistryKey local = Registry.LocalMachine;
            RegistryKey browser = local.OpenSubKey("SOFTWARE\\Velvodex\\VisualGroups", RegistryKeyPermissionCheck.ReadSubTree);
            object obj = browser.GetValue("installationpath", string.Empty);
            installationpath = obj.ToString();
            browser.Close();
            local.Close();
        }
        catch (Exception oops)
        {
            message = String.Format("Error in getting registryvalue installationpath error {0}", oops.Message);
            global_log_to_file("admin", message, 1039);
        }
        return installationpath;
    }

    /// <summary>
    /// Uploads every file in &lt;installationpath&gt;\Soundfiles as sound files for userid. Skipped
    /// entirely, returning 0, when updatescriptversion is true. With a null libManager it builds
    /// one from the admin credentials in the current web session, so that branch needs an
    /// HttpContext with a session; without one it throws into the catch and returns -3.
    /// </summary>
    public static int uploadsoundfiles_static(SWConfigDataClientLib.LibManager libManager, int userid, bool updatescriptversion)
    {
        int retval = 0;
        int pos;
        string errormessage = string.Empty;
        string installationpath = string.Empty;


        if (updatescriptversion)
        {
            return retval;
        }
        try
        {

            installationpath = get_registry_installationpath_static();
            if (installationpath.Length > 0)
            {
                if (installationpath.EndsWith(@"\"))
                {
                    installationpath = installationpath + @"Soundfiles";
                }
                else
                {
                    installationpath = installationpath + @"\Soundfiles";
                }

                if (libManager == null)
                {
                    libManager = new SWConfigDataClientLib.LibManager();
                    libManager.AuthenticationMode = SWConfigDataClientLib.SProxyObject.AuthenticationMode.UsernamePassword;
                    libManager.WSBaseUrl = get_registry_swyxadmin("admin");

                    // Session values are converted with Convert.ToString, so a missing entry
                    // becomes an empty string rather than null.
                    libManager.Username = Convert.ToString(System.Web.HttpContext.Current.Session["username"]);
                    libManager.Password = Convert.ToString(System.Web.HttpContext.Current.Session["password"]);
                }
                SWConfigDataClientLib.Proxies.Files.FilesFacade test = libManager.GetFilesFacade();
                foreach (string fullname in Directory.EnumerateFiles(installationpath))
                {
                    pos = fullname.LastIndexOf(@"\") + 1;

                    byte[] epr = File.ReadAllBytes(fullname);
                    test.AddIpPbxFile(fullname.Substring(pos), SWConfigDataClientLib.Proxies.Files.FileScope.IpPbx,
                                                SWConfigDataClientLib.Proxies.Files.PreDefinedFileCategory.Sound, userid,
                                                true, false, "soundfile", false, false, "", epr, true);

               }
            }


        }
        catch (Exception oops)
        {
            errormessage = String.Format("Error in uploading soundfiles: {0}.", oops.Message);
            global_log_to_file("admin", errormessage, 5521);
            retval = -3;
        }
        return retval;

    }    
    /// <summary>
    /// Returns the numeric ProfileId of the REST feature profile whose GlobalId equals
    /// tmpfeatureuuid, compared case-insensitively; every profile is logged at level 4. Returns 0
    /// when nothing matches or the request fails, since all exceptions are swallowed and the token
    /// is not renewed. With several matches the last one wins.
    /// </summary>
    public static int get_featureprofileid(string callingmodule, string tmpfeatureuuid, string accesstoken)
    {
        int retval = 0;
        string apiurl;
        string model = string.Empty;
        HttpWebRequest con;
        HttpStatusCode Status;
        JavaScriptSerializer js = new JavaScriptSerializer();
        if (get_registry_swyxapiuserdomain(callingmodule, false) != string.Empty)
        {
            apiurl = String.Format("{0}tenant/featureprofiles", get_registry_swyxapiendpoint(callingmodule));
        }
        else
        {
            apiurl = String.Format("{0}tenants/1/featureprofiles", get_registry_swyxapiendpoint(callingmodule));
        }
        con = (HttpWebRequest)WebRequest.Create(apiurl);
        con.ContentType = "application/json";
        con.Method = "GET";
        con.Headers.Add(string.Format("Authorization: bearer {0}", accesstoken));
        try
        {
            using (HttpWebResponse httpResponse = (HttpWebResponse)con.GetResponse())
            {
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    model = streamReader.ReadToEnd();
                    streamReader.Close();
                    global_log_to_file(callingmodule, model, 1001, 4);
                }
                Status = httpResponse.StatusCode;

            }

            if (Status == HttpStatusCode.OK || Status == HttpStatusCode.Accepted)
            {
                dynamic o = js.Deserialize<object>(model);
                // The response is a JSON array; each element is read as a dictionary of its
                // properties.
                foreach (dynamic test1 in o)
                {

                    int featurelevel = 0;
                    string profilename = String.Empty;
                    string globalid = String.Empty;
                    Dictionary<string, dynamic> o1 = test1;
                    foreach (KeyValuePair<string, dynamic> kvp in o1)
                    {
                        if (String.Compare(kvp.Key, "GlobalId", true) == 0)
                        {
                            globalid = kvp.Value;
                        }
                        if (String.Compare(kvp.Key, "Name", true) == 0)
                        {
                            profilename = kvp.Value;
                        }
                        if (String.Compare(kvp.Key, "ProfileId", true) == 0)
                        {
                            try
                            {
                                // A ProfileId that cannot be converted leaves featurelevel at 0,
                                // which callers treat as no profile.
                                featurelevel = Convert.ToInt32(kvp.Value);

                            }
                            catch (Exception) { }
                        }
                    }
                    if (String.Compare(globalid, tmpfeatureuuid, true) == 0)
                    {
                        global_log_to_file(callingmodule, string.Format("Selected: name {0} profileid {1}  globalid {2} xmlglobalid {3}", profilename, featurelevel, globalid,tmpfeatureuuid), 85, 4);
                        retval = featurelevel;
                    }
                    else
                    {
                        global_log_to_file(callingmodule, string.Format("name {0} profileid {1}  globalid {2} xmlglobalid {3}", profilename, featurelevel, globalid, tmpfeatureuuid), 85, 4);
                    }
                }
            }

        }
        catch (Exception)
        {
            Status = HttpStatusCode.Unauthorized;
        }
        return retval;

    }
    /// <summary>
    /// Creates a queue account named queuename over REST, using a one-time token from the admin
    /// credentials and, when the registry names one, the matching feature profile. For normalqueue
    /// it then uploads the Ecr scripts and sound files to the new account through LibManager. The
    /// value returned is pos: 0 after HTTP 201 with curuserid set, -4 for another status, and -6
    /// after an exception. retval only marks progress in the error log.
    /// </summary>
    public static int create_velvodex_queueuser_via_restapi_static(string callingmodule, string queuename, ref string errormessage, ref int curuserid, string loginusername, string loginpassword, bool normalqueue)
    {
        int retval = 1000;
        int pos = 0;
        string result;
        int adminProfileID = 0;
        string s;
        string accesstoken = string.Empty;
        int LocationId = 0;
        int CallingRightsProfileId = 0;
        string NamePlaceHolder = "VG_License_user";


        try
        {
            // Reads the default admin profile, location and calling rights through LibManager;
            // they are logged before the REST call.
            using (SWConfigDataClientLib.LibManager libManager = new SWConfigDataClientLib.LibManager())
            {

                curuserid = 0;
                libManager.AuthenticationMode = SWConfigDataClientLib.SProxyObject.AuthenticationMode.UsernamePassword;
                libManager.WSBaseUrl = get_registry_swyxadmin("admin");
                libManager.Username = loginusername;
                libManager.Password = loginpassword;
                SWConfigDataClientLib.Proxies.GlobalConfig.GlobalConfigItems mainconfig = libManager.GetGlobalConfigItems();
                adminProfileID = mainconfig.DefaultAdminProfileID;
                LocationId = mainconfig.DefautLocationID;
                CallingRightsProfileId = mainconfig.ReadGlobalConfigIntItem("Setup", "AccessProfile", "AllCallsId", -1);
            }
            global_log_to_file(callingmodule, String.Format("create_velvodex_queueuser_via_restapi_static with following id values: LocationID {0} adminProfileID {1} ({2})  CallingRightsProfileId {3}",
            LocationId, adminProfileID, "Default adminid from globalconfigitems", CallingRightsProfileId), 9000, 4);


            ServicePointManager.ServerCertificateValidationCallback -= accept_velvodex_certificate;
            ServicePointManager.ServerCertificateValidationCallback += accept_velvodex_certificate;

            get_accesstoken_for_fenvedor_and_onetimeuse(callingmodule, loginusername, loginpassword, out accesstoken);
            if (accesstoken != string.Empty)
            {
                string tmpfeatureuuid = get_registry_swyxonfeatureprofileuuid(callingmodule);
                int featureprofileid = 0;
                if (tmpfeatureuuid != string.Empty)
                {
                    // Without a configured GUID, or without a match, featureprofileid stays 0 and
                    // the field is left out of the JSON.
                    featureprofileid = get_featureprofileid(callingmodule, tmpfeatureuuid, accesstoken);
                }

                string apiurl = string.Empty;

                if (get_registry_swyxapiuserdomain(callingmodule, false) != string.Empty)
                {
                    apiurl = String.Format("{0}tenant/users", get_registry_swyxapiendpoint(callingmodule));
                }
                else
                {
                    apiurl = String.Format("{0}tenants/1/users", get_registry_swyxapiendpoint(callingmodule));
                }

                global_log_to_file(callingmodule, String.Format("Going to restservice via {0}", apiurl), 27777, 4);

                HttpWebRequest con = (HttpWebRequest)WebRequest.Create(apiurl);
                con.ContentType = "application/json";
                con.Method = "POST";
                con.Headers.Add(string.Format("Authorization: bearer {0}", accesstoken));
                using (var streamWriter = new StreamWriter(con.GetRequestStream()))
                {
                    s = " ";
                    s = s + "{\n";
                    s = s + string.Format("\"Name\":\"{0}\",\n", queuename);
                    s = s + string.Format("\"Comment\":\"VG Queue\",\n");
                    if (featureprofileid != 0)
                    {
                        s = s + string.Format("\"FeatureProfileId\":{0},\n", featureprofileid);
                    }
                    // ShortName comes last without a trailing comma, so the JSON stays valid
                    // whether or not FeatureProfileId was written.
                    s = s + string.Format("\"ShortName\":\"visgroup\"\n");
                    s = s + string.Format("}}\n");
                    global_log_to_file(callingmodule, s, 7777, 4);
                    global_log_to_file(callingmodule, "after json", 7777, 4);
                    streamWriter.Write(s);
                    streamWriter.Flush();
                    streamWriter.Close();
                }


                using (HttpWebResponse httpResponse = (HttpWebResponse)con.GetResponse())
                {
                    using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        result = streamReader.ReadToEnd();
                        streamReader.Close();
                    }
                    global_log_to_file(callingmodule, String.Format("Response is {0} and json = {1}", httpResponse.StatusCode, result), 773, 4);

                    if (httpResponse.StatusCode == System.Net.HttpStatusCode.Created)
                    {
                        // The 201 body must be the bare numeric id; any other body throws and
                        // gives -6.
                        curuserid = Convert.ToInt32(result);
                        if (normalqueue)
                        {
                            // A second LibManager with the same admin credentials serves the
                            // uploads once the account exists.
                            using (SWConfigDataClientLib.LibManager test = new SWConfigDataClientLib.LibManager())
                            {
                                test.AuthenticationMode = SWConfigDataClientLib.SProxyObject.AuthenticationMode.UsernamePassword;
                                test.WSBaseUrl = get_registry_swyxadmin("admin");
                                test.Username = loginusername;
                                test.Password = loginpassword;
                                pos = uploadfiles_static(test, curuserid, ref  errormessage, false);
                                retval = 1037;
                                pos = uploadsoundfiles_static(test, curuserid, false);

                            }
                        }

                        // pos is reset to 0 here, so upload results do not change the return
                        // value.
                        pos = 0;
                    }
                    else
                    {
                        pos = -4;
                    }

                }

            }
            global_log_to_file(callingmodule, String.Format("Returning from create_velvodex_queueuser_via_restapi_static: {0}", pos), 83, 4);

        }
        catch (Exception oops)
        {

            errormessage = String.Format("Error in create_velvodex_queueuser {0}.", oops.Message);
            global_log_to_file(callingmodule, String.Format("{2} Error in create_velvodex_queueuser_via_restapi_static {1}: {0}", oops.Message, NamePlaceHolder, retval), 82);
            pos = -6;
        }
        return pos;


    }

    /// <summary>
    /// True when the part after the first @ is empty or differs from domain, compared
    /// case-insensitively; false when there is no @. With domain D: U@D gives false, U@E true, U@
    /// true.
    /// </summary>
    private static bool username_not_in_domain(string domain, string username)
    {
        int pos = username.IndexOf("@");
        if (pos < 0)
        {
            return false;
        }
        if (pos == username.Length - 1)
        {
            return true;
        }
        if (String.Compare(domain, username.Substring(pos + 1), true) != 0)
        {
            return true;
        }
        return false;

    }
    /// <summary>
    /// True for any name containing an @, whatever follows it.
    /// </summary>
    private static bool domain_already_in_username(string username)
    {
        if (username.IndexOf("@") >= 0)
        {
            return true;
        }
        return false;
    }
    /// <summary>
    /// Adds or removes swyxuserid in every group named 'VisualGroups parallel &lt;queuenameid&gt;'.
    /// curprio 0 removes an existing membership; any other value adds a missing one at position 1.
    /// reason is only logged. It logs in with the stored license account and does nothing if that
    /// account cannot be read. All changes are written by one groupenum.Update after the loop.
    /// </summary>
    public static void update_velvodex_group_parallel(int queuenameid, int swyxuserid, int curprio, int reason)
    {
        int pos = 0;
        string loginuser = string.Empty;
        string loginpassword = string.Empty;
        string queuegroupname;
        try
        {
            global_log_to_file("admin", String.Format("update_velvodex_group_parallel queuenameid {0} swyxuserid {1} curprio {2} reason {3}", queuenameid, swyxuserid, curprio, reason), 2377, 4);
            // pos serves as the id slot of get_swyxuserinfo here.
            if (get_swyxuserinfo("admin", ref pos, ref loginuser, ref loginpassword, true))
            {
                using (SWConfigDataClientLib.LibManager libManager = new SWConfigDataClientLib.LibManager())
                {
                    libManager.AuthenticationMode = SWConfigDataClientLib.SProxyObject.AuthenticationMode.UsernamePassword;
                    libManager.WSBaseUrl = get_registry_swyxadmin("admin");
                    libManager.Username = loginuser;
                    libManager.Password = loginpassword;
                    queuegroupname = string.Format("VisualGroups parallel {0}", queuenameid);
                    SWConfigDataClientLib.Proxies.Groups.GroupEnum groupenum = libManager.GetGroupEnum();
                    // The name filter loads only groups with this name, so the loop usually sees
                    // one group.
                    groupenum.ExecuteNameFilter(queuegroupname);
                    foreach (SWConfigDataClientLib.Proxies.Groups.GroupEntry ge in groupenum.PrimaryCollection)
                    {
                        if (ge.MembershipEntryCollection.ContainsObjectByPrimaryKey(swyxuserid, ge.GroupID))
                        {
                            if (curprio == 0)
                            {
                                // Only an existing member is removed; a curprio of 0 for a
                                // non-member changes nothing.
                                ge.MembershipEntryCollection.Remove(ge.MembershipEntryCollection.GetObjectByPrimaryKey(swyxuserid, ge.GroupID));
                            }
                        }
                        else
                        {
                            // Adding is skipped for existing members, so repeated calls with a
                            // non-zero priority do not duplicate the membership.
                            if (curprio != 0)
                            {
                                SWConfigDataClientLib.Proxies.Groups.MembershipEntry me = new SWConfigDataClientLib.Proxies.Groups.MembershipEntry();
                                me.SetDefaultValues();
                                me.GroupID = ge.GroupID;
                                me.UserID = swyxuserid;
                                me.Position = 1;
                                ge.MembershipEntryCollection.Add(me);
                            }
                        }
                    }
                    groupenum.Update();

                }
            }
        }
        catch (Exception oops)
        {
            global_log_to_file("admin", String.Format("error in update_velvodex_group_parallel error: {0}", oops.Message), 23773);
        }
        return;
    }

    /// <summary>
    /// AES encryption with the given key and IV and PKCS7 padding; the StreamWriter encodes the
    /// text as UTF-8. Empty or null text throws ArgumentNullException, which encrypt_password
    /// catches and then returns null. The key length must be one AES accepts, or setting Key
    /// throws.
    /// </summary>
    static byte[] EncryptStringToBytes_Aes(string plainText, byte[] Key, byte[] IV)
    {
        // Check arguments.
        if (plainText == null || plainText.Length <= 0)
            throw new ArgumentNullException("plainText");
        if (Key == null || Key.Length <= 0)
            throw new ArgumentNullException("Key");
        if (IV == null || IV.Length <= 0)
            throw new ArgumentNullException("IV");
        byte[] encrypted;
        // Create an Aes object 
        // with the specified key and IV.
        using (System.Security.Cryptography.Aes aesAlg = System.Security.Cryptography.Aes.Create())
        {
            aesAlg.Key = Key;
            aesAlg.IV = IV;
            aesAlg.Padding = System.Security.Cryptography.PaddingMode.PKCS7;

            // Create an encryptor to perform the stream transform.
            System.Security.Cryptography.ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

            // Create the streams used for encryption.
            using (MemoryStream msEncrypt = new MemoryStream())
            {
                using (System.Security.Cryptography.CryptoStream csEncrypt = new System.Security.Cryptography.CryptoStream(msEncrypt, encryptor, System.Security.Cryptography.CryptoStreamMode.Write))
                {
                    using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                    {
                        //Write all data to the stream.
                        swEncrypt.Write(plainText);
                    }
                    // ToArray runs after the StreamWriter has been disposed, which closes the
                    // CryptoStream and writes the final padded block; a closed MemoryStream still
                    // allows ToArray.
                    encrypted = msEncrypt.ToArray();
                }
            }
        }

        // Return the encrypted bytes from the memory stream.
        return encrypted;
    }
    /// <summary>
    /// Reverse of EncryptStringToBytes_Aes; the same key and IV must be given. With a wrong key or
    /// IV the padding check typically fails with a CryptographicException, which decrypt_password
    /// catches.
    /// </summary>
    static string DecryptStringFromBytes_Aes(byte[] cipherText, byte[] Key, byte[] IV)
    {
        // Check arguments.
        if (cipherText == null || cipherText.Length <= 0)
            throw new ArgumentNullException("cipherText");
        if (Key == null || Key.Length <= 0)
            throw new ArgumentNullException("Key");
        if (IV == null || IV.Length <= 0)
            throw new ArgumentNullException("IV");

        // Declare the string used to hold
        // the decrypted text.
        string plaintext = null;
        // Create an Aes object 
        // with the specified key and IV.
        using (System.Security.Cryptography.Aes aesAlg = System.Security.Cryptography.Aes.Create())
        {
            aesAlg.Key = Key;
            aesAlg.IV = IV;
            aesAlg.Padding = System.Security.Cryptography.PaddingMode.PKCS7;

            // Create a decryptor to perform the stream transform.
            System.Security.Cryptography.ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

            // Create the streams used for decryption.
            using (MemoryStream msDecrypt = new MemoryStream(cipherText))
            {
                using (System.Security.Cryptography.CryptoStream csDecrypt = new System.Security.Cryptography.CryptoStream(msDecrypt, decryptor, System.Security.Cryptography.CryptoStreamMode.Read))
                {
                    using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                    {
                        // Read the decrypted bytes from the decrypting stream
                        // and place them in a string.
                        plaintext = srDecrypt.ReadToEnd();
                    }
                }
            }
        }
        return plaintext;
    }

    /// <summary>
    /// Encrypts a secret for svg_ta_globalsettings. If a VGKey row exists, AES is used with that
    /// key and the IV chosen by passwordmode; otherwise DPAPI with LocalMachine scope and the
    /// mode's entropy. In this class mode 3 serves tokens and mode 4 account passwords. A value can
    /// only be read back by decrypt_password with the same mode and the same VGKey state, so adding
    /// or removing VGKey makes stored values unreadable. Returns null on failure.
    /// </summary>
    public static byte[] encrypt_password(string callingmodule, SqlConnection con, string password_to_encrypt, int passwordmode, int caller)
    {
        string sqltext;
        byte[] encrypted_password1 = null;
        

        int pos = 0;
        bool method = true;
        
        sqltext = "select settingbinvalue from svg_ta_globalsettings where settingname = 'VGKey'";
        try
        {
            pos = 1;

            byte[] keyin;
            using (SqlCommand passwordCommand1 = new SqlCommand(sqltext, con))
                {
                    // ExecuteScalar returns null when there is no VGKey row, which selects DPAPI.
                    // A row with NULL content returns DBNull, the cast throws, and null is
                    // returned.
                    keyin = (byte[])(passwordCommand1.ExecuteScalar());
                }
            pos = 2;
                if (keyin == null)
                {
                    method = true;
                    pos = 3;
                    // A mode outside 0..4 leaves these plain UTF-8 bytes as the result on this
                    // path, while on the AES path it leaves null.
                    encrypted_password1 = Encoding.UTF8.GetBytes(password_to_encrypt);
                    pos = 4;
                    if (passwordmode == 0)
                    {
                        encrypted_password1 = System.Security.Cryptography.ProtectedData.Protect(encrypted_password1, cds_entropy, System.Security.Cryptography.DataProtectionScope.LocalMachine);
                    }
                    if (passwordmode == 1)
                    {
                        encrypted_password1 = System.Security.Cryptography.ProtectedData.Protect(encrypted_password1, smtp_entropy, System.Security.Cryptography.DataProtectionScope.LocalMachine);
                    }
                    if (passwordmode == 2)
                    {
                        encrypted_password1 = System.Security.Cryptography.ProtectedData.Protect(encrypted_password1, ldap_entropy, System.Security.Cryptography.DataProtectionScope.LocalMachine);
                    }
                    if (passwordmode == 3)
                    {
                        encrypted_password1 = System.Security.Cryptography.ProtectedData.Protect(encrypted_password1, token_entropy, System.Security.Cryptography.DataProtectionScope.LocalMachine);
                    }
                    if (passwordmode == 4)
                    {
                        encrypted_password1 = System.Security.Cryptography.ProtectedData.Protect(encrypted_password1, sql_entropy, System.Security.Cryptography.DataProtectionScope.LocalMachine);
                    }
                    pos = 5;

                }
                else
                {
                    method = false;
                    pos = 6;
                    if (passwordmode == 0)
                    {
                        encrypted_password1 = EncryptStringToBytes_Aes(password_to_encrypt, keyin, cds_entropy_reser);
                    }
                    if (passwordmode == 1)
                    {
                        encrypted_password1 = EncryptStringToBytes_Aes(password_to_encrypt, keyin, smtp_entropy_reser);
                    }
                    if (passwordmode == 2)
                    {
                        encrypted_password1 = EncryptStringToBytes_Aes(password_to_encrypt, keyin, ldap_entropy_reser);
                    }
                    if (passwordmode == 3)
                    {
                        encrypted_password1 = EncryptStringToBytes_Aes(password_to_encrypt, keyin, token_entropy_reser);
                    }
                    if (passwordmode == 4)
                    {
                        // In the AES path mode 4 uses cds_entropy_reser, the same IV as mode 0,
                        // while in the DPAPI path it uses sql_entropy; decrypt_password mirrors
                        // both choices.
                        encrypted_password1 = EncryptStringToBytes_Aes(password_to_encrypt, keyin, cds_entropy_reser);
                    }
                    pos = 7;
                }
            
        }
        catch (Exception oops)
        {
            string message = String.Format("Error in encrypt_password (pos = {0}, caller ({2}), method({3})): {1}", pos, oops.Message, caller, method);
            global_log_to_file(callingmodule, message, 7443);

        }
        return encrypted_password1;
    }
    /// <summary>
    /// Mirror of encrypt_password, with the same VGKey lookup and the same mode-to-entropy and
    /// mode-to-IV mapping. Returns an empty string on any failure, including a null input, so
    /// callers cannot tell a failed decryption from an empty secret.
    /// </summary>
    public static string decrypt_password(string callingmodule, SqlConnection con, byte[] password_to_decrypt, int passwordmode, int caller)
    {
        string sqltext;
        string decryptedpassword1 = string.Empty;
        int pos = 0;
        bool method = true;
        
        sqltext = "select settingbinvalue from svg_ta_globalsettings where settingname = 'VGKey'";
        try
        {
            pos = 1;

            byte[] keyin;
            using (SqlCommand command1 = new SqlCommand(sqltext, con))
            {
                keyin = (byte[])(command1.ExecuteScalar()); 
            }
            pos = 2;
            if (keyin == null)
            {
                method = true;

                pos = 3;
                if (passwordmode == 0)
                {
                    password_to_decrypt = System.Security.Cryptography.ProtectedData.Unprotect(password_to_decrypt, cds_entropy, System.Security.Cryptography.DataProtectionScope.LocalMachine);
                }
                if (passwordmode == 1)
                {
                    password_to_decrypt = System.Security.Cryptography.ProtectedData.Unprotect(password_to_decrypt, smtp_entropy, System.Security.Cryptography.DataProtectionScope.LocalMachine);
                }
                if (passwordmode == 2)
                {
                    password_to_decrypt = System.Security.Cryptography.ProtectedData.Unprotect(password_to_decrypt, ldap_entropy, System.Security.Cryptography.DataProtectionScope.LocalMachine);
                }
                if (passwordmode == 3)
                {
                    password_to_decrypt = System.Security.Cryptography.ProtectedData.Unprotect(password_to_decrypt, token_entropy, System.Security.Cryptography.DataProtectionScope.LocalMachine);
                }
                if (passwordmode == 4)
                {
                    password_to_decrypt = System.Security.Cryptography.ProtectedData.Unprotect(password_to_decrypt, sql_entropy, System.Security.Cryptography.DataProtectionScope.LocalMachine);
                }
                pos = 4;
                // UTF-8 matches the encoding encrypt_password used before protecting.
                decryptedpassword1 = Encoding.UTF8.GetString(password_to_decrypt);
                pos = 5;
            }
            else
            {
                method = false;
                pos = 6;
                if (passwordmode == 0)
                {
                    decryptedpassword1 = DecryptStringFromBytes_Aes(password_to_decrypt, keyin, cds_entropy_reser);
                }
                if (passwordmode == 1)
                {
                        decryptedpassword1 = DecryptStringFromBytes_Aes(password_to_decrypt, keyin, smtp_entropy_reser);
                }
                if (passwordmode == 2)
                {
                        decryptedpassword1 = DecryptStringFromBytes_Aes(password_to_decrypt, keyin, ldap_entropy_reser);
                }
                if (passwordmode == 3)
                {
                        decryptedpassword1 = DecryptStringFromBytes_Aes(password_to_decrypt, keyin, token_entropy_reser);
                }
                if (passwordmode == 4)
                {
                        decryptedpassword1 = DecryptStringFromBytes_Aes(password_to_decrypt, keyin, cds_entropy_reser);
                }
                pos = 7;
            }
            
        }
        catch (Exception oops)
        {
            string message = String.Format("Error in decrypt_password (pos = {0}, caller ({2}), method({3})): {1}", pos, oops.Message, caller, method);
            global_log_to_file(callingmodule, message, 7443);

        }
        return decryptedpassword1;
    }

    /// <summary>
    /// True only when the registry value clientusercalllogging parses to 1; a missing key, an empty
    /// value or a non-numeric value give false.
    /// </summary>
    public static bool get_clientusercalllogging()
    {
        int pos = 0;
        bool retval = false;
        try
        {
            RegistryKey local = Registry.LocalMachine;
            RegistryKey browser = local.OpenSubKey("SOFTWARE\\Velvodex\\VisualGroups", RegistryKeyPermissionCheck.ReadSubTree);
            object obj = browser.GetValue("clientusercalllogging", string.Empty);
            pos = Convert.ToInt32(obj.ToString());
            browser.Close();
            local.Close();
            if (pos == 1)
            {
                retval = true;
            }
        }
        catch (Exception)
        {
        }
        return retval;
    }
    /// <summary>
    /// Puts a PBX user into the group VisualGroups_Status and registers the login in the database.
    /// It maps the PBX id to an active VisualGroups userid, requires queue membership and a valid
    /// license, and creates the status account if needed. It then makes sure the group exists, that
    /// a System signal relation from the group to the status account exists and that the user is a
    /// member, and calls svg_sp_registerlogin with login origin 2. Returns -1 for an unknown or
    /// queue-less user, -2 when unlicensed, else 0.
    /// </summary>
    public static int add_swyxuserid_to_VisualGroups_Status_and_login(string callingmodule, int swyxvguserid, string ipaddress)
    {
        int retval = 0;
        int groupid = -1;
        string queuegroupname = "VisualGroups_Status";
        int pos = 0;
        global_log_to_file(callingmodule, String.Format("Trying to add swyxuserid {0} to  VisualGroups_Status ", swyxvguserid), 200, 4);
        string loginuser = string.Empty;
        string loginpassword = string.Empty;
        int swyxuserid = 0;
        string swyxtech = string.Empty;
        string swyxtechpasswd = string.Empty;
        int swyxtechid = 0;
        int numberofrecords;
        bool cont = false;
        int curvguserid = 0;
        bool success = true;

        try
        {
            string constring = get_registry_generalconnectionstring(callingmodule);
            using (SqlConnection conn = new SqlConnection(constring))
            {
                conn.Open();
                string sqltext = "select count(*) from svg_ta_users where swyxuserid = @swyxuserid and active = 1";
                using (SqlCommand findcurrenttestCommand = new SqlCommand(sqltext, conn))
                {
                    findcurrenttestCommand.Parameters.AddWithValue("@swyxuserid", swyxvguserid);
                    pos = 702;
                    numberofrecords = (int)findcurrenttestCommand.ExecuteScalar();
                    pos = 703;

                }
                if (numberofrecords > 0)
                {
                    // isnull turns a NULL userid into 0, which is then handled like an unknown
                    // user.
                    sqltext = "select isnull(userid, 0) from svg_ta_users where swyxuserid = @swyxuserid and active = 1";
                    pos = 800;
                    pos = 801;
                    using (SqlCommand findcurrenttestCommand = new SqlCommand(sqltext, conn))
                    {
                        findcurrenttestCommand.Parameters.AddWithValue("@swyxuserid", swyxvguserid);
                        pos = 802;
                        curvguserid = (int)findcurrenttestCommand.ExecuteScalar();
                        pos = 803;

                    }
                }
                pos = 100;
                global_log_to_file(callingmodule, String.Format("vguserid = {0}", curvguserid), 38, 4);
                pos = 101;
                // 0 covers no active row as well as a NULL userid.
                if (curvguserid == 0)
                {
                    pos = 102;
                    global_log_to_file(callingmodule, String.Format("Not a VG user or not coupled to any campaigns."), 32);
                    pos = 103;
                    retval = -1;
                    return retval;

                }
                sqltext = "select count(*) from svg_ta_queuemembers where userid = @userid";

                using (SqlCommand findcurrenttestCommand = new SqlCommand(sqltext, conn))
                {
                    findcurrenttestCommand.Parameters.AddWithValue("@userid", curvguserid);
                    pos = 1802;
                    numberofrecords = (int)findcurrenttestCommand.ExecuteScalar();
                    pos = 1803;
                }
                pos = 800;
                // A user who is in no queue is rejected before the license check.
                if (numberofrecords == 0)
                {
                    pos = 102;
                    global_log_to_file(callingmodule, String.Format("Not coupled to any campaigns."), 32);
                    pos = 103;
                    retval = -1;
                    return retval;
                }
                pos = 801;
                using (SqlCommand findcurrenttestCommand = new SqlCommand(sqltext, conn))
                {
                    findcurrenttestCommand.Parameters.AddWithValue("@userid", curvguserid);
                    pos = 802;
                    numberofrecords = (int)findcurrenttestCommand.ExecuteScalar();
                    pos = 803;

                }
                pos = 200;
                int licensesystem = 0;
                // With primaryscreen and alwayscheck set, testlicense always runs the full
                // count-based check for this user.
                if (!testlicense(callingmodule, true, true, curvguserid, swyxvguserid, out licensesystem))
                {
                    global_log_to_file(callingmodule, String.Format("Not a licensed VG user"), 33);
                    return -2;
                }
                try
                {
                    // The group work runs only when the license account can be read; its
                    // credentials both create the status account and edit the groups.
                    if (get_swyxuserinfo(callingmodule, ref swyxtechid, ref swyxtech, ref swyxtechpasswd, true))
                    {
                        if (!get_swyxuserinfo(callingmodule, ref swyxuserid, ref loginuser, ref loginpassword, false))
                        {
                            // On success swyxuserid holds the new status account's id, which the
                            // signal relation below targets.
                            if (!create_swyxuser_and_swyxpassword_choice("admin", ref swyxuserid, swyxtech, swyxtechpasswd, false))
                            {
                                global_log_to_file(callingmodule, string.Format("Error creating VG_Status_user"), 133);
                                success = false;
                            }

                        }

                        // If creating the status account failed, no group is touched, but the
                        // login is still registered below.
                        if (success)
                        {

                            using (SWConfigDataClientLib.LibManager libManager = new SWConfigDataClientLib.LibManager())
                            {
                                libManager.AuthenticationMode = SWConfigDataClientLib.SProxyObject.AuthenticationMode.UsernamePassword;
                                libManager.Username = swyxtech;
                                libManager.Password = swyxtechpasswd;
                                libManager.WSBaseUrl = get_registry_swyxadmin(callingmodule);
                                SWConfigDataClientLib.Proxies.Admin.AdminFacade admin = libManager.GetAdminFacade();
                                SWConfigDataClientLib.Proxies.Admin.GroupAdminView1PrimaryCollection cc = admin.GetGroupAdminView1();
                                // Matched by name case-insensitively; groupid stays -1 when no
                                // group matches, and the group is created.
                                foreach (SWConfigDataClientLib.Proxies.Admin.GroupAdminView1Entry user in cc)
                                {
                                    if (String.Compare(user.Name, queuegroupname, true) == 0)
                                    {
                                        groupid = user.GroupID;
                                        break;
                                    }

                                }

                                SWConfigDataClientLib.Proxies.Groups.GroupEnum groupenum = libManager.GetGroupEnum();
                                if (groupid == -1)
                                {

                                    SWConfigDataClientLib.Proxies.Groups.GroupEntry newgroup = new SWConfigDataClientLib.Proxies.Groups.GroupEntry();
                                    newgroup.SetDefaultValues();
                                    newgroup.Name = queuegroupname;
                                    newgroup.Comment = "Group used for signalling status to VisualGroups, please don't remove";
                                    groupenum.PrimaryCollection.Add(newgroup);
                                    groupenum.Update();
                                }
                                // Reloads by name so a group just created is included with its id;
                                // the loop body runs once per matching group.
                                groupenum.ExecuteNameFilter(queuegroupname);
                                foreach (SWConfigDataClientLib.Proxies.Groups.GroupEntry user in groupenum.PrimaryCollection)
                                {
                                    groupid = user.GroupID;

                                    // All signal relations are fetched for each matching group and
                                    // scanned for a System relation from this group to the status
                                    // account. One is added only if none exists, so repeated
                                    // logins do not duplicate it.
                                    SWConfigDataClientLib.Proxies.Admin.SignalRelationPrimaryCollection signal1 = admin.GetAllSignalRelations();
                                    global_log_to_file(callingmodule, String.Format("Analysing  signal relation of groupid {0}, number of relations {1}...", groupid, signal1.Count), 155, 4);
                                    cont = false;
                                    if (signal1.Count > 0)
                                    {
                                        for (int i = 0; i < signal1.Count; i++)
                                        {
                                            if (!signal1[i].IsGroupIdNull && !signal1[i].IsSignalToUserIdNull && !signal1[i].IsTypeNull &&
                                                signal1[i].Type == SWConfigDataClientLib.Proxies.Admin.SignalType.System &&
                                                signal1[i].SignalToUserId == swyxuserid &&
                                                signal1[i].GroupId == groupid)
                                            {
                                                cont = true;
                                            }

                                        }
                                    }
                                    if (!cont)
                                    {
                                        try
                                        {
                                            global_log_to_file(callingmodule, String.Format("Adding signal relation to groupid {0}", groupid), 155, 4);
                                            SWConfigDataClientLib.Proxies.Admin.SignalRelationEntry sre = new SWConfigDataClientLib.Proxies.Admin.SignalRelationEntry();
                                            sre.SetDefaultValues();
                                            pos = 800;
                                            pos = 900;
                                            sre.GroupId = groupid;
                                            sre.Type = SWConfigDataClientLib.Proxies.Admin.SignalType.System;
                                            sre.SignalToUserId = swyxuserid;
                                            pos = 888;
                                            // A failure to add the relation is logged and the
                                            // membership step still runs.
                                            admin.AddSignalRelation(sre);
                                        }
                                        catch (Exception oops)
                                        {
                                            global_log_to_file(callingmodule, String.Format("Error ({1}) in add_swyxuserid_to_VisualGroups_Status_and_login add signal relation, velvodex part {0}", oops.Message, pos), 5433);
                                        }

                                    }

                                    // The membership is keyed by the user id and the group id, so
                                    // a user already in the group is not added twice.
                                    if (!user.MembershipEntryCollection.ContainsObjectByPrimaryKey(swyxvguserid, groupid))
                                    {
                                        global_log_to_file(callingmodule, String.Format("Before adding swyxuserid {0} to groupid {1}", swyxvguserid, groupid), 55, 4);

                                        SWConfigDataClientLib.Proxies.Groups.MembershipEntry ue1 = new SWConfigDataClientLib.Proxies.Groups.MembershipEntry();
                                        ue1.SetDefaultValues();
                                        ue1.GroupID = groupid;
                                        ue1.UserID = swyxvguserid;
                                        ue1.Position = 1;
                                        user.MembershipEntryCollection.Add(ue1);
                                        // Both the group entry and the enumeration are updated
                                        // after the member is added.
                                        user.Update(true);
                                        groupenum.Update();
                                        global_log_to_file(callingmodule, String.Format("After adding swyxuserid to groupid", swyxvguserid, groupid), 55, 4);
                                    }
                                    else
                                    {
                                        global_log_to_file(callingmodule, String.Format("Already in group swyxuserid {0} to groupid {1}", swyxvguserid, groupid), 55, 4);
                                    }
                                }

                            }
                        }

                    }
                }
                catch (Exception oops)
                {
                    global_log_to_file(callingmodule, String.Format("Error ({1}) in add_swyxuserid_to_VisualGroups_Status_and_login, velvodex part {0}", oops.Message, pos), 433);
                }
                //now inform visualgroups_serivce about new users
                sqltext = "select name from svg_ta_users where  swyxuserid = @swyxuserid";
                // The name for svg_sp_registerlogin is read by PBX id without the active filter;
                // Convert.ToString turns a missing row into an empty string.
                using (SqlCommand loginCommand1 = new SqlCommand(sqltext, conn))
                {
                    loginCommand1.Parameters.AddWithValue("@swyxuserid", swyxvguserid);
                    loginuser = Convert.ToString(loginCommand1.ExecuteScalar());
                    
                }

                // Runs even when the group part failed, because that part has its own catch.
                using (SqlCommand loginCommand = new SqlCommand("svg_sp_registerlogin", conn))
                {
                    loginCommand.CommandType = System.Data.CommandType.StoredProcedure;
                    loginCommand.Parameters.AddWithValue("@userid", curvguserid);
                    loginCommand.Parameters[0].SqlDbType = System.Data.SqlDbType.Int;
                    loginCommand.Parameters[0].Direction = System.Data.ParameterDirection.Input;
                    loginCommand.Parameters.AddWithValue("@swyxusername", loginuser);
                    // Name and IP address are typed as varchar(50), so longer values are cut to 50
                    // characters when sent.
                    loginCommand.Parameters[1].SqlDbType = System.Data.SqlDbType.VarChar; loginCommand.Parameters[1].Size = 50;
                    loginCommand.Parameters[1].Direction = System.Data.ParameterDirection.Input;
                    loginCommand.Parameters.AddWithValue("@ipaddress", ipaddress);
                    loginCommand.Parameters[2].SqlDbType = System.Data.SqlDbType.VarChar; loginCommand.Parameters[2].Size = 50;
                    loginCommand.Parameters[2].Direction = System.Data.ParameterDirection.Input;
                    loginCommand.Parameters.AddWithValue("@loginorigin", 2);
                    loginCommand.Parameters[3].SqlDbType = System.Data.SqlDbType.Int;
                    loginCommand.Parameters[3].Direction = System.Data.ParameterDirection.Input;
                    loginCommand.ExecuteNonQuery();
                }
            }
        }
        catch (Exception oops)
        {
                global_log_to_file(callingmodule, String.Format("Error ({1}) in add_swyxuserid_to_VisualGroups_Status_and_login {0}", oops.Message, pos), 533);
            
        }

        return retval;
    }
    /// <summary>
    /// Reverses the add method for one user. If the PBX id maps to an active VisualGroups user, the
    /// user is removed from every VisualGroups_Status group, using the license account, and
    /// svg_sp_updateuserucloginstatus sets its status to 0. The signal relation and the status
    /// account stay in place. Always returns 0; the group step and the database step have separate
    /// catches, so a failure in one does not stop the other.
    /// </summary>
    public static int delete_swyxuserid_from_VisualGroups_Status_and_logout(string callingmodule, int swyxvguserid)
    {
        int retval = 0;
        string queuegroupname = "VisualGroups_Status";
        int pos = 0;
        global_log_to_file(callingmodule, String.Format("Trying to delete swyxuserid {0} to  VisualGroups_Status ", swyxvguserid), 200, 4);
        string loginuser = string.Empty;
        string loginpassword = string.Empty;
        int swyxuserid = 0;
        int curvguserid = 0;
        int numberofrecords;


        try
        {
            string constring = get_registry_generalconnectionstring(callingmodule);
            using (SqlConnection conn = new SqlConnection(constring))
            {
                conn.Open();
                string sqltext = "select count(*) from svg_ta_users where swyxuserid = @swyxuserid and active = 1";
                using (SqlCommand findcurrenttestCommand = new SqlCommand(sqltext, conn))
                {
                    findcurrenttestCommand.Parameters.AddWithValue("@swyxuserid", swyxvguserid);
                    pos = 702;
                    numberofrecords = (int)findcurrenttestCommand.ExecuteScalar();
                    pos = 703;

                }
                if (numberofrecords > 0)
                {
                    sqltext = "select isnull(userid, 0) from svg_ta_users where swyxuserid = @swyxuserid and active = 1";

                    using (SqlCommand findcurrenttestCommand = new SqlCommand(sqltext, conn))
                    {
                        findcurrenttestCommand.Parameters.AddWithValue("@swyxuserid", swyxvguserid);
                        curvguserid = (int)findcurrenttestCommand.ExecuteScalar();
                    }
                }
                // Users that are not active VisualGroups users are left alone and return 0 at
                // once.
                if (curvguserid == 0)
                {
                    retval = 0;
                    return retval;
                }

                // Its result is not checked; with no stored account the login uses empty
                // credentials and the catch below logs the failure.
                get_swyxuserinfo(callingmodule, ref swyxuserid, ref loginuser, ref loginpassword, true);

                try
                {

                    using (SWConfigDataClientLib.LibManager libManager = new SWConfigDataClientLib.LibManager())
                    {
                        libManager.AuthenticationMode = SWConfigDataClientLib.SProxyObject.AuthenticationMode.UsernamePassword;
                        libManager.Username = loginuser;
                        libManager.Password = loginpassword;
                        libManager.WSBaseUrl = get_registry_swyxadmin(callingmodule);
                        SWConfigDataClientLib.Proxies.Groups.GroupEnum groupenum = libManager.GetGroupEnum();
                        groupenum.ExecuteNameFilter(queuegroupname);


                        foreach (SWConfigDataClientLib.Proxies.Groups.GroupEntry user in groupenum.PrimaryCollection)
                        {
                            int pp = user.MembershipEntryCollection.Count;
                            // Walks backwards so a removal cannot shift entries not yet visited,
                            // and stops after the first match, so at most one membership per group
                            // is removed.
                            for (int j = pp - 1; j >= 0; j--)
                            {
                                SWConfigDataClientLib.Proxies.Groups.MembershipEntry me = user.MembershipEntryCollection[j];
                                if (me.UserID == swyxvguserid)
                                {
                                    user.MembershipEntryCollection.Remove(me);
                                    groupenum.Update();
                                    break;
                                }

                            }
                        }
                    }



                }
                catch (Exception oops)
                {
                    global_log_to_file(callingmodule, String.Format("Error ({1}) in delete_swyxuserid_from_VisualGroups_Status_and_logout (swyxpart) {0}", oops.Message, pos), 33);

                }

                try
                {
                    using (SqlCommand loginCommand = new SqlCommand("svg_sp_updateuserucloginstatus", conn))
                    {
                        loginCommand.CommandType = System.Data.CommandType.StoredProcedure;
                        loginCommand.Parameters.AddWithValue("@swyxuserid", swyxvguserid);
                        loginCommand.Parameters[0].SqlDbType = System.Data.SqlDbType.Int;
                        loginCommand.Parameters[0].Direction = System.Data.ParameterDirection.Input;
                        // A status of 0 is written for the user's PBX id.
                        loginCommand.Parameters.AddWithValue("@ucloginstatus", 0);
                        loginCommand.Parameters[1].SqlDbType = System.Data.SqlDbType.Int;
                        loginCommand.Parameters[1].Direction = System.Data.ParameterDirection.Input;
                        loginCommand.Parameters.AddWithValue("@result", "");
                        loginCommand.Parameters[2].SqlDbType = System.Data.SqlDbType.Int;
                        loginCommand.Parameters[2].Direction = System.Data.ParameterDirection.Output;
                        loginCommand.ExecuteNonQuery();
                    }
                }
                catch (Exception oops)
                {
                    global_log_to_file(callingmodule, String.Format("Error ({1}) in delete_swyxuserid_from_VisualGroups_Status_and_logout {0}", oops.Message, pos), 33);
                }

            }
        }

        catch (Exception oops)
        {
            global_log_to_file(callingmodule, String.Format("Error ({1}) in delete_swyxuserid_from_VisualGroups_Status_and_logout {0}", oops.Message, pos), 33);

        }
        return retval;
    }


    /// <summary>
    /// Decides whether a user may work. For a full check it calls get_licenses_glob with question
    /// 1. With primaryscreen, license systems 0 and 1 pass when any count is positive; systems 2, 3
    /// and 4 also require that the number of active users with a userid up to this one fits within
    /// standard plus enhanced. Without primaryscreen only the enhanced flag counts.
    /// </summary>
    public static bool testlicense(string callingmodule, bool primaryscreen, bool alwayscheck, int vguserid, int swyxuserid, out int licensesystem)
    {
        int vgswyxuserid = -1;
        int licensenumberstandard = 0;
        int licensenumberenhanced = 0;
        licensesystem = -1;
        bool enhanced = false;
        bool retval = false;
        bool checked1 = false;
        DateTime tim = DateTime.Now;

        // Without alwayscheck the real check runs only when the current millisecond is 37 or 937,
        // both 37 mod 900, which is about one call in 500. Every other call returns true at once
        // without touching the database or the PBX.
        if (tim.Millisecond % 900 != 37 && !alwayscheck)
        {
            retval = true;
        }
        else
        {
            //get userinfo and licenseinfo from sqlserver and velvodex
            if (vguserid > 0)
            {
                vgswyxuserid = vguserid;
            }
            else
            {
                string constring = get_registry_generalconnectionstring("user");
                using (SqlConnection conn = new SqlConnection(constring))
                {
                    conn.Open();

                    string sqltext = "select count(*) from svg_ta_users where swyxuserid = @swyxuserid";
                    using (SqlCommand loginCommand = new SqlCommand(sqltext, conn))
                    {
                        loginCommand.Parameters.AddWithValue("@swyxuserid", swyxuserid);
                        global_log_to_file(callingmodule, sqltext, 344, 4);
                        vgswyxuserid = (int)loginCommand.ExecuteScalar();
                   }
                }


            }
            // Question 1 checks this one user's features when licensesystem ends at 1.
            get_licenses_glob(callingmodule, 1, vgswyxuserid, ref enhanced, ref licensenumberenhanced, ref licensenumberstandard, ref licensesystem);
            global_log_to_file(callingmodule, String.Format("userid = {4} Licensesystem = {0} , enhanced = {1} numberenhanced = {2} numberstandard = {3}", licensesystem, enhanced, licensenumberenhanced, licensenumberstandard, vgswyxuserid), 344, 4);
            checked1 = true;
            if (primaryscreen)
            {
                if (licensesystem == 0)
                {
                    if (licensenumberenhanced > 0 || licensenumberstandard > 0)
                    {
                        retval = true;
                    }
                }
                if (licensesystem == 1)
                {
                    if (licensenumberenhanced > 0 || licensenumberstandard > 0)
                    {
                        retval = true;
                    }
                }
                if (licensesystem == 2 || licensesystem == 3 || licensesystem == 4)
                {
                    if (licensenumberenhanced > 0 || licensenumberstandard > 0)
                    {
                        string constring = get_registry_generalconnectionstring("user");
                        int numberofrecords;
                        string sqltext;
                        using (SqlConnection conn = new SqlConnection(constring))
                        {

                            conn.Open();
                            // Users are ranked by userid: with 10 licenses, the active user with
                            // the 10th lowest userid passes and the 11th fails.
                            sqltext = "select count(*) from svg_ta_users where userid <= @userid and active = 1";
                            using (SqlCommand icheckcommand = new SqlCommand(sqltext, conn))
                            {
                                icheckcommand.Parameters.AddWithValue("@userid", vgswyxuserid);
                                global_log_to_file("user", sqltext, 344, 4);
                                numberofrecords = (int)icheckcommand.ExecuteScalar();
                            }
                        }
                        if (numberofrecords <= licensenumberstandard + licensenumberenhanced)
                        {
                            retval = true;
                        }
                    }
                    else
                    {
                        // No positive count on these systems always fails, regardless of the
                        // user's rank.
                        retval = false;
                    }
                }

            }
            else
            {
                // Only the enhanced flag from get_licenses_glob decides here, so standard-only
                // licensing never passes.
                if (enhanced)
                {
                    retval = true;
                }

            }

        }
        global_log_to_file("user", String.Format("Result testlicense {0} (queue/userlicensing {1} always check {2} checked {3} cur_userid {4}", retval, primaryscreen, alwayscheck, checked1, vgswyxuserid), 1064, 4);

        return retval;
    }
    /// <summary>
    /// Uploads only the .wav files from &lt;installationpath&gt;\ecr\VG_Login_user as sound files
    /// for curuserid; skipped, returning 0, when updatescriptversion is true. A null libManager is
    /// built from the web session credentials, as in uploadsoundfiles_static, and needs an
    /// HttpContext with a session.
    /// </summary>
    public static int uploadsoundfiles_VG_login_user_static(SWConfigDataClientLib.LibManager libManager, int curuserid, bool updatescriptversion)
    {
        int retval = 0;
        int pos;
        string errormessage = string.Empty;
        string installationpath = string.Empty;
        global_log_to_file("admin", String.Format("uploadsoundfiles_VG_login_user_static"), 78, 4);

        if (updatescriptversion)
        {
            return retval;
        }
        try
        {

            installationpath = get_registry_installationpath_static();
            if (installationpath.Length > 0)
            {
                if (installationpath.EndsWith(@"\"))
                {
                    installationpath = installationpath + @"ecr\VG_Login_user";
                }
                else
                {
                    installationpath = installationpath + @"\ecr\VG_Login_user";
                }

                if (libManager == null)
                {
                    libManager = new SWConfigDataClientLib.LibManager();
                    libManager.AuthenticationMode = SWConfigDataClientLib.SProxyObject.AuthenticationMode.UsernamePassword;
                    libManager.WSBaseUrl = get_registry_swyxadmin("admin");

                    libManager.Username = Convert.ToString(System.Web.HttpContext.Current.Session["username"]);
                    libManager.Password = Convert.ToString(System.Web.HttpContext.Current.Session["password"]);
                }
                SWConfigDataClientLib.Proxies.Files.FilesFacade test = libManager.GetFilesFacade();
                foreach (string fullname in Directory.EnumerateFiles(installationpath))
                {
                    pos = fullname.LastIndexOf(@"\") + 1;
                    global_log_to_file("admin", String.Format("Try uploaded {0} to swyuserid {1}", fullname, curuserid), 773, 4);

                    byte[] epr = File.ReadAllBytes(fullname);
                    // The extension check is case-insensitive; other files in the folder are left
                    // to uploadfiles_VG_Login_user_static.
                    if (fullname.EndsWith(".wav", StringComparison.InvariantCultureIgnoreCase))
                    {
                        test.AddIpPbxFile(fullname.Substring(pos), SWConfigDataClientLib.Proxies.Files.FileScope.IpPbx,
                            SWConfigDataClientLib.Proxies.Files.PreDefinedFileCategory.Sound, curuserid,
                            true, false, "soundfile", false, false, "", epr, true);
                        global_log_to_file("admin", String.Format("Uploaded {0} to swyuserid {1}", fullname, curuserid), 773, 4);
                    }

                }
            }


        }
        catch (Exception oops)
        {
            errormessage = String.Format("Error in uploading uploadsoundfiles_VG_login_user_static: {0}.", oops.Message);
            global_log_to_file("admin", errormessage, 5521);
            retval = -3;
        }
        return retval;

    }
    
    /// <summary>
    /// Uploads the non-.wav files from &lt;installationpath&gt;\ecr\VG_Login_user as scripting
    /// files for curuserid. With updatescriptversion only ruleVisualgroupsLogin.rse and
    /// ruleVisualgroupsLogin.vbs are sent. Together with the sound method it splits one folder by
    /// extension. Returns 0, or -3 with errormessage set after an exception.
    /// </summary>
    public static int uploadfiles_VG_Login_user_static(SWConfigDataClientLib.LibManager libManager, int curuserid, ref string errormessage, bool updatescriptversion)
    {
        int retval = 0;
        int pos;
        string installationpath = string.Empty;


        try
        {
            global_log_to_file("admin", String.Format("uploadfiles_VG_Login_user_static for userid {0}", curuserid), 78, 4);

            installationpath = get_registry_installationpath_static();
            VGglobal.global_log_to_file("admin", String.Format("Upload files from map: {0}", installationpath), 76, 4);

            if (installationpath.Length > 0)
            {
                if (installationpath.EndsWith(@"\"))
                {
                    installationpath = installationpath + @"ecr\VG_Login_user";
                }
                else
                {
                    installationpath = installationpath + @"\ecr\VG_Login_user";
                }
                VGglobal.global_log_to_file("admin", String.Format("Upload files from installation map: {0}", installationpath), 77, 4);
                SWConfigDataClientLib.Proxies.Files.FilesFacade test = libManager.GetFilesFacade();
                foreach (string fullname in Directory.EnumerateFiles(installationpath))
                {
                    pos = fullname.LastIndexOf(@"\") + 1;
                    global_log_to_file("admin", String.Format("Trying to upload {0} to swyuserid {1}", fullname, curuserid), 773, 4);
                    if (!fullname.EndsWith(".wav", StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (!updatescriptversion || String.Compare(fullname.Substring(pos), "ruleVisualgroupsLogin.rse", true) == 0 ||
                            String.Compare(fullname.Substring(pos), "ruleVisualgroupsLogin.vbs", true) == 0)
                        {
                            VGglobal.global_log_to_file("admin", String.Format("Actually trying to upload file {0}", fullname), 78, 4);
                            byte[] epr = File.ReadAllBytes(fullname);
                            test.AddIpPbxFile(fullname.Substring(pos), SWConfigDataClientLib.Proxies.Files.FileScope.IpPbx,
                                SWConfigDataClientLib.Proxies.Files.PreDefinedFileCategory.Scripting, curuserid,
                                false, false, "scripting file", false, false, "", epr, true);
                            global_log_to_file("admin", String.Format("Uploaded {0} to swyuserid {1}", fullname, curuserid), 773, 4);
                        }
                    }
                 

                }
            }


        }
        catch (Exception oops)
        {
            errormessage = String.Format("Error in uploadfiles_VG_Login_user_static: {0}.", oops.Message);
            global_log_to_file("admin", errormessage, 79);
            retval = -3;
        }
        return retval;

    }

    /// <summary>
    /// Picks a culture name for a PBX user from the language codes of the active queues the user
    /// belongs to. Codes 0 to 4 map to de-DE, en-GB, nl-NL, fr-FR and it-IT, and other codes and
    /// NULL are ignored. The most frequent code wins, with ties going to the lower code. Without
    /// any queue language it looks at all active queues and returns a name only when they all share
    /// one language.
    /// </summary>
    public static string get_language_for_swyxuser(int swyxuserid)
    {

        string s = string.Empty;
        string constring;
        int pos;
        int userid = 0;
        int de = 0;
        int us = 0;
        int nl = 0;
        int fr = 0;
        int it = 0;
        int numberofrecords;
        int maxval = 0;

        try
        {
            constring = get_registry_generalconnectionstring("ecr");

            using (SqlConnection conn = new SqlConnection(constring))
            {
                conn.Open();
                string sqltext = "select count(*) from svg_ta_users where swyxuserid = @swyxuserid and active = 1";
                using (SqlCommand icheckcommand = new SqlCommand(sqltext, conn))
                {
                    icheckcommand.Parameters.AddWithValue("@swyxuserid", swyxuserid);
                    numberofrecords = (int)icheckcommand.ExecuteScalar();

                }
                if (numberofrecords > 0)
                {
                    sqltext = "select userid from svg_ta_users where swyxuserid = @swyxuserid and active = 1";
                    using (SqlCommand icheckcommand = new SqlCommand(sqltext, conn))
                    {
                        icheckcommand.Parameters.AddWithValue("@swyxuserid", swyxuserid);
                        userid = (int)icheckcommand.ExecuteScalar();
                    }
                }
                // userid stays 0 when the PBX id has no active VisualGroups user, and the fallback
                // over all queues is then used.
                if (userid > 0)
                {
                    sqltext = "select language from dbo.svg_ta_queuenames inner join dbo.svg_ta_queuemembers on dbo.svg_ta_queuenames.queuenameid = dbo.svg_ta_queuemembers.queuenameid  where userid = @userid and active = 1";
                    using (SqlCommand icheckcommand = new SqlCommand(sqltext, conn))
                    {
                        icheckcommand.Parameters.AddWithValue("@userid", userid);
                        using (SqlDataReader reader1 = icheckcommand.ExecuteReader())
                        {
                            if (reader1.Read())
                            {
                                do
                                {
                                    if (!reader1.IsDBNull(0))
                                    {
                                        switch (reader1.GetInt32(0))
                                        {
                                            case 0:
                                                de++;
                                                break;
                                            case 1:
                                                us++;
                                                break;
                                            case 2:
                                                nl++;
                                                break;
                                            case 3:
                                                fr++;
                                                break;
                                            case 4:
                                                it++;
                                                break;
                                        }
                                    }
                                } while (reader1.Read());
                            }
                            reader1.Close();
                        }
                    }
                }

            }
            if (de > 0 || us > 0 || nl > 0 || fr > 0 || it > 0)
            {
                // A strictly greater count is needed to replace the current choice. With de 2, us
                // 2 and fr 1, de sets maxval 2 and us does not exceed it, so de-DE wins.
                if (de > maxval)
                {
                    maxval = de;
                    s = "de-DE";

                }
                if (us > maxval)
                {
                    maxval = us;
                    s = "en-GB";
                }
                if (nl > maxval)
                {
                    maxval = nl;
                    s = "nl-NL";
                }
                if (fr > maxval)
                {
                    maxval = fr;
                    s = "fr-FR";
                }
                if (it > maxval)
                {
                    maxval = it;
                    s = "it-IT";
                }
            }
            else
            {
                // A second connection is opened for the fallback because the first was closed when
                // its using block ended.
                using (SqlConnection conn = new SqlConnection(constring))
                {
                    conn.Open();
                    string sqltext = String.Format("select language from dbo.svg_ta_queuenames where active = 1");
                    using (SqlCommand icheckcommand = new SqlCommand(sqltext, conn))
                    {
                        using (SqlDataReader reader1 = icheckcommand.ExecuteReader())
                        {
                            if (reader1.Read())
                            {
                                do
                                {
                                    if (!reader1.IsDBNull(0))
                                    {
                                        switch (reader1.GetInt32(0))
                                        {
                                            case 0:
                                                de++;
                                                break;
                                            case 1:
                                                us++;
                                                break;
                                            case 2:
                                                nl++;
                                                break;
                                            case 3:
                                                fr++;
                                                break;
                                            case 4:
                                                it++;
                                                break;
                                        }
                                    }
                                } while (reader1.Read());
                            }
                            reader1.Close();
                        }
                    }
                    pos = 0;
                    if (de > 0)
                    {
                        s = "de-DE";
                        pos++;
                    }
                    if (us > 0)
                    {
                        s = "en-GB";
                        pos++;
                    }
                    if (nl > 0)
                    {
                        s = "nl-NL";
                        pos++;
                    }
                    if (fr > 0)
                    {
                        s = "fr-FR";
                        pos++;
                    }
                    if (it > 0)
                    {
                        s = "it-IT";
                        pos++;
                    }
                    // pos counts distinct languages. Queues with de and fr give 2 and an empty
                    // result; queues that are all de give de-DE.
                    if (pos > 1)
                    {
                        s = string.Empty;
                    }

                }

            }


        }
        catch (Exception ex)
        {
            global_log_to_file("ecr", String.Format("Error in get_language_for_swyxuser: {0}", ex.Message), 8001);

        }
        global_log_to_file("ecr", String.Format("get_language_for_swyxuser returning {0}", s), 8000, 4);

        return s;

    }

    /// <summary>
    /// Returns a value from 0 to 999999 taken from four bytes of RandomNumberGenerator. The bytes
    /// are read as an unsigned integer before the modulo, so the result is never negative.
    /// </summary>
    private static int get_random_number()
    {
        byte[] randombytes = new byte[4];
        using (System.Security.Cryptography.RandomNumberGenerator rng = System.Security.Cryptography.RandomNumberGenerator.Create())
        {
            rng.GetBytes(randombytes);
        }
        return (int)(BitConverter.ToUInt32(randombytes, 0) % 1000000);
    }

    /// <summary>
    /// Certificate callback for REST calls. It accepts any certificate that passed normal
    /// validation. Otherwise it accepts the certificate only when the sender is an HttpWebRequest
    /// whose host equals the configured REST endpoint host, compared case-insensitively. Other
    /// senders, and any error while reading the endpoint, are refused.
    /// </summary>
    private static bool accept_velvodex_certificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors sslPolicyErrors)
    {
        if (sslPolicyErrors == SslPolicyErrors.None)
        {
            return true;
        }
        HttpWebRequest request = sender as HttpWebRequest;
        if (request == null)
        {
            return false;
        }
        try
        {
            // The endpoint is read from the registry on each failed validation, so a changed
            // swyxapiendpoint takes effect without a restart.
            Uri swyxendpoint = new Uri(get_registry_swyxapiendpoint("admin"));
            return String.Compare(request.RequestUri.Host, swyxendpoint.Host, true) == 0;
        }
        catch (Exception)
        {
            return false;
        }
    }
    }
