/*
 * Reads and writes login data for phone-system users through two database contexts. The security
 * context holds credentials, credential history, identities, password reset requests and admin
 * profiles; the main configuration context holds users, global settings, internal numbers and mail
 * servers. Most public methods open their own context in a using block and rethrow any failure as
 * the exception HandleException returns, so entities leave each method with their context already
 * disposed. Password writes go through PutUserCredentials, which archives the old hash, clears
 * pending reset requests, copies in the new values and trims the history that IsPasswordNew later
 * checks.
 */
using SWConfigDataSharedLib.Globalization;
using SWConfigDataSharedLib.Security;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using System.Data.Entity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using IpPbx.Configuration.Model;

namespace IpPbx.Configuration.Controller
{
    public class LoginDataAdapter : Common.Controller
    {
        public LoginDataAdapter()
        {
        }

        /// <summary>
        /// Passes the connection string to the base class and also assigns it to ConnectionString.
        /// </summary>
        public LoginDataAdapter(string connectionString)
            : base(connectionString)
        {
            ConnectionString = connectionString;
        }

        #region Get and Set credentials
        /// <summary>
        /// Returns the first admin profile whose Name equals name, or null if none matches. Include
        /// loads AdminProfileEntries in the same query, because the context is disposed before the
        /// caller reads them.
        /// </summary>
        public AdminProfile GetAdminProfile(string name)
        {
            try
            {
                using (var context = CreateSecurityContext())
                {
                    return context
                        .AdminProfiles
                        .Where(x => x.Name == name)
                        .Include(x => x.AdminProfileEntries)
                        .FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Resolves the effective policy for one user. A per-user setting of Yes or any other
        /// non-default value decides directly, while ServerDefault defers to the first
        /// GlobalConfigs row.
        /// </summary>
        public bool IsPasswordPolicyEnabled(int userId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // For an unknown userId, FirstOrDefault on this projection gives the enum
                    // type's default value rather than null, and the checks below treat it like a
                    // stored setting.
                    var isPolicyEnabled = context.Users.Where(x => x.UserID == userId)
                        .Select(x => x.PasswordPolicyEnabled)
                        .FirstOrDefault();

                    // Example: a user set to ServerDefault while the global
                    // DefaultPasswordPolicyEnabled is Yes gives true. A user value that is neither
                    // ServerDefault nor Yes gives false without reading GlobalConfigs.
                    if (isPolicyEnabled == UserPasswordPolicy.ServerDefault)
                        return context.GlobalConfigs
                                   .Select(x => x.DefaultPasswordPolicyEnabled)
                                   .FirstOrDefault() == DefaultPasswordPolicy.Yes;

                    return isPolicyEnabled == UserPasswordPolicy.Yes;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Server-wide variant that is true only when the first GlobalConfigs row has
        /// DefaultPasswordPolicyEnabled set to Yes. With no rows, the comparison uses the enum's
        /// default value.
        /// </summary>
        public bool IsPasswordPolicyEnabled()
        {
            try
            {
                using (var context = CreateContext())
                {
                    return context.GlobalConfigs
                               .Select(x => x.DefaultPasswordPolicyEnabled)
                               .FirstOrDefault() == DefaultPasswordPolicy.Yes;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Returns the RequiredSecurityLevel of the user's identity. If no identity has that
        /// userId, FirstOrDefault on a numeric projection gives 0.
        /// </summary>
        public short GetRequiredSecurityLevel(int userId)
        {
            try
            {
                using (var context = CreateSecurityContext())
                {
                    return context.UserIdentities.Where(x => x.UserId == userId)
                                                 .Select(x => x.RequiredSecurityLevel)
                                                 .FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Stores the given login and password through PutUserCredentials, which updates an
        /// existing row or adds a new one. The callback runs only after the using block has closed
        /// the context and only if nothing threw. It receives a masked NewValue instead of the
        /// password.
        /// </summary>
        public void SetUserCredentials(int userId, string login, string password, bool expired, Action<ChangeInfo> onChange, DateTimeOffset? notValidAfter = null)
        {
            try
            {
                using (var context = CreateSecurityContext())
                {
                    // NotValidAfter stays null unless the caller supplies a value.
                    var credentials = new UserCredentials
                    {
                        UserId = userId,
                        Login = login,
                        Password = password,
                        Expired = expired,
                        NotValidAfter = notValidAfter
                    };

                    PutUserCredentials(context, credentials);
                }

                onChange?.Invoke(new ChangeInfo
                {
                    ItemAttributeName = "Password",
                    ItemId = userId,
                    ItemName = login,
                    NewValue = "****",
                    OldValue = "",
                    ParentName = login,
                    Type = KindOfChange.SuccessfulPasswordChange
                });
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Removes a user's credentials after copying their hash and salt into the credential
        /// history, so the removed password stays among the entries IsPasswordNew compares. When
        /// the user has no credentials, the method returns early and onChange is not called.
        /// </summary>
        public void ResetUserCredentials(int userId, Action<ChangeInfo> onChange)
        {
            try
            {
                using (var context = CreateSecurityContext())
                {
                    var credentials = context.UserCredentials
                        .FirstOrDefault(x => x.UserId == userId);


                    if (credentials == null)
                        return;
                    context.UserCredentialHistory.Add(new UserCredentialHistoryEntry
                    {
                        UserId = credentials.UserId,
                        Login = credentials.Login,
                        IpPbxPasswordHash = credentials.IpPbxPasswordHash,
                        Salt = credentials.Salt,
                        CreatedAt = DateTimeOffset.Now
                    });

                    // The callback fires before SaveChanges. Its empty NewValue and masked
                    // OldValue mark a removal, the reverse of SetUserCredentials.
                    onChange?.Invoke(new ChangeInfo
                    {
                        ItemAttributeName = "Password",
                        ItemId = userId,
                        ItemName = credentials.Login,
                        NewValue = "",
                        OldValue = "*****",
                        ParentName = credentials.Login,
                        Type = KindOfChange.SuccessfulPasswordChange
                    });

                    context.UserCredentials.Remove(credentials);

                    // One SaveChanges call writes the history row and the removal together.
                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Sets or clears the Expired flag on stored credentials. False means the user has no
        /// credentials row; true means the flag was assigned, even if it already had that value.
        /// </summary>
        public bool SetUserCredentialsExpiration(int userId, bool expired)
        {
            try
            {
                using (var context = CreateSecurityContext())
                {
                    var credentials = context.UserCredentials
                                             .FirstOrDefault(x => x.UserId == userId);
                    if (credentials == null)
                        return false;

                    credentials.Expired = expired;
                    context.SaveChanges();

                    return true;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Unlike the other setters, this also returns false when IpPbxLoginAllowed already equals
        /// value, so true means a real change was saved.
        /// </summary>
        public bool SetUserIpPbxAllowed(int userId, bool value)
        {
            try
            {
                using (var context = CreateSecurityContext())
                {
                    var user = context.UserLegacyView
                                         .FirstOrDefault(x => x.UserId == userId);

                    if ((user == null) || user.IpPbxLoginAllowed == value)
                        return false;

                    user.IpPbxLoginAllowed = value;

                    context.SaveChanges();

                    return true;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Changes only the Login stored in UserCredentials. The login in UserLegacyView is changed
        /// separately, by SetLoginInUserTable.
        /// </summary>
        public bool SetUserCredentialsLogin(int userId, string login)
        {
            try
            {
                using (var context = CreateSecurityContext())
                {
                    var credentials = context.UserCredentials
                                             .FirstOrDefault(x => x.UserId == userId);
                    if (credentials == null)
                        return false;

                    credentials.Login = login;

                    context.SaveChanges();

                    return true;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// The row edited here comes from UserLegacyView, not UserCredentials, despite the variable
        /// name. False means no such user row.
        /// </summary>
        public bool SetLoginInUserTable(int userId, string login)
        {
            try
            {
                using (var context = CreateSecurityContext())
                {
                    var credentials = context.UserLegacyView
                                             .FirstOrDefault(x => x.UserId == userId);
                    if (credentials == null)
                        return false;

                    credentials.Login = login;

                    context.SaveChanges();

                    return true;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Finds credentials by login or display name, optionally limited to a tenant domain
        /// written after '@'. roles receives the user's roles, or an empty list, never null.
        /// displayNameMatch is true only when the search text equals the record's Name and differs
        /// from its Login.
        /// </summary>
        public FullUserCredentials GetUserFullCredentials(string login, out List<UserRole> roles, out bool displayNameMatch)
        {
            try
            {
                using (var context = CreateSecurityContext())
                {
                    FullUserCredentials credentials = null;
                    var domain = string.Empty;
                    // Example: "name@domain" gives login "name" and domain "domain". Only the
                    // first and last parts are used, so "a@b@c" gives login "a" and domain "c".
                    // Text such as "name@", whose split leaves one part, keeps an empty domain and
                    // an unchanged login, '@' included.
                    var loginParts = login.Split(new[] { '@' }, StringSplitOptions.RemoveEmptyEntries);
                    if (loginParts.Length > 1)
                    {
                        domain = loginParts.Last();
                        login = loginParts.First();
                    }

                    // Without a domain, the first row whose Login or Name matches is taken from
                    // any tenant. With a domain, TenantDomain must match as well.
                    credentials = 
                        string.IsNullOrEmpty(domain) ? 
                            context.FullUserCredentials.FirstOrDefault(x => (x.Login == login || x.Name == login)) : 
                            context.FullUserCredentials.FirstOrDefault(x => (x.Login == login || x.Name == login) && x.TenantDomain == domain);

                    roles = credentials != null ?
                                context.UserRoles
                                       .Where(x => x.UserId == credentials.UserId)
                                       .ToList() :
                                new List<UserRole>();

                    // Example: a record with Name "Bob" and Login "bob1" found by "Bob" gives
                    // true, and found by "bob1" gives false. string.Equals here is ordinal and
                    // case-sensitive.
                    displayNameMatch = credentials != null && login.Equals(credentials.Name) && !login.Equals(credentials.Login);
                    return credentials;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Returns the user's credentials row, or null when there is none.
        /// </summary>
        public UserCredentials GetUserCredentials(int userId)
        {
            try
            {
                using (var context = CreateSecurityContext())
                {
                    return context.UserCredentials
                                  .FirstOrDefault(x => x.UserId == userId);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Deletes without writing a history entry, unlike ResetUserCredentials. Returns false when
        /// there was nothing to delete.
        /// </summary>
        public bool DeleteUserCredentials(int userId)
        {
            try
            {
                using (var context = CreateSecurityContext())
                {
                    var credentials = context.UserCredentials
                                             .FirstOrDefault(x => x.UserId == userId);
                    if (credentials == null)
                        return false;

                    context.UserCredentials.Remove(credentials);
                    context.SaveChanges();

                    return true;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Shared write path for SetUserCredentials and MigrateUserCredentials; the caller owns the
        /// context. It saves twice: first the credentials, any history entry and the removed reset
        /// requests, then again inside TrimCredentialHistory.
        /// </summary>
        private UserCredentials PutUserCredentials(SecurityContext context, UserCredentials credentials)
        {
            var existingCredentials = context.UserCredentials.FirstOrDefault(x => x.UserId == credentials.UserId);

            if (existingCredentials == null)
            {
                // A new user's entity is added as given. DbSet.Add returns the same object, so
                // both arguments to ApplyPropertyValues below are then one instance.
                existingCredentials = context.UserCredentials.Add(credentials);
            }
            else
            {
                // Before overwriting, the current hash and salt are archived with the current
                // time. The replaced password thus joins the history that IsPasswordNew checks.
                context.UserCredentialHistory.Add(new UserCredentialHistoryEntry
                {
                    UserId = existingCredentials.UserId,
                    Login = existingCredentials.Login,
                    IpPbxPasswordHash = existingCredentials.IpPbxPasswordHash,
                    Salt = existingCredentials.Salt,
                    CreatedAt = DateTimeOffset.Now
                });
            }

            // Pending reset requests for this user are deleted, so a token issued before this
            // change can no longer be found by GetUserPasswordResetRequest.
            context.UserPasswordResetRequests.RemoveRange(context.UserPasswordResetRequests.Where(x => x.UserId == credentials.UserId));

            // existingCredentials is the entity the context tracks, so the values copied onto it
            // are what SaveChanges writes.
            EntityOperations.ApplyPropertyValues(existingCredentials, credentials);

            context.SaveChanges();

            // The history entry must be saved first: the trim query reads from the database and
            // would not see an unsaved entry.
            TrimCredentialHistory(context, credentials.UserId);

            return existingCredentials;
        }

        /// <summary>
        /// Keeps the three newest history entries per user, by CreatedAt, and deletes the rest.
        /// Example: five entries lose the two oldest; with three or fewer nothing is deleted,
        /// though SaveChanges still runs.
        /// </summary>
        private void TrimCredentialHistory(SecurityContext context, int userId)
        {
            var credentialEntriesToDelete = context.UserCredentialHistory.Where(x => x.UserId == userId)
                                                                         .OrderByDescending(x => x.CreatedAt)
                                                                         .Skip(3)
                                                                         .ToList();

            credentialEntriesToDelete.ForEach(x => context.UserCredentialHistory.Remove(x));
            context.SaveChanges();
        }

        #endregion

        /// <summary>
        /// Moves legacy users that have an IpPbxPassword, are allowed to log in and have no
        /// UserCredentials row into UserCredentials, decrypting each legacy password and storing it
        /// through PutUserCredentials. Returns the migrated logins. When defaultSipRealm is set,
        /// sipCredentials also receives one record per user for Name and, if different, one for
        /// Login. There is no HandleException wrapper, so exceptions propagate unchanged.
        /// </summary>
        public List<string> MigrateUserCredentials(string defaultSipRealm, out List<SipCredentials> sipCredentials)
        {
            sipCredentials = new List<SipCredentials>();
            SCrypt sCrypt = new SCrypt();
            var users = new List<UserCredentials>();
            var logins = new List<string>();

            // Localized prefix for generated logins, which take the form prefix_number.
            var generateUserSuffix = SResourceManager.Localize(SStringResources.GenerateUserSuffix);

             Dictionary<int?, string> internalNumberDict;
            using (IpPbxContext context = base.CreateContext())
            {
                 // Maps each user to one non-fax internal number. When a user has several, GroupBy
                 // plus FirstOrDefault picks one with no defined order. The dictionary is built
                 // and its context closed before the security context opens.
                 internalNumberDict = context.InternalNumbers.Where(x => !x.IsFaxNumber && x.UserID.HasValue).GroupBy(x => x.UserID).Select(x => x.FirstOrDefault()).ToDictionary(x => x.UserID, y=>y.Number);
            }

            using (var context = CreateSecurityContext())
            {
                // This stays an IQueryable, so Contains becomes part of the single SQL query below
                // instead of loading every id.
                var alreadyMigratedUsers = context.UserCredentials.Select(x => x.UserId);
                 
               var unMigratedUsers = context.UserLegacyView
                                             .Where(x => x.IpPbxPassword != null && x.IpPbxLoginAllowed &&
                                                         !alreadyMigratedUsers.Contains(x.UserId))
                                             .ToList();
                // The candidates are already loaded by ToList, so saving through the same context
                // inside the loop does not disturb the iteration.
                foreach (var user in unMigratedUsers)
                {
                    // A blank login is generated. If generation fails, the user is skipped and
                    // gets neither credentials nor SIP records.
                    if (string.IsNullOrWhiteSpace(user.Login))
                    {
                        GenerateMissingLogin(internalNumberDict,user,generateUserSuffix,context);
                        if (string.IsNullOrEmpty(user.Login))
                            continue;
                    }

                    // The decrypted password is needed both for the new credentials and for the
                    // SIP digest hashes below.
                    var password = sCrypt.DecryptDES(user.IpPbxPassword);

                    PutUserCredentials(context, new UserCredentials
                    {
                        Expired = user.PasswordExpired,
                        UserId = user.UserId,
                        Login = user.Login,
                        Password = password
                    });

                    logins.Add(user.Login);

                    // Without a realm no SIP hash can be built, so only the credentials are
                    // migrated.
                    if (string.IsNullOrEmpty(defaultSipRealm))
                        continue;

                    // The DeviceID suffixes _DispName and _LoginName keep the two records for one
                    // user distinct.
                    sipCredentials.Add(new SipCredentials
                    {
                        UserID = user.UserId,
                        SIPUserID = user.Name,
                        DeviceConfigType = DeviceConfigType.Device,
                        SIPUserName = user.Name,
                        SipPasswordHash = Md5HashPassword(user.Name, defaultSipRealm, password),
                        DeviceID = $"{user.UserId}_DispName"
                    });

                    // When Login equals Name, a second record would duplicate the first. The
                    // comparison is case-sensitive, so Name "Bob" with Login "bob" still yields
                    // two records.
                    if (user.Login.Equals(user.Name))
                        continue;

                    sipCredentials.Add(new SipCredentials
                    {
                        UserID = user.UserId,
                        SIPUserID = user.Login,
                        DeviceConfigType = DeviceConfigType.Device,
                        SIPUserName = user.Login,
                        SipPasswordHash = Md5HashPassword(user.Login, defaultSipRealm, password),
                        DeviceID = $"{user.UserId}_LoginName"
                    });
                }
            }

            return logins;
        }

        #region SIP functions
        /// <summary>
        /// Joins user, realm and password with colons, the layout of the HA1 value in HTTP digest
        /// authentication as used by SIP, and hashes its UTF-8 bytes with MD5. The 16-byte hash is
        /// returned as a 24-character Base64 string, not as hex. Example: "u", "r", "p" hash the
        /// text "u:r:p".
        /// </summary>
        public static string Md5HashPassword(string sipUserName, string sipRealm, string sipPassword)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                var hashSequence = $"{sipUserName}:{sipRealm}:{sipPassword}";
                byte[] hashSequenceBuffer = md5.ComputeHash(Encoding.UTF8.GetBytes(hashSequence));

                return Convert.ToBase64String(hashSequenceBuffer);
            }
        }
        #endregion

        // zapewnienie unikalności loginów przy masowej konwersji
        private static void GenerateMissingLogin(Dictionary<int?, string> internalNumberDict, UserLegacyViewEntry user, string generateUserSuffix ,SecurityContext context)
        {
            // Gives user a login not yet used by any UserIdentity and writes it to the tracked
            // legacy row. On any failure user.Login becomes null, which the caller treats as a
            // signal to skip the user.
            try
            {
                int suffixIndex = 1;
                // The preferred form is prefix_internalNumber. Without a number, the first
                // candidate is prefix_0001 and suffixIndex moves on to 2.
                if (internalNumberDict.TryGetValue(user.UserId, out string internalNumber)){
                    user.Login = $"{generateUserSuffix}_{internalNumber}";
                                }else user.Login = $"{generateUserSuffix}_{suffixIndex++:D4}";
                // Each clash tries the next four-digit suffix. Example: if prefix_internalNumber
                // is taken, prefix_0001 comes next; without a number, a clash on prefix_0001 leads
                // to prefix_0002. The loop ends once suffix 5000 has been assigned, and that
                // candidate is kept without another check.
                while (context.UserIdentities.Any(x => x.Login ==
                                                       user.Login))
                {
                    user.Login = $"{generateUserSuffix}_{suffixIndex++:D4}";
                    if (suffixIndex > 5000)
                        break;
                }

                // The row is read again through this context; with the identity map it is the
                // tracked instance. If it is missing, the login is cleared so the caller skips the
                // user.
                var user2 = context.UserLegacyView.FirstOrDefault(x => x.UserId == user.UserId);

                if (user2 == null)
                {
                    user.Login = null;
                    return;
                }

                user2.Login = user.Login;
                // Saving here stores the generated login before credentials are written for this
                // user.
                context.SaveChanges();
            }
            catch (Exception)
            {
                // Modified legacy rows are reset to Unchanged, so the failed login is not written
                // by a later SaveChanges, such as the one in PutUserCredentials for the next user.
                user.Login = null;
                foreach (var entry in context.ChangeTracker.Entries<UserLegacyViewEntry>().Where(e => e.State == EntityState.Modified).ToList())
                    entry.State = EntityState.Unchanged;
            }
        }

        /// <summary>
        /// Returns false when password matches the current credentials or a recent history entry.
        /// At most three are compared.
        /// </summary>
        public bool IsPasswordNew(int userId, string password)
        {
            try
            {
                // zgodnie z API trzymamy tylko 3 poprzednie hasła
                using (var context = CreateSecurityContext())
                {
                    var passwordHistoryForVerification = context.UserCredentialHistory.Where(x => x.UserId == userId).OrderByDescending(x => x.CreatedAt).Take(3).ToList();

                    var userCredentials = context.UserCredentials.FirstOrDefault(x => x.UserId == userId);

                    if (userCredentials != null)
                    {
                        // The current credentials go first, and Take(3) below keeps them plus the
                        // two newest history entries. Example: history h1, h2, h3 (newest first)
                        // with current c compares c, h1, h2; without credentials, h1, h2 and h3
                        // are compared.
                        passwordHistoryForVerification.Insert(0, (new UserCredentialHistoryEntry()
                        {
                            IpPbxPasswordHash = userCredentials.IpPbxPasswordHash,
                            Login = userCredentials.Login,
                            Salt = userCredentials.Salt,
                            UserId = userCredentials.UserId
                        }));
                        passwordHistoryForVerification = passwordHistoryForVerification.Take(3).ToList();
                    }
                    //sprawdzam czy nowe hasło nie zgadza się z żadnym z hasel historii
                    if (passwordHistoryForVerification.Any(userCredentialHistoryEntry => UserCredentials.IsPasswordMatching(userCredentialHistoryEntry, password)) ==
                        true)
                    {
                        // The comparison itself is done by UserCredentials.IsPasswordMatching,
                        // using each entry's hash and salt.
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// The context is only read here, so change detection is switched off. Returns null when no
        /// identity has that address.
        /// </summary>
        public UserIdentity GetUserIdentityByEmailAddress(string userEmailAddress)
        {
            try
            {
                using (var context = CreateSecurityContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;
                    return context.UserIdentities.FirstOrDefault(x => x.UserEmailAddress == userEmailAddress);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Uses the same '@' split as GetUserFullCredentials, but matches only Login, not the
        /// display Name.
        /// </summary>
        public UserIdentity GetUserIdentityByUpn(string upn)
        {
            try
            {
                var domain = string.Empty;
                var login = upn;
                var loginParts = upn.Split(new[] { '@' }, StringSplitOptions.RemoveEmptyEntries);
                if (loginParts.Length > 1)
                {
                    domain = loginParts.Last();
                    login = loginParts.First();
                }

                using (var context = CreateSecurityContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;
                    return
                        string.IsNullOrEmpty(domain) ?
                            context.UserIdentities.FirstOrDefault(x => x.Login == login) :
                            context.UserIdentities.FirstOrDefault(x => x.Login == login && x.TenantDomain == domain);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Read-only lookup by user id, returning null when not found.
        /// </summary>
        public UserIdentity GetUserIdentity(int userId)
        {
            try
            {
                using (var context = CreateSecurityContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;
                    return context.UserIdentities.FirstOrDefault(x => x.UserId == userId);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Adds a reset request with the identity's login and email address plus the given token
        /// and url. It is valid from now for validForTimeSpan. PutUserCredentials deletes such
        /// requests once the password changes.
        /// </summary>
        public UserPasswordResetRequest CreateUserPasswordResetRequest(UserIdentity userIdentity, string url,
            string token, TimeSpan validForTimeSpan)
        {
            try
            {
                
                using (var context = CreateSecurityContext())
                {
                    var request = context.UserPasswordResetRequests.Add(new UserPasswordResetRequest
                    {
                        UserId = userIdentity.UserId,
                        Login = userIdentity.Login,
                        EMailAddress = userIdentity.UserEmailAddress,
                        Token = token,
                        Url = url,
                        NotValidAfter = DateTimeOffset.Now.Add(validForTimeSpan),
                        CreatedAt = DateTimeOffset.Now
                    });

                    context.SaveChanges();

                    return request;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Counts requests created in the last hour, including the boundary. Example: requests at
        /// 10:05, 10:30 and 10:59 checked at 11:10 give 2.
        /// </summary>
        public int GetNumberOfPasswordResetRequestWithinLastHour(UserIdentity userIdentity)
        {
            try
            {
                using (var context = CreateSecurityContext())
                {
                    var oneHourAgo = DateTimeOffset.Now.Subtract(TimeSpan.FromHours(1));
                    return context.UserPasswordResetRequests.Count(x => x.UserId == userIdentity.UserId &&
                                                                        x.CreatedAt >= oneHourAgo);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Looks up by exact token only; NotValidAfter is not checked here.
        /// </summary>
        public UserPasswordResetRequest GetUserPasswordResetRequest(string token)
        {
            try
            {
                using (var context = CreateSecurityContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;
                    return context.UserPasswordResetRequests.FirstOrDefault(x => x.Token == token);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Returns TenantDomain from the first GlobalConfigs row, or null when there is none.
        /// </summary>
        public string GetTenantDomainName()
        {
            try
            {
                using (var context = CreateContext())
                {
                    return context.GlobalConfigs.Select(x => x.TenantDomain).FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// True when any mail server has a non-empty voice-mail sender address and either uses
        /// MailGun relay or SMTP with a non-empty host and a port above 0. Because &amp;&amp; binds
        /// tighter than ||, the host and port checks apply only in SmtpServer mode.
        /// </summary>
        public bool IsMailServerConfigured()
        {
            try
            {
                using (var context = CreateContext())
                {
                    return context.MailServers
                                  .Any(x => x.VoiceMailSenderAddress != null &&
                                            x.VoiceMailSenderAddress != "" &&
                                            (x.MailMode == MailMode.MailGunRelay ||
                                             x.MailMode == MailMode.SmtpServer &&
                                             x.SmtpServer != "" &&
                                             x.SmtpPort > 0));
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }
    }
}
