/*
 * Reads and writes per-user and per-admin token references in the security data context, and also
 * looks up user names, admin identities, role names and group memberships. Every method opens its
 * own context, runs one query or one insert-or-update, and disposes the context before returning.
 * Any exception is passed to HandleException and whatever that returns is thrown. A static
 * dictionary of lock objects keyed by user id keeps deletion and the lazy creation of a user's
 * token reference in this process from running at the same time for the same id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Entities;
using SWConfigDataSharedLib.Tracing;

namespace IpPbx.Configuration.Controller.Adapter
{
    public class SecurityDataAdapter: IpPbx.Configuration.Controller.Common.Controller
    {
        private static STraceInfo classTrace = new STraceInfo(TraceModules.IpPbxControllerAPI, typeof(SecurityDataAdapter));

        /// <summary>
        /// One lock object per user id, created on first use and never removed, shared by every
        /// instance of the adapter. DeleteUserTokenReference and the creation path of
        /// GetUserTokenReference lock on the same object for a given id.
        /// </summary>
        private static ConcurrentDictionary<int, object> _lockObjects = new ConcurrentDictionary<int, object>();

        public SecurityDataAdapter()
        {
        }

        public SecurityDataAdapter(string connectionString) : base(connectionString)
        {
            this.ConnectionString = connectionString;
        }

        /// <summary>
        /// Deletes the token references of one user, or of every user when userId is null.
        /// </summary>
        public void DeleteUserTokenReference(int? userId)
        {
            try
            {
                // A null id maps to key 0, so a delete of all users only shares its lock with work
                // on user id 0, not with other users.
                object lockObject = _lockObjects.GetOrAdd(userId.GetValueOrDefault(), key => new object());
                lock (lockObject)
                {
                    using (var context = this.CreateSecurityContext())
                    {
                        if (userId.HasValue)
                        {
                            context.UserTokenReferences.RemoveRange(context.UserTokenReferences
                                .Where(x => x.UserId == userId));
                        }
                        else
                        {
                            context.UserTokenReferences.RemoveRange(context.UserTokenReferences);
                        }
                        // RemoveRange only marks the entities loaded by the query as deleted;
                        // nothing reaches the database until SaveChanges runs here.
                        context.SaveChanges();
                    }
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Returns the user's token reference and creates one on first request, with an empty key
        /// and a new random Guid.
        /// </summary>
        public UserTokenReference GetUserTokenReference(int userId)
        {
            try
            {
                UserTokenReference reference;
                using (var context = this.CreateSecurityContext())
                {
                    // Automatic change detection is turned off because this path only reads or
                    // adds; Add still marks the new entity as added, so SaveChanges inserts it.
                    context.Configuration.AutoDetectChangesEnabled = false;
                    reference = context.UserTokenReferences.FirstOrDefault(x => x.UserId == userId);
                    // An existing reference is returned without taking the lock.
                    if (reference != null) return reference;
                    object lockObject = _lockObjects.GetOrAdd(userId, key => new object());
                    classTrace.Trace("GetUserTokenReference", $"No reference found for {userId}");
                    // Double-checked creation: the query is repeated inside the lock, so two
                    // callers that both missed the row do not both insert one. The second caller
                    // finds the row saved by the first. This only covers callers in this process.
                    lock (lockObject)
                    {
                        reference = context.UserTokenReferences.FirstOrDefault(x => x.UserId == userId);
                        if (reference != null) return reference;
                        // Add returns the entity passed to it, so the caller receives the new
                        // object with its Guid. Key stays an empty array until
                        // PutUserTokenReference stores a key.
                        reference = context.UserTokenReferences.Add(new UserTokenReference()
                        {
                            Key = new byte[0],
                            Reference = Guid.NewGuid(),
                            UserId = userId
                        });
                        context.SaveChanges();
                        classTrace.Trace("GetUserTokenReference", $"New reference created for {userId}");
                        return reference;
                    }
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Returns the reference for this admin and user pair, or null when none exists. Unlike
        /// GetUserTokenReference, it never creates one.
        /// </summary>
        public AdminUserTokenReference GetAdminUserTokenReference(int adminUserId, int userId)
        {
            try
            {
                AdminUserTokenReference reference;
                using (var context = this.CreateSecurityContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;
                    reference =
                        context.AdminUserTokenReferences.FirstOrDefault(
                            x =>  x.AdminUserId == adminUserId && x.UserId == userId);
                }
                return reference;
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Searches user references by Guid first, then admin references, and returns null when
        /// neither matches.
        /// </summary>
        public ITokenReference GetUserTokenReference(Guid reference)
        {
            try
            {
                UserTokenReference userref;
                using (var context = this.CreateSecurityContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;
                    userref = context.UserTokenReferences.FirstOrDefault(x => x.Reference == reference);
                    // The cast gives the ?? expression the type ITokenReference. The return sits
                    // inside the using block, so both queries run before the context is disposed.
                    return userref ?? (ITokenReference) context.AdminUserTokenReferences.FirstOrDefault(x => x.Reference == reference);
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Returns the Windows identity of the first matching admin identity row, or null when the
        /// admin has none.
        /// </summary>
        public string GetAdminUserWindowsIdentity(int adminUserId)
        {
            try
            {
                string identity;
                using (var context = this.CreateSecurityContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;
                    identity = context.AdminUserIdentities.Where(x => x.AdminUserId == adminUserId).Select(x => x.WindowsIdentitiy)
                        .FirstOrDefault();
                }
                return identity;
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }
        
        /// <summary>
        /// Dispatches on the runtime type. A null argument, or any other ITokenReference
        /// implementation, matches neither branch and nothing is stored.
        /// </summary>
        public void PutTokenReference(ITokenReference tokenReference)
        {
            if (tokenReference is UserTokenReference userTokenReference) PutUserTokenReference(userTokenReference);
            if (tokenReference is AdminUserTokenReference adminUserTokenReference) PutAdminUserTokenReference(adminUserTokenReference);
        }

        /// <summary>
        /// Inserts or updates the reference keyed on UserId. When a row already exists, only Key
        /// and Reference are copied onto it, and the object that was passed in is not attached.
        /// </summary>
        public void PutUserTokenReference(UserTokenReference userTokenReference)
        {
            try
            {
                using (var context = this.CreateSecurityContext())
                {
                    // Change tracking stays on here, so SaveChanges detects the assignments to
                    // currentReference and writes them.
                    var currentReference = context.UserTokenReferences.FirstOrDefault(x => x.UserId == userTokenReference.UserId);
                    if (currentReference == null)
                    {
                        context.UserTokenReferences.Add(userTokenReference);
                    }
                    else
                    {
                        currentReference.Key = userTokenReference.Key;
                        currentReference.Reference = userTokenReference.Reference;
                    }
                    context.SaveChanges();
                }
            }
            catch (Exception e)
            {
               throw HandleException(e);
            }
        }

        /// <summary>
        /// Inserts or updates the reference keyed on the pair of AdminUserId and UserId. The rest
        /// works the same way as PutUserTokenReference.
        /// </summary>
        public void PutAdminUserTokenReference(AdminUserTokenReference adminUserTokenReference)
        {
            try
            {
                using (var context = this.CreateSecurityContext())
                {
                    var currentReference = context.AdminUserTokenReferences.FirstOrDefault(
                            x => x.AdminUserId == adminUserTokenReference.AdminUserId &&
                                 x.UserId == adminUserTokenReference.UserId);
                    if (currentReference == null)
                    {
                        context.AdminUserTokenReferences.Add(adminUserTokenReference);
                    }
                    else
                    {
                        currentReference.Key = adminUserTokenReference.Key;
                        currentReference.Reference = adminUserTokenReference.Reference;
                    }
                    context.SaveChanges();
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }
        
        /// <summary>
        /// Reads from the general context, not the security context, and returns null when the user
        /// id has no row.
        /// </summary>
        public string GetUserNameByUserId(int userId)
        {
            try
            {
                string user;
                using (var context = this.CreateContext())
                {
                    user = context.Users.Where(x => x.UserID == userId).Select(x => x.Name)
                        .FirstOrDefault();
                }
                return user;
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }
        
        /// <summary>
        /// Builds an identity from the first admin identity row, or returns null when the admin has
        /// none. Name and Login both take the Windows identity, the email is empty, and userId is
        /// copied through unchanged.
        /// </summary>
        public UserIdentity GetUserIdentityForWindowsAdmin(int adminUserId, int userId)
        {
            try
            {
                UserIdentity identity;
                using (var context = this.CreateSecurityContext())
                {
                    // ToList loads every row for the admin before the projection, so UserIdentity
                    // is built in memory instead of in the database query.
                    identity = context.AdminUserIdentities.Where(x => x.AdminUserId == adminUserId).ToList().Select(x => new UserIdentity()
                    {
                        Name = x.WindowsIdentitiy,
                        AdminProfileName = x.AdminProfileName,
                        Login = x.WindowsIdentitiy,
                        RequiredSecurityLevel = x.RequiredSecurityLevel,
                        TenantDomain = x.TenantDomain,
                        UserEmailAddress = "",
                        UserId = userId,
                        AdminUserId = adminUserId
                    })
                        .FirstOrDefault();
                }
                return identity;
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Returns the API role names of the admin's profile, or an empty list when the admin has
        /// no identity row.
        /// </summary>
        public List<string> GetRolesOfWindowsAdmin(int adminUserId)
        {
            try
            {
                List<string> roles;
                using (var context = this.CreateSecurityContext())
                {
                    var adminUserInfo =
                        context.AdminUserIdentities.FirstOrDefault(x => x.AdminUserId == adminUserId);
                    if (adminUserInfo == null) return new List<string>();
                        
                    // Only the profile id of the first identity row found is used.
                    roles = context.AdminProfileEntries.Where(x => x.AdminProfileID == adminUserInfo.AdminProfileId)
                        .Select(x => x.APIRoleName).ToList();
                }
                return roles;
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Returns the group ids of all memberships of the user, or an empty list when there are
        /// none.
        /// </summary>
        public List<int> GetGroups(int userId)
        {
            try
            {
                List<int> memberships;
                using (var context = this.CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;
                    memberships = context.Memberships.Where(x => x.UserID == userId).Select(x => x.GroupID).ToList();
                }
                return memberships;
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }
    }
}
