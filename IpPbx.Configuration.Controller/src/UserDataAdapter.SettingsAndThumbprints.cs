namespace IpPbx.Configuration.Controller
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Entity;
    using System.Data.SqlClient;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;

    using IpPbx.Configuration.Controller.Common;
    using IpPbx.Configuration.Controller.Model;
    using IpPbx.Configuration.Model.Entities;
    using IpPbx.Configuration.Model.Info;
    using IpPbx.X509Certificate;

    using Newtonsoft.Json;

    /// <summary>
    /// Provides access to user related harmonized data.
    /// </summary>
    public partial class UserDataAdapter : Controller
    {
        /// <summary>
        /// Modifies the default media encryption type of a user.
        /// </summary>
        /// <param name="userId">The user whose default media encryption type shall be put.</param>
        /// <param name="defaultMediaEncryptionType">Default media encryption type.</param>
        public void PutDefaultMediaEncryptionType(int userId, int defaultMediaEncryptionType)
        {
            // A missing user is not an error: nothing changes and SaveChanges runs with no pending
            // edits.
            try
            {
                using (IpPbxContext context = this.CreateContext())
                {
                    User result = context.Users.FirstOrDefault(user => user.UserID == userId);
                    if (result != null)
                    {
                        // The column is a short, so values outside -32768..32767 wrap silently in
                        // this unchecked cast (for example 40000 becomes -25536).
                        result.MediaEncryptionType = (short)defaultMediaEncryptionType;
                    }
                    
                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                // Every failure is rethrown through HandleException, so callers see whatever
                // exception type it returns, not the raw EF or SQL error.
                throw this.HandleException(ex);
            }
        }

        /// <summary>
        /// Gets the number of users currently stored in the database.
        /// </summary>
        /// <returns>Count of users.</returns>
        public int GetUsersCount()
        {
            /*
             * If a user with the shortname null and admin doesn't exist
             * any more in the database, the db constraint to create
             * a new  user is no longer valid so the createUser btn
             * needs to get disabled. For that reason the query below
             * counts the users with the above mentioned shortname.
             */

            try
            {
                using (IpPbxContext context = this.CreateContext())
                {
                    // Users whose short name is null or "admin" are counted, not all users; the
                    // result only tells whether that set is empty.
                    return context.Users.Where(x => x.ShortName == null || x.ShortName == "admin").Count();
                }
            }
            catch (Exception ex)
            {
                throw this.HandleException(ex);
            }
        }

        /// <summary>
        /// Gets list with userIds where User.WebView >= 1
        /// </summary>
        /// <returns>List of UserIds</returns>
        public List<int> GetWebViewUserIds()
        {
            try
            {
                using (UserViewContext context = this.CreateUserViewContext())
                {
                    // This returns whatever rows UserWebView exposes; the WebView >= 1 filter
                    // lives in the view, not in this query.
                    return context.UserWebView.Select(user => user.UserID).ToList();
                }
            }
            catch (Exception ex)
            {
                throw this.HandleException(ex);
            }
        }
        
        /// <summary>
        /// Gets the number of groups currently stored in the database.
        /// </summary>
        /// <returns>Count of groups.</returns>
        public int GetGroupsCount()
        {
            try
            {
                using (IpPbxContext context = this.CreateContext())
                {
                    return context.Groups.Count();
                }
            }
            catch (Exception ex)
            {
                throw this.HandleException(ex);
            }
        }

        /// <summary>
        /// Checks if there are routing users and create new if necessary.
        /// </summary>
        /// <param name="defaultFeatureProfileId">Default feature profile id.</param>
        /// <param name="freeDefaultProfiles">Number of free default profiles.</param>
        /// <param name="noRoutingUserNames">Out string with comma sep. list of user names where no routing user.</param>
        /// <param name="newRoutingUserNames">Out string with comma sep. list of new routing user names.</param>
        public void CheckRoutingUsers(int defaultFeatureProfileId, int freeDefaultProfiles, out string noRoutingUserNames, out string newRoutingUserNames)
        {
            try
            {
                using (IpPbxContext context = this.CreateContext())
                {
                    // The device and federated identity owners are loaded once up front, so the
                    // loops and the final filter below do not query these tables again per user.
                    List<int> usersWithLorveniaDevice = context.UserLorveniaDevices.Select(x => x.UserID).Distinct().ToList();
                    List<int> usersWithFederatedIdentity = context.FederatedIdentities.Select(x => x.UserId).Distinct().ToList();

                    // Routing users that still have any way to log in are no longer valid routing
                    // users; they are collected so their short name can be cleared below.
                    Dictionary<int, User> candidates = context.Users.Where(x => x.ShortName == "routing" && (x.IpPbxLoginAllowed || x.WindowsLoginAllowed || x.SIPLoginAllowed || x.FederatedLoginAllowed || !string.IsNullOrEmpty(x.LanPhonePin) || x.LanPhoneAutoLogin)).ToDictionary(x => x.UserID);

                    // A routing user also stops being valid once it owns a LORVENIA device, even with
                    // every login flag off, so device owners are added to the candidates here.
                    foreach (int userId in usersWithLorveniaDevice)
                    {
                        if (candidates.ContainsKey(userId))
                        {
                            // Users already collected by the query above are skipped to avoid a
                            // second lookup.
                            continue;
                        }

                        User foundUser = context.Users.FirstOrDefault(x => x.UserID == userId);
                        // CompareOrdinal is case sensitive, so a short name such as "Routing" is
                        // not treated as a routing user here.
                        if ((foundUser != null) && (string.CompareOrdinal(foundUser.ShortName, "routing") == 0))
                        {
                            candidates[foundUser.UserID] = foundUser;
                        }
                    }

                    // Owning a federated identity disqualifies a routing user in the same way as
                    // owning a device.
                    foreach (int userId in usersWithFederatedIdentity)
                    {
                        if (candidates.ContainsKey(userId))
                        {
                            continue;
                        }

                        User foundUser = context.Users.FirstOrDefault(x => x.UserID == userId);
                        if ((foundUser != null) && (string.CompareOrdinal(foundUser.ShortName, "routing") == 0))
                        {
                            candidates[foundUser.UserID] = foundUser;
                        }
                    }

                    // A profile id of 0 means no default profile is given, so feature profiles are
                    // left untouched.
                    if (defaultFeatureProfileId != 0)
                    {
                        // Only the first freeDefaultProfiles candidates get the profile; with 3
                        // candidates and 2 free profiles, the third keeps its old profile.
                        int free = freeDefaultProfiles;
                        candidates.Values.Where(x => string.CompareOrdinal(x.ShortName, "routing") == 0)
                            .ToList()
                            .ForEach(x =>
                                         {
                                             // The local counter is captured by the lambda, so the
                                             // decrement is shared across every iteration.
                                             if (free > 0)
                                             {
                                                 x.FeatureProfileID = defaultFeatureProfileId;
                                                 free--;
                                             }
                                         });
                    }

                    // This must run after the profile step, because that step selects candidates
                    // by the "routing" short name being cleared here.
                    candidates.Values.ToList().ForEach(x => x.ShortName = null);

                    // The database filter runs first; the device and identity lists are then
                    // checked in memory. Users cleared above are not picked up here, because they
                    // still have a login or a device.
                    List<User> newRoutingUsers = context.Users.Where(x => x.ShortName == null && !x.IpPbxLoginAllowed && !x.WindowsLoginAllowed && !x.SIPLoginAllowed && !x.FederatedLoginAllowed && string.IsNullOrEmpty(x.LanPhonePin) && !x.LanPhoneAutoLogin).ToList().Where(x => !usersWithLorveniaDevice.Contains(x.UserID) && !usersWithFederatedIdentity.Contains(x.UserID)).ToList();
                    newRoutingUsers.ForEach(x =>
                    {
                        x.ShortName = "routing";
                    });

                    // One SaveChanges commits the profile changes, the cleared names and the new
                    // routing names together.
                    context.SaveChanges();

                    // The out strings hold display names joined with ", ", and are empty when no
                    // user changed.
                    noRoutingUserNames = string.Join(", ", candidates.Values.Select(x => x.Name));
                    newRoutingUserNames = string.Join(", ", newRoutingUsers.Select(x => x.Name));
                }
            }
            catch (Exception ex)
            {
                throw this.HandleException(ex);
            }
        }

        /// <summary>
        /// Applies automatic short name by user id.
        /// </summary>
        /// <param name="userId">User id.</param>
        /// <param name="isRouting">Flag if set to true for first routing user.</param>
        /// <returns>Result if saved (true) or not (false) to the database.</returns>
        public bool ApplyAutomaticShortName(int userId, out bool isRouting)
        {
            try
            {
                using (IpPbxContext context = this.CreateContext())
                {
                    // The out value is set before any early return, so callers always receive
                    // false unless the user becomes routing.
                    isRouting = false;

                    User foundUser = context.Users.FirstOrDefault(x => x.UserID == userId);
                    if (foundUser == null)
                    {
                        return false;
                    }

                    // A user with any other short name is left alone; only empty or "routing"
                    // names are managed automatically.
                    if (!string.IsNullOrEmpty(foundUser.ShortName))
                    {
                        if (!"routing".Equals(foundUser.ShortName))
                        {
                            return false;
                        }
                    }

                    bool lorveniaExist = context.UserLorveniaDevices.Any(x => x.UserID == userId);
                    bool fedIdExist = context.FederatedIdentities.Any(x => x.UserId == userId);
                    // These are the same rules CheckRoutingUsers uses: no login method at all, no
                    // device and no federated identity.
                    if (!foundUser.IpPbxLoginAllowed && !foundUser.WindowsLoginAllowed && !foundUser.SIPLoginAllowed && !foundUser.FederatedLoginAllowed && string.IsNullOrEmpty(foundUser.LanPhonePin) && !foundUser.LanPhoneAutoLogin && !lorveniaExist && !fedIdExist)
                    {
                        foundUser.ShortName = "routing";
                        isRouting = true;
                    }
                    else
                    {
                        // A former routing user that now has a login method loses the routing
                        // name.
                        foundUser.ShortName = null;
                        isRouting = false;
                    }

                    // This returns false when nothing changed, for example when the user was
                    // already routing, even though the user exists.
                    return context.SaveChanges() > 0;
                }
            }
            catch (Exception ex)
            {
                throw this.HandleException(ex);
            }
        }
        
        /// <summary>
        /// Gets all information about the extension number mappings of this group.
        /// </summary>
        /// <param name="groupId">The group id to process.</param>
        /// <returns>The list of extension number mappings.</returns>
        [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times", Justification = "Error in rule caused by lambda expression")]
        public List<GroupNumberViewEntry> GetGroupNumberMappings(int groupId)
        {
            try
            {
                using (UserViewContext context = this.CreateUserViewContext())
                {
                    // The query is read-only, so change tracking is turned off and the entities
                    // are not tracked.
                    context.Configuration.AutoDetectChangesEnabled = false;
                    return context.GroupNumberView
                        .Where(x => x.GroupId == groupId)
                        .AsNoTracking()
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                throw this.HandleException(ex);
            }
        }

        /// <summary>
        /// Gets all information about the extension number mappings of this user.
        /// </summary>
        /// <param name="userId">The user id to process.</param>
        /// <returns>The list of extension number mappings.</returns>
        [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times", Justification = "Error in rule caused by lambda expression")]
        public List<UserNumberViewEntry> GetUserNumberMappings(int userId)
        {
            try
            {
                using (UserViewContext context = this.CreateUserViewContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;
                    return context.UserNumberView
                        .Where(x => x.UserId == userId)
                        .AsNoTracking()
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                throw this.HandleException(ex);
            }
        }

        /// <summary>
        /// Gets the widget configuration (JSON).
        /// </summary>
        /// <param name="userId">User ID.</param>
        /// <returns>Widget configuration.</returns>
        public string GetWidgetConfig(int userId)
        {
            try
            {
                using (IpPbxContext context = this.CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;
                    // This returns null when the user has no stored layout.
                    return context.UserWidgetConfigurations.Where(x => x.UserId == userId).Select(x => x.ConfigJson).FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw this.HandleException(ex);
            }
        }

        /// <summary>
        /// Sets the widget configuration (JSON).
        /// </summary>
        /// <param name="userId">User ID.</param>
        /// <param name="config">Widget configuration (JSON).</param>
        public void PutWidgetConfig(int userId, string config)
        {
            try
            {
                using (IpPbxContext context = this.CreateContext())
                {
                    // This is an upsert with one row per user; two concurrent first writes can
                    // both take the insert path.
                    UserWidgetConfiguration foundConfig = context.UserWidgetConfigurations.FirstOrDefault(x => x.UserId == userId);
                    if (foundConfig == null)
                    {
                        foundConfig = new UserWidgetConfiguration()
                                          {
                                              UserId = userId,
                                              ConfigJson = config
                                          };
                        context.UserWidgetConfigurations.Add(foundConfig);
                    }
                    else
                    {
                        foundConfig.ConfigJson = config;
                    }

                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw this.HandleException(ex);
            }
        }

        /// <summary>
        /// Sets the lanphone pin.
        /// </summary>
        /// <param name="userId">The user id.</param>
        /// <param name="value">The value.</param>
        /// <returns>
        /// Result code of the stored procedure. 0 if successful.
        /// </returns>
        public int SetLanPhonePin(int userId, string value)
        {
            try
            {
                using (UserViewContext context = this.CreateUserViewContext())
                {
                    // The PIN is set through the stored procedure, not by editing the entity, so
                    // any rules for storing it live in the database.
                    var userIdParam = new SqlParameter
                    {
                        ParameterName = "@UserID",
                        SqlDbType = SqlDbType.Int,
                        Direction = ParameterDirection.Input,
                        Value = userId,
                        Precision = 10,
                        Scale = 0
                    };

                    // Values longer than 16 characters are truncated by SqlClient to fit the
                    // declared size.
                    var valueParam = new SqlParameter
                    {
                        ParameterName = "@value",
                        SqlDbType = SqlDbType.NVarChar,
                        Direction = ParameterDirection.Input,
                        Value = value,
                        Size = 16
                    };

                    // SqlClient sends no value for a CLR null, so DBNull is required to pass SQL
                    // NULL and clear the PIN.
                    if (valueParam.Value == null)
                    {
                        valueParam.Value = DBNull.Value;
                    }

                    var procResultParam = new SqlParameter
                    {
                        ParameterName = "@procResult",
                        SqlDbType = SqlDbType.Int,
                        Direction = ParameterDirection.Output
                    };

                    // No transaction is forced around the procedure, so it runs in autocommit
                    // unless it opens its own transaction.
                    context.Database.ExecuteSqlCommand(
            TransactionalBehavior.DoNotEnsureTransaction,
            "EXEC @procResult = [dbo].[ixtenex_SetLanPhonePin] @UserID, @value",
            userIdParam,
            valueParam,
            procResultParam);
                    // Output parameters are filled once the command completes, so the value can be
                    // read here.
                    return (int)procResultParam.Value;
                }
            }
            catch (Exception ex)
            {
                throw this.HandleException(ex);
            }
        }

        /// <summary>
        /// Increases the amount of voicemails.
        /// </summary>
        /// <param name="userId">The user id.</param>
        /// <returns>
        /// New amount of voicemails.
        /// </returns>
        public int IncreaseVoicemail(int userId)
        {
            try
            {
                using (UserViewContext context = this.CreateUserViewContext())
                {
                    var userIdParam = new SqlParameter
                    {
                        ParameterName = "@UserID",
                        SqlDbType = SqlDbType.Int,
                        Direction = ParameterDirection.Input,
                        Value = userId,
                        Precision = 10,
                        Scale = 0
                    };

                    var procResultParam = new SqlParameter
                    {
                        ParameterName = "@procResult",
                        SqlDbType = SqlDbType.Int,
                        Direction = ParameterDirection.Output
                    };

                    // The new count comes back as a result set, not as the procedure's return
                    // value, so the output parameter is not read.
                    List<VoicemailReturnModel> resultModels = context.Database.SqlQuery<VoicemailReturnModel>(
            "EXEC @procResult = [dbo].[ixtenex_IncreaseVoicemail] @UserID",
            userIdParam,
            procResultParam).ToList();
                    // An empty result set gives 0.
                    return resultModels.FirstOrDefault()?.NewVoicemail ?? 0;
                }
            }
            catch (Exception ex)
            {
                throw this.HandleException(ex);
            }
        }

        /// <summary>
        /// Sets the new number of voicemails.
        /// </summary>
        /// <param name="userId">The user id.</param>
        /// <param name="num">The amount.</param>
        /// <returns>
        /// New amount of voicemails.
        /// </returns>
        public int SetNewVoicemailNum(int userId, int num)
        {
            try
            {
                using (UserViewContext context = this.CreateUserViewContext())
                {
                    var userIdParam = new SqlParameter
                    {
                        ParameterName = "@UserID",
                        SqlDbType = SqlDbType.Int,
                        Direction = ParameterDirection.Input,
                        Value = userId,
                        Precision = 10,
                        Scale = 0
                    };

                    var numParam = new SqlParameter
                    {
                        ParameterName = "@Num",
                        SqlDbType = SqlDbType.Int,
                        Direction = ParameterDirection.Input,
                        Value = num,
                        Precision = 10,
                        Scale = 0
                    };

                    var procResultParam = new SqlParameter
                    {
                        ParameterName = "@procResult",
                        SqlDbType = SqlDbType.Int,
                        Direction = ParameterDirection.Output
                    };

                    List<VoicemailReturnModel> resultModels = context.Database.SqlQuery<VoicemailReturnModel>(
            "EXEC @procResult = [dbo].[ixtenex_SetNewVoicemailNum] @UserID, @Num",
            userIdParam,
            numParam,
            procResultParam).ToList();
                    // An empty result set gives 0, which callers cannot tell apart from a real
                    // count of zero.
                    return resultModels.FirstOrDefault()?.NewVoicemail ?? 0;
                }
            }
            catch (Exception ex)
            {
                throw this.HandleException(ex);
            }
        }

        /// <summary>
        /// Gets the Password Policy state (enabled/disabled)
        /// </summary>
        /// <param name="userId">The user id.</param>
        public bool GetPasswordPolicyEnabled(int userId)
        {
            try
            {
                using (UserViewContext context = this.CreateUserViewContext())
                {
                    var userIdParam = new SqlParameter
                    {
                        ParameterName = "@UserID",
                        SqlDbType = SqlDbType.Int,
                        Direction = ParameterDirection.Input,
                        Value = userId,
                        Precision = 10,
                        Scale = 0
                    };

                    // A user value of 2 means "inherit", so the global default is used; any other
                    // value is taken as is. The CROSS JOIN assumes GlobalConfig has one row.
                    string query = "SELECT case when Users.PasswordPolicyEnabled=2 then GlobalConfig.DefaultPasswordPolicyEnabled else Users.PasswordPolicyEnabled end as PasswordPolicyEnabled FROM Users CROSS JOIN GlobalConfig where Users.UserID=@UserID";

                    // The column must map to a byte (tinyint); an unknown user gives the default
                    // 0, which reads as disabled.
                    var result = context.Database.SqlQuery<byte>(query, userIdParam).ToList().FirstOrDefault();
                    if (result > 0)
                        return true;
                    else
                        return false;
                }
            }
            catch (Exception ex)
            {
                throw this.HandleException(ex);
            }
        }

        /// <summary>
        /// Sets the the password of the user as expired
        /// </summary>
        /// <param name="userId">The user id.</param>
        public bool SetPasswordExpired(int userId, bool passwordExpired)
        {
            try
            {
                using (UserViewContext context = this.CreateUserViewContext())
                {
                    var userIdParam = new SqlParameter
                    {
                        ParameterName = "@UserID",
                        SqlDbType = SqlDbType.Int,
                        Direction = ParameterDirection.Input,
                        Value = userId,
                        Precision = 10,
                        Scale = 0
                    };

                    var expiredParam = new SqlParameter
                    {
                        ParameterName = "@Expired",
                        SqlDbType = SqlDbType.Bit,
                        Direction = ParameterDirection.Input,
                        Value = passwordExpired,
                        Precision = 10,
                        Scale = 0
                    };

                    string query = "update dbo.Users set PasswordExpired = @Expired where UserID=@UserID";

                    // This returns true only when a row was updated, so an unknown user id gives
                    // false.
                    var result = context.Database.ExecuteSqlCommand(query, expiredParam, userIdParam);

                    if (result > 0)
                        return true;
                    else
                        return false;
                }
            }
            catch (Exception ex)
            {
                throw this.HandleException(ex);
            }
        }

        /// <summary>
        /// Gets the certificate for a specific user.
        /// </summary>
        /// <param name="userId">The user id.</param>
        /// <param name="thumbprint">The out parameter gets set with the thumbprint.</param>
        /// <param name="certificateAvailable">Out parameter gets set with the value if a certificate is there but does not have a private key.</param>
        /// <returns>If user and certificate found return true otherwise false.</returns>
        [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times", Justification = "Error in rule caused by lambda expression")]
        public bool GetThumbprint(int userId, out string thumbprint, out bool certificateAvailable)
        {
            // The out values are set before the try so they are assigned on every return path.
            certificateAvailable = false;
            thumbprint = string.Empty;
            try
            {
                using (IpPbxContext context = this.CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;

                    User user = context.Users.FirstOrDefault(u => u.UserID == userId);
                    if (user == null)
                    {
                        return false;
                    }

                    // A user without a thumbprint returns false, the same as an unknown user.
                    if (!string.IsNullOrEmpty(user.CertificateThumbprint))
                    {
                        // The thumbprint is returned in lower case, but the certificate lookup
                        // compares the stored value as is, relying on database collation for case.
                        thumbprint = user.CertificateThumbprint.ToLower();
                        certificateAvailable = context.Certificates.Any(cert => cert.CertificateThumbprint == user.CertificateThumbprint);
                        return true;
                    }

                    return false;
                }
            }
            catch (Exception ex)
            {
                throw this.HandleException(ex);
            }
        }
        
        /// <summary>
        /// Sets the certificate for a specific user.
        /// </summary>
        /// <param name="UserID">The user id.</param>
        /// <param name="Thumbprint">The new thumbprint.</param>
        /// <param name="OldThumbprint">Out parameter gets set with the old thumbprint.</param>
        /// <returns>If user found true otherwise false.</returns>
        public bool SetThumbprint(int UserID, string Thumbprint, out string OldThumbprint)
        {
            try
            {
                // This stays empty when the user had no earlier thumbprint.
                OldThumbprint = string.Empty;

                using (IpPbxContext context = this.CreateContext())
                {
                    User user = context.Users.FirstOrDefault(u => u.UserID == UserID);
                    if (user != null)
                    {
                        if (!string.IsNullOrEmpty(user.CertificateThumbprint))
                        {
                            OldThumbprint = user.CertificateThumbprint;
                        }

                        // The user's previous certificate row is removed so it is not left
                        // orphaned when the user is bound to a new thumbprint.
                        Certificate cert = context.Certificates.FirstOrDefault(c => c.CertificateThumbprint == user.CertificateThumbprint);
                        if (cert != null)
                        {
                            OldThumbprint = cert.CertificateThumbprint.ToLower();
                            context.Certificates.Remove(cert);
                        }

                        // A null Thumbprint throws here, before anything is saved.
                        user.CertificateThumbprint = Thumbprint.ToLower();
                        context.SaveChanges();

                        return true;
                    }

                    return false;
                }
            }
            catch (Exception ex)
            {
                throw this.HandleException(ex);
            }
        }
        
        /// <summary>
        /// Gets the thumbprints.
        /// </summary>
        /// <returns>List of thumbprints.</returns>
        public List<string> GetThumbprints()
        {
            try
            {
                using (IpPbxContext context = this.CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;
                    // Users with a null thumbprint are also left out, because the comparison on
                    // Length evaluates to NULL in SQL.
                    return context.Users
                        .Where(u => u.CertificateThumbprint.Length != 0)
                        .Select(u => u.CertificateThumbprint.ToLower())
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                throw this.HandleException(ex);
            }
        }

        /// <summary>
        /// Model class to return the stored procedure result.
        /// </summary>
        private class VoicemailReturnModel
        {
            /// <summary>
            /// The property name must match the column the procedures return, because SqlQuery maps
            /// the result by name.
            /// </summary>
            public int NewVoicemail { get; set; }
        }
    }
}
