/*
 * Helpers of the admin page for licences, CDS users and the page's SQL database. Licence counts
 * are cached in the session; every CDS call uses a LibManager built from the session's
 * credentials, which the caller disposes. CDS users are mirrored into svg_ta_swyxusers, and queue
 * users are created or deleted in the CDS. Failures are logged with VGglobal.global_log_to_file
 * instead of thrown, and creation reports them as negative codes.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using SWConfigDataClientLib;
using SWConfigDataClientLib.Proxies.Admin;
using SWConfigDataClientLib.Proxies.GlobalConfig;
using SWConfigDataClientLib.Proxies.Users;

/// <summary>The licence, CDS user and database helpers of the admin page.</summary>
public partial class adminvg
{
    /// <summary>Level of the detail messages (VGglobal writes its own at 4).</summary>
    private const long LogLevelDebug = 4;

    /// <summary>
    /// The licences for the question (VGglobal.get_licenses_glob): kept in the session until the warning sign is
    /// clicked, which removes them so that they are read again.
    /// </summary>
    private void get_licenses_loc(int question, int userid, out bool enhanced, out int numberstandard, out int numberenhanced, out int licensesystem)
    {
        // The outs get these values first because C# needs them assigned on every path, and they
        // are also what get_licenses_glob starts from through its ref parameters.
        enhanced = false;
        numberstandard = 0;
        numberenhanced = 0;
        licensesystem = 0;
        // A cache hit needs both the system value and an int[] under licensenumber, and it ignores
        // question and userid: the first read's result serves every later question until the keys
        // are removed.
        if (Session["licensesystem"] != null && Session["licensenumber"] is int[] numbers)
        {
            enhanced = Convert.ToBoolean(Session["licenseenhanced"]);
            numberstandard = numbers[0];
            numberenhanced = numbers[1];
            licensesystem = Convert.ToInt32(Session["licensesystem"]);
            return;
        }
        // get_licenses_glob takes the enhanced count before the standard count, the reverse of
        // this method's outs.
        VGglobal.get_licenses_glob("admin", question, userid, ref enhanced, ref numberenhanced, ref numberstandard, ref licensesystem);
        Session["licenseenhanced"] = enhanced;
        // Stored as { standard, enhanced }, the order the cache hit reads back by index.
        Session["licensenumber"] = new[] { numberstandard, numberenhanced };
        Session["licensesystem"] = licensesystem;
    }

    /// <summary>A client of the CDS with the login of the session's administrator.</summary>
    private LibManager session_libmanager()
    {
        // A new client on every call: Simple authentication with the user name and password the
        // login stored in the session, against the base URL from the registry; the caller disposes
        // it.
        return new LibManager
        {
            AuthenticationMode = SProxyObject.AuthenticationMode.Simple,
            WSBaseUrl = VGglobal.get_registry_swyxadmin("admin"),
            Username = Convert.ToString(Session["username"]),
            Password = Convert.ToString(Session["password"])
        };
    }

    /// <summary>Copies the CDS users (but the licence user) into svg_ta_swyxusers, from which queue members are chosen.</summary>
    private void get_users_and_groups_for_queue(int licenseuserid)
    {
        try
        {
            using (LibManager libManager = session_libmanager())
            using (SqlConnection conn = new SqlConnection(VGglobal.get_registry_generalconnectionstring("admin")))
            {
                UserDeviceSmallMap devices;
                UserAdminView1PrimaryCollection users = libManager.GetAdminFacade().GetUserAdminView1(false, out devices);
                conn.Open();
                // The licence user is left out by id; every other user is upserted: an update by
                // swyxuserid, and an insert only when that update touched no row, e.g. an unseen
                // id 17 is inserted, a known one only gets its current name. Rows are never
                // deleted here.
                foreach (UserAdminView1Entry user in users.Where(u => u.UserID != licenseuserid))
                {
                    using (SqlCommand update = new SqlCommand("update svg_ta_swyxusers set swyxusername = @name where swyxuserid = @id", conn))
                    {
                        update.Parameters.AddWithValue("@name", user.Name);
                        update.Parameters.AddWithValue("@id", user.UserID);
                        if (update.ExecuteNonQuery() > 0)
                            continue;
                    }
                    using (SqlCommand insert = new SqlCommand("insert into svg_ta_swyxusers (swyxuserid, swyxusername) values (@id, @name)", conn))
                    {
                        insert.Parameters.AddWithValue("@id", user.UserID);
                        insert.Parameters.AddWithValue("@name", user.Name);
                        insert.ExecuteNonQuery();
                    }
                }
                // The count is of all users read, the licence user included.
                VGglobal.global_log_to_file("admin", String.Format("{0} Velvodex users read", users.Count), 3101, LogLevelDebug);
            }
        }
        catch (Exception ex)
        {
            // There is no transaction, so rows written before a failure stay.
            VGglobal.global_log_to_file("admin", String.Format("Error in get_users_and_groups_for_queue {0}", ex.Message), 3102);
        }
    }

    /// <summary>Deletes the CDS users of that name (a failure is logged).</summary>
    private void delete_user_from_velvodex(ref LibManager libManager, string username)
    {
        try
        {
            // The client is created only when the caller has none and is handed back through ref,
            // so one client serves several calls; the caller still disposes it.
            if (libManager == null)
                libManager = session_libmanager();
            using (UserEnum userEnum = libManager.GetUserEnum())
            {
                userEnum.FillByNameFilter(username);
                // The name filter is narrowed to case-insensitive exact matches, snapshotted with
                // ToList before any DeleteUser call; each match is deleted and logged, and no
                // match means no deletion and no log.
                foreach (UserEntry user in userEnum.PrimaryCollection.Where(u => string.Compare(u.Name, username, true) == 0).ToList())
                {
                    userEnum.DeleteUser(user.UserID);
                    VGglobal.global_log_to_file("admin", String.Format("Velvodex user {0} ({1}) deleted", username, user.UserID), 3103, LogLevelDebug);
                }
            }
        }
        catch (Exception ex)
        {
            VGglobal.global_log_to_file("admin", String.Format("Error in delete_user_from_velvodex {0}: {1}", username, ex.Message), 3104);
        }
    }

    /// <summary>Deletes the CDS user of a queue script by its id (a failure is logged).</summary>
    private void remove_script_user_from_velvodex(ref LibManager libManager, int swyxuserid)
    {
        try
        {
            if (libManager == null)
                libManager = session_libmanager();
            // Deletes by id without looking the user up first.
            using (UserEnum userEnum = libManager.GetUserEnum())
                userEnum.DeleteUser(swyxuserid);
        }
        catch (Exception ex)
        {
            VGglobal.global_log_to_file("admin", String.Format("Error in remove_script_user_from_velvodex {0}: {1}", swyxuserid, ex.Message), 3105);
        }
    }

    /// <summary>
    /// Creates the CDS user of a queue (as create_velvodex_queueuser_via_restapi_static does over REST); a normal
    /// queue gets the queue scripts and sound files. Returns 0, or below 0 on failure (-4: the user exists).
    /// </summary>
    private static int create_velvodex_queueuser_static(LibManager libManager, string queuename, ref string errormessage, ref int curuserid, bool normalqueue)
    {
        int funcres = 0;
        try
        {
            GlobalConfigItems globalConfigItems = libManager.GetGlobalConfigItems();
            int qstandardid = 0, qenhancedid = 0, inactiveid = 0;
            // A failure here returns -1 with errormessage set by that call, and like -4 it returns
            // before the final log line, which therefore records only 0 and -6.
            if (VGglobal.GetSmartGroupFeatureProfileIDs_static("admin", libManager, ref qstandardid, ref qenhancedid, ref inactiveid, ref errormessage) < 0)
                return -1;
            using (UserEnum userEnum = libManager.GetUserEnum())
            {
                UserEntry userEntry = new UserEntry();
                userEntry.SetDefaultValues();
                userEntry.Name = queuename;
                userEntry.ShortName = "visgroup";
                userEntry.Comment = "VG Queue";
                userEntry.LocationID = globalConfigItems.DefautLocationID;
                userEntry.AdminProfileID = globalConfigItems.DefaultAdminProfileID;
                // Read from global configuration, -1 when the item is missing.
                userEntry.ProfileID = globalConfigItems.ReadGlobalConfigIntItem("Setup", "AccessProfile", "AllCallsId", -1);
                // The first non-zero of the three profile IDs: with 0, 12 and 30 the queue user
                // gets 12.
                userEntry.FeatureProfileID = qstandardid != 0 ? qstandardid : qenhancedid != 0 ? qenhancedid : inactiveid;
                userEntry.IpPbxLoginAllowed = true;
                userEnum.PrimaryCollection.Add(userEntry);
                userEnum.Update();
                if (userEntry.UserID == -1)
                {
                    errormessage = String.Format("Error creating user {0}, already existing.", queuename);
                    return -4;
                }
                curuserid = userEntry.UserID;
            }
            // Only a normal queue gets the uploads; their return values are not read, so funcres
            // reflects the user creation alone.
            if (normalqueue)
            {
                VGglobal.uploadfiles_static(libManager, curuserid, ref errormessage, false);
                VGglobal.uploadsoundfiles_static(libManager, curuserid, false);
            }
        }
        catch (Exception ex)
        {
            errormessage = String.Format("Error in create_velvodex_queueuser {0}.", ex.Message);
            funcres = -6;
        }
        // Failures are logged at level 0, successes at LogLevelDebug.
        VGglobal.global_log_to_file("admin", String.Format("Returning from create_velvodex_queueuser_static {0}: {1} {2}", queuename, funcres, errormessage), 3106, funcres < 0 ? 0 : LogLevelDebug);
        return funcres;
    }

    /// <summary>
    /// These instance wrappers pass the page's "admin" source or the client straight to the
    /// VGglobal static versions.
    /// </summary>
    private int GetSmartGroupFeatureProfileIDs(LibManager libManager, ref int queueid, ref int reportingid, ref int deactivatedid, ref string errormessage) =>
        VGglobal.GetSmartGroupFeatureProfileIDs_static("admin", libManager, ref queueid, ref reportingid, ref deactivatedid, ref errormessage);

    private int uploadfiles(LibManager libManager, int curuserid, ref string errormessage, bool updatescriptversion) =>
        VGglobal.uploadfiles_static(libManager, curuserid, ref errormessage, updatescriptversion);

    private int uploadsoundfiles(LibManager libManager, int userid, bool updatescriptversion) =>
        VGglobal.uploadsoundfiles_static(libManager, userid, updatescriptversion);

    /// <summary>
    /// After a skill of the user was removed: takes the user out of the queues it joined through its skills
    /// (skill level other than -1, which marks a member added by hand) whose skills it no longer has.
    /// </summary>
    private static void recalculate_queues_for_skillchange_user(SqlConnection conn, int userid)
    {
        // Deletes the user's skill-based memberships of queues that none of its skills lead to:
        // with skill 5 only, queue 8 needing 5 and queue 9 needing 7, rows for queue 9 at level 3
        // go, those for queue 8 and the -1 row for queue 9 stay. A NULL skilllevel also stays, as
        // <> is never true for NULL.
        const string sql = "delete from svg_ta_queuemembers where userid = @userid and skilllevel <> -1 and queuenameid not in "
            + "(select qs.queuenameid from svg_ta_queueskills qs inner join svg_ta_userskills us on us.skillid = qs.skillid where us.userid = @userid)";
        // Runs on the caller's connection, which must already be open.
        using (SqlCommand command = new SqlCommand(sql, conn))
        {
            command.Parameters.AddWithValue("@userid", userid);
            int removed = command.ExecuteNonQuery();
            VGglobal.global_log_to_file("admin", String.Format("recalculate_queues_for_skillchange_user {0}: {1} memberships removed", userid, removed), 3107, LogLevelDebug);
        }
    }

    /// <summary>The number of VisualGroups users (active or not) of the Velvodex user.</summary>
    private static int check_user_already_in_usertabele(SqlConnection conn, int swyxuserid)
    {
        using (SqlCommand command = new SqlCommand("select count(*) from svg_ta_users where swyxuserid = @swyxuserid", conn))
        {
            command.Parameters.AddWithValue("@swyxuserid", swyxuserid);
            // 0 when no row has that swyxuserid; the caller's connection must be open.
            return Convert.ToInt32(command.ExecuteScalar());
        }
    }

    private static void save_skin_for_userid(int swyxuserid, string skin)
    {
        // Opens its own connection; when no user has that swyxuserid the update changes nothing
        // and reports nothing.
        using (SqlConnection conn = new SqlConnection(VGglobal.get_registry_generalconnectionstring("admin")))
        using (SqlCommand command = new SqlCommand("update svg_ta_users set skin = @skin where swyxuserid = @swyxuserid", conn))
        {
            conn.Open();
            command.Parameters.AddWithValue("@skin", skin);
            command.Parameters.AddWithValue("@swyxuserid", swyxuserid);
            command.ExecuteNonQuery();
        }
    }
}
