/*
 * Reads, updates and deletes user records, and the data linked to them, through a database
 * context. Each public method opens its own context from CreateContext, runs one query, stored
 * procedure or save, and disposes the context before returning. Any failure is rethrown as the
 * exception that HandleException returns. When no row matches, lookups give null, zero or false
 * rather than throwing. IsServiceUserUser and DeleteDefaultFederatedContactsOfUserInternal take a
 * caller's context instead of opening one, so they can run inside a larger unit of work.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Expressions;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;

namespace IpPbx.Configuration.Controller
{
    public partial class UserDataAdapter
    {
        public TechnicalContact GetTechnicalContact(int userId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // GroupJoin gives every user its set of email addresses, and the first one
                    // becomes EMail. There is no OrderBy, so when a user has several addresses,
                    // which one is picked is not fixed.
                    var techContact = context.Users
                        .GroupJoin(context.UserEmailAddresses,
                            u => u.UserID,
                            a => a.UserID,
                            (u, a) => new
                            {
                                UserId = u.UserID,
                                Contact = new TechnicalContact
                                {
                                    Name = u.Name,
                                    EMail = a.FirstOrDefault().Address,
                                },
                            })
                        .FirstOrDefault(x => x.UserId == userId);

                    // A null result means no user has this id. The number lookups are then
                    // skipped, and the method returns null.
                    if (techContact != null)
                    {
                        // Only non-fax internal numbers are joined here, separated by ", ". For
                        // example, numbers 201 and 202 give "201, 202", and a user with no such
                        // number gets an empty string.
                        techContact.Contact.InternalNumber = String.Join(", ",
                            context.InternalNumbers.Where(x => x.UserID == userId && x.IsFaxNumber == false)
                                .Select(x => x.Number));
                        // Public numbers are picked by whether their InternalNumberID belongs to
                        // one of the user's non-fax internal numbers. The inner query is built
                        // into the same database query rather than loaded first.
                        techContact.Contact.PublicNumber = String.Join(", ",
                            context.PublicNumbers.Where(p => context.InternalNumbers.Where(x => x.UserID == userId && x.IsFaxNumber == false).Select(x => x.InternalNumberID).Contains(p.InternalNumberID))
                                .Select(p => p.Number));
                    }

                    return techContact?.Contact;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public bool GetUserPasswordPolicyEnabled(int userId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // The user's own setting overrides the global one unless it is ServerDefault.
                    // Yes gives true and any other explicit value gives false. If no user matches,
                    // the enum's default value is what gets compared.
                    var userCustomValue = context.Users
                        .Where(x => x.UserID == userId)
                        .Select(x => x.PasswordPolicyEnabled)
                        .FirstOrDefault();
                    if (userCustomValue != UserPasswordPolicy.ServerDefault)
                    {
                        return userCustomValue == UserPasswordPolicy.Yes;
                    }

                    // Take(1) with no ordering reads the first GlobalConfigs row the database
                    // returns. With no row at all, the enum's default value is used, and the
                    // result is true only if that value is Yes.
                    var defaultValue = context.GlobalConfigs
                        .Take(1)
                        .Select(x => x.DefaultPasswordPolicyEnabled)
                        .FirstOrDefault();
                    return defaultValue == DefaultPasswordPolicy.Yes;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        internal static bool IsServiceUserUser(IpPbxContext context, int userId)
        {
            // This is true only when the user exists and is either a conference user or has one of
            // the listed short names. The comparisons run in the database, so its collation
            // decides whether case matters.
            return context.Users.Any(x => x.UserID == userId && (x.ConferenceUser || x.ShortName.Equals("FAX") || x.ShortName.Equals("3pcc") || x.ShortName.Equals("MEMU") || x.ShortName.Equals("visgroup") || x.ShortName.Equals("lorveniaPool") || x.ShortName.Equals("genSrv") || x.ShortName.Equals("routing")));
        }

        public bool IsUser(int userId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    return context.Users.Any(x => x.UserID == userId);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public bool IsAdminUserOrSpecialUser(int userId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // The checks run in order. First, any non-empty ShortName counts as special
                    // and returns true at once.
                    var user = context.Users.Where(x => x.UserID == userId).Select(x => x.ShortName).FirstOrDefault();
                    if (!string.IsNullOrEmpty(user)) return true;

                    // Next, a missing admin profile name returns true, and this includes a user id
                    // that does not exist. The profile "none" and the profile "IpPbxUser" give
                    // false, ignoring case, and any other name, such as "Admin", gives true.
                    var profile = context.Users.Where(x => x.UserID == userId).Select(x => x.AdminProfile.Name).FirstOrDefault();
                    if (string.IsNullOrEmpty(profile)) return true;
                    if ("none".Equals(profile, StringComparison.OrdinalIgnoreCase)) return false;
                    return !"IpPbxUser".Equals(profile, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public bool DeleteUser(int userId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // The parameter is declared as a 10-digit integer with scale 0 to match the
                    // int user id.
                    var sqlParamOriginalUserID = new SqlParameter
                    {
                        ParameterName = "@Original_UserID",
                        SqlDbType = SqlDbType.Int,
                        Direction = ParameterDirection.Input,
                        Value = userId,
                        Precision = 10,
                        Scale = 0,
                    };
                    // The result is the affected-row count the command reports for the stored
                    // procedure. Only a count above zero is treated as a successful delete.
                    var numberOfDeletedRecords = context.Database.ExecuteSqlCommand("EXEC [dbo].[ixtenex_delUser] @Original_UserID", sqlParamOriginalUserID);
                    return numberOfDeletedRecords > 0;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public bool DeleteDefaultFederatedContactsOfUser(int userId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // The context is passed to the helper so that all its queries and its
                    // SaveChanges share one connection and one change tracker.
                    return DeleteDefaultFederatedContactsOfUserInternal(userId, context);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        private static bool DeleteDefaultFederatedContactsOfUserInternal(int userId, IpPbxContext context)
        {
            // The identity is read without tracking because only its Oid is needed. If the user
            // has no federated identity, the method returns false and nothing is removed.
            var federatedIdentity = context.FederatedIdentities.AsNoTracking().FirstOrDefault(x => x.UserId == userId);
            if (federatedIdentity == null) return false;

            // Only owner rows for this identity whose contact has Source "DefaultContact" are
            // affected. The owner rows and the contacts they point to are loaded by two separate
            // queries with the same filter.
            var contactOwners = context.FederatedContactOwners
                .Where(x => x.UserOid == federatedIdentity.Oid && x.FederatedContact.Source == "DefaultContact").ToList();
            var federatedContacts = context.FederatedContactOwners
                .Where(x => x.UserOid == federatedIdentity.Oid && x.FederatedContact.Source == "DefaultContact")
                .Select(x => x.FederatedContact).ToList();

            // Both removals are only marked here. The single SaveChanges call then writes them
            // together, and true is returned even when both lists were empty.
            context.FederatedContactOwners.RemoveRange(contactOwners);
            context.FederatedContacts.RemoveRange(federatedContacts);
            context.SaveChanges();
            return true;
        }

        public bool IsUserPasswordExpired(int userId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // If no user matches, FirstOrDefault gives false, so a missing user reads as
                    // not expired.
                    return context.Users
                        .Where(x => x.UserID == userId)
                        .Select(x => x.PasswordExpired)
                        .FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public bool SetIpPbxLoginAllowed(int userId, bool value)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // The user is loaded as a tracked entity so that changing the flag and calling
                    // SaveChanges writes the update. If the user is missing, the method returns
                    // false without saving.
                    var user = context.Users.FirstOrDefault(x => x.UserID == userId);
                    if (user == null) return false;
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

        public int GetUserIdByUserEmailAddress(string userEmailAddress)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // An exact address match returns its UserID, and no match returns 0. If
                    // several rows share the address, the first one returned is used, with no
                    // ordering.
                    return context.UserEmailAddresses
                        .Where(x => x.Address == userEmailAddress)
                        .Select(x => x.UserID)
                        .FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public string GetUserEmailAddress(int userId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // Change detection is turned off because this method only reads a projected
                    // string and saves nothing.
                    context.Configuration.AutoDetectChangesEnabled = false;
                    // The result is null when the user has no address. With several addresses,
                    // there is no ordering to decide which one is returned.
                    return context.UserEmailAddresses
                        .Where(x => x.UserID == userId)
                        .Select(x => x.Address)
                        .FirstOrDefault();

                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public ICollection<UserInfo> GetUserInfoOfUsersNotInProfile(int adminProfileId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // Users whose AdminProfileID differs from the given id are projected to
                    // UserInfo. ToList runs the query before the context is disposed, so the
                    // caller gets loaded objects.
                    return context.Users.Where(x => x.AdminProfileID != adminProfileId)
                        .Select(x => new UserInfo
                        {
                            UserId = x.UserID,
                            Name = x.Name,
                            AdminProfileId = x.AdminProfileID,
                            CallAccessProfileId = x.ProfileID,
                            FeatureProfileId = x.FeatureProfileID,
                            LocationId = x.LocationID,
                            ShortName = x.ShortName,
                            Locked = x.Locked,
                        })
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public ICollection<UserInfo> GetUserInfoOfTenant()
        {
            try
            {
                using (var context = CreateContext())
                {
                    // This returns every row in Users with the same projection as
                    // GetUserInfoOfUsersNotInProfile, with no filter.
                    return context.Users.Select(x => new UserInfo
                        {
                            UserId = x.UserID,
                            Name = x.Name,
                            AdminProfileId = x.AdminProfileID,
                            CallAccessProfileId = x.ProfileID,
                            FeatureProfileId = x.FeatureProfileID,
                            LocationId = x.LocationID,
                            ShortName = x.ShortName,
                            Locked = x.Locked,
                        })
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public UserInfo GetUserInfoByLogin(string login)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // Unlike the list methods, this projection also fills UserPin from
                    // LanPhonePin. It returns null when no login matches, and the first match with
                    // no ordering when several do.
                    return context.Users.Where(x => x.Login == login)
                        .Select(x => new UserInfo
                        {
                            UserId = x.UserID,
                            Name = x.Name,
                            AdminProfileId = x.AdminProfileID,
                            CallAccessProfileId = x.ProfileID,
                            FeatureProfileId = x.FeatureProfileID,
                            LocationId = x.LocationID,
                            ShortName = x.ShortName,
                            Locked = x.Locked,
                            UserPin = x.LanPhonePin,
                        })
                        .FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }
    }
}
