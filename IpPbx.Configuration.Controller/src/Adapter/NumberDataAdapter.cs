/*
 * Resolves a phone number to a display name for a given user and builds a map from numbers to site
 * and user IDs, all through one Entity Framework context per call. GetNameByNumber first turns the
 * number into canonical form with a database function. It then tries a fixed chain of static
 * lookups, and the first one that returns true supplies the name, the hidden flag and the match
 * type. GetNumberList runs a stored procedure for the local site and turns its rows into a
 * dictionary. Both public methods pass any exception through HandleException and rethrow the
 * result.
 */
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Info;
using SWConfigDataSharedLib.Tracing;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;

namespace IpPbx.Configuration.Controller.Adapter
{
    public class NumberDataAdapter : Common.Controller
    {
        public NumberDataAdapter()
        {
        }

        public NumberDataAdapter(string connectionString)
            : base(connectionString)
        {
            // The connection string is passed to the base constructor and also assigned here, so
            // the property holds it once construction finishes.
            this.ConnectionString = connectionString;
        }

        /// <summary>
        /// Returns null with matchType None when no source matches. In that case hiddenNumber comes
        /// from the editable phonebook lookup, the last one tried, which leaves it false. The order
        /// of the lookups sets the priority, so moving one changes which name wins when a number
        /// appears in several sources.
        /// </summary>
        public string GetNameByNumber(STraceInfo trace, int userId, string number, out NameByNumberMatchType matchType, out bool hiddenNumber)
        {
            hiddenNumber = true;
            matchType = NameByNumberMatchType.None;

            try
            {
                using (var context = CreateContext())
                {
                    // Every query in this chain is a read-only AsNoTracking query, so turning off
                    // automatic change detection only avoids that work.
                    context.Configuration.AutoDetectChangesEnabled = false;
                    // The internal lookup below uses the raw number. The public, contact and
                    // external lookups use only this canonical form. Both phonebook lookups accept
                    // either form.
                    var canonicalNumber = CanonicalizeNumber(context, userId, number);
                    trace.TraceVerbose("GetNameByNumberNew", $"original: {number}, canonical: {canonicalNumber}, user: {userId}");
                    string retVal;
                    bool isGroup;
                    // Internal local list
                    if (GetNameByInternalNumber(trace, number, context, out retVal, out hiddenNumber, out isGroup))
                    {
                        matchType = isGroup ? NameByNumberMatchType.InternalNumberListGroup : NameByNumberMatchType.InternalNumberListUser;
                        return retVal;
                    }
                    if (GetNameByPublicNumber(trace, canonicalNumber, context, out retVal, out hiddenNumber, out isGroup))
                    {
                        // Public-number hits are reported with the same InternalNumberList match
                        // types as internal-number hits, so a caller cannot tell them apart by
                        // matchType.
                        matchType = isGroup ? NameByNumberMatchType.InternalNumberListGroup : NameByNumberMatchType.InternalNumberListUser;
                        return retVal;
                    }

                    // Personal phonebook
                    matchType = NameByNumberMatchType.PersonalPhoneBook;
                    if (GetNameByPersonalPhonebookNumber(trace, userId, canonicalNumber, number, context, out retVal, out hiddenNumber))
                        return retVal;

                    // Name on watcher account
                    matchType = NameByNumberMatchType.NameOnWatched;
                    if (GetNameByContactNumber(trace, userId, canonicalNumber, context, out ContactMatch match, out hiddenNumber))
                    {
                        // Get actual match type from contact list name
                        matchType = match.Source.Equals("DefaultContact") ? NameByNumberMatchType.NameOnWatched : NameByNumberMatchType.NameOnWatchedFromSubscribed;
                        return match.Name;
                    }

                    // External number
                    matchType = NameByNumberMatchType.NameOnExternal;
                    if (GetNameByExternalNumber(trace, canonicalNumber, context, out retVal, out hiddenNumber))
                        return retVal;

                    // Editable phonebook
                    matchType = NameByNumberMatchType.EditablePhonebook;
                    if (GetNameByEditablePhoneBook(trace, canonicalNumber, number, context, out retVal, out hiddenNumber))
                        return retVal;

                    matchType = NameByNumberMatchType.None;
                    return null;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        #region Static helper functions

        /// <summary>
        /// The user table is searched before the group table, so if a number is in both, the user
        /// entry wins and group is false. On a miss, privateNumber is left true.
        /// </summary>
        static bool GetNameByInternalNumber(STraceInfo trace, string number, IpPbxContext context, out string name, out bool privateNumber, out bool group)
        {
            // Checking UserInternalContactNumbers first
            var userInternalContactNumber = context.UserInternalContactNumbers
                .AsNoTracking()
                .FirstOrDefault(x => x.Number == number);

            // Data found
            if (userInternalContactNumber != null)
            {
                group = false;
                name = userInternalContactNumber.Name;
                privateNumber = userInternalContactNumber.Hide;
                trace.TraceVerbose("GetNamesByNumberNew", $"GetNameByInternalNumber user match: {name}, private: {privateNumber}");
                return true;
            }

            // checking GroupInternalContactNumbers second
            var groupInternalContactNumber = context.GroupInternalContactNumbers
                .AsNoTracking()
                .FirstOrDefault(x => x.Number == number);

            // Data found
            if (groupInternalContactNumber != null)
            {
                group = true;
                name = groupInternalContactNumber.Name;
                privateNumber = groupInternalContactNumber.Hide;
                trace.TraceVerbose("GetNamesByNumberNew", $"GetNameByInternalNumber group match: {name}, private: {privateNumber}");
                return true;
            }

            group = false;
            name = null;
            privateNumber = true;
            return false;
        }

        /// <summary>
        /// Same two-step user-then-group search as GetNameByInternalNumber, but it matches the
        /// canonical number. On a miss, privateNumber is left false, not true.
        /// </summary>
        static bool GetNameByPublicNumber(STraceInfo trace, string canonicalNumber, IpPbxContext context, out string name, out bool privateNumber, out bool group)
        {
            // Checking UserPublicContactNumbers first
            var userPublicContactNumber = context.UserPublicContactNumbers
                .AsNoTracking()
                .FirstOrDefault(x => x.Number == canonicalNumber);

            // Data found
            if (userPublicContactNumber != null)
            {
                group = false;
                name = userPublicContactNumber.Name;
                privateNumber = userPublicContactNumber.Hide;
                trace.TraceVerbose("GetNamesByNumberNew", $"GetNameByPublicNumber user match: {name}, private: {privateNumber}");
                return true;
            }

            // checking GroupPublicContactNumbers second
            var groupPublicContactNumber = context.GroupPublicContactNumbers
                .AsNoTracking()
                .FirstOrDefault(x => x.Number == canonicalNumber);

            if (groupPublicContactNumber != null)
            {
                group = true;
                name = groupPublicContactNumber.Name;
                privateNumber = groupPublicContactNumber.Hide;
                trace.TraceVerbose("GetNamesByNumberNew", $"GetNameByPublicNumber group match: {name}, private: {privateNumber}");
                return true;
            }

            name = null;
            privateNumber = false;
            group = false;
            return false;
        }

        /// <summary>
        /// A userId of 0 returns false before any query runs. privateNumber is never changed from
        /// true, so a contact hit always reports the number as hidden.
        /// </summary>
        static bool GetNameByContactNumber(STraceInfo trace, int userId, string canonicalNumber, IpPbxContext context, out ContactMatch match, out bool privateNumber)
        {
            match = null;
            privateNumber = true;

            if (userId == 0)
                return false;

            match = context.UserFederatedContactNumbers
                .AsNoTracking()
                .Where(x => x.UserId == userId && x.CanonicalNumber == canonicalNumber)
                .Take(1) // To be sure to get just one
                .Select(x => new ContactMatch { Name = x.ContactName, Source = x.Source })
                .FirstOrDefault();

            // A row with a null or empty ContactName counts as no match. The match out value is
            // still non-null in that case.
            bool retVal = match != null && !String.IsNullOrEmpty(match.Name);
            if (retVal)
                trace.TraceVerbose("GetNamesByNumberNew", $"GetNameByContactNumber match: {match.Name}, private: {privateNumber}");
            return retVal;
        }

        /// <summary>
        /// Takes two queries: first the number row owned by an external user, then that user's name
        /// by owner ID and connected site ID. If several number rows match, only the first one is
        /// used.
        /// </summary>
        static bool GetNameByExternalNumber(STraceInfo trace, string canonicalNumber, IpPbxContext context, out string name, out bool privateNumber)
        {
            name = null;
            privateNumber = true;

            var externalUser = context.ExternalNumbers
                .AsNoTracking()
                .Where(x => x.Number == canonicalNumber && x.OwnerType == (int)SWConfigDataSharedLib.Shared.ExternalNumberOwnerType.ExternalUser)
                .Select(x => new { UserId = x.OwnerID, SiteId = x.ConnectedIpPbxID, x.Hide })
                .FirstOrDefault();

            if (externalUser == null)
                return false;

            name = context.ExternalUsers
                .AsNoTracking()
                .Where(x => x.UserID == externalUser.UserId && x.ConnectedIpPbxID == externalUser.SiteId)
                .Take(1) // To be sure to get just one
                .Select(x => x.Name)
                .FirstOrDefault();

            bool retVal = !String.IsNullOrEmpty(name);
            // The Hide flag from the number row is copied even when no name is found and the
            // method returns false. The caller ignores it then, because the next lookup overwrites
            // hiddenNumber.
            privateNumber = externalUser.Hide;
            if (retVal)
                trace.TraceVerbose("GetNamesByNumberNew", $"GetNameByExternalNumber match: {name}, private: {privateNumber}");
            return retVal;
        }

        /// <summary>
        /// Entries whose name starts with "#" are skipped. A row matches if its SearchNumber equals
        /// the canonical form or its Number equals the raw input.
        /// </summary>
        static bool GetNameByEditablePhoneBook(STraceInfo trace, string canonicalNumber, string number, IpPbxContext context, out string name, out bool hiddenNumber)
        {
            name = null;
            hiddenNumber = false;

            var phonebook = context.EditablePhonebookEntries
                .AsNoTracking()
                .Where(x => (x.SearchNumber == canonicalNumber || x.Number == number) && !x.Name.StartsWith("#"))
                .Select(x => new { x.Name, x.Hide })
                .FirstOrDefault();

            if (phonebook == null)
                return false;

            name = phonebook.Name;

            // The entry's Hide value is only written to the trace. hiddenNumber stays false for
            // any editable-phonebook match.
            trace.TraceVerbose("GetNamesByNumberNew", $"GetNameByEditablePhoneBook match: {name}, hidden in phonebook: {phonebook.Hide}");
            return true;
        }

        /// <summary>
        /// Restricted to the calling user's own entries. A userId of 0 returns false without a
        /// query, so callers with no user skip straight to the contact lookup, which also returns
        /// false for 0.
        /// </summary>
        static bool GetNameByPersonalPhonebookNumber(STraceInfo trace, int userId, string canonicalNumber, string number, IpPbxContext context, out string name, out bool privateNumber)
        {
            privateNumber = true;
            name = null;

            if (userId == 0)
                return false;

            var phonebook = context.UserPhoneBooks
                .Where(x => x.UserId == userId && (x.SearchNumber == canonicalNumber || x.Number == number))
                .Select(x => new { x.Name, x.Hide })
                .AsNoTracking()
                .FirstOrDefault();

            if (phonebook == null)
                return false;

            name = phonebook.Name;
            privateNumber = phonebook.Hide;

            trace.TraceVerbose("GetNamesByNumberNew", $"NameByPersonalPhonebookNumber match: {name}, private: {privateNumber}");
            return true;
        }

        /// <summary>
        /// If no user row matches userId, FirstOrDefault returns the default value of the
        /// LocationID type, and that value is what the SQL function receives.
        /// </summary>
        static string CanonicalizeNumber(IpPbxContext context, int userId, string number)
        {
            var locationId = context.Users
                .Where(x => x.UserID == userId)
                .Select(x => x.LocationID)
                .FirstOrDefault();

            // EF turns the {0}..{2} placeholders into DbParameters rather than splicing the values
            // into the SQL text. The scalar result of the function is returned, or null if the
            // query gives no row.
            return context.Database.SqlQuery<string>("SELECT dbo.swbpx_CanonicalizeNumber({0}, {1}, {2})", number, locationId, true).FirstOrDefault();
        }
        #endregion

        #region GetNumberList
        /// <summary>
        /// GetNumberList
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, Tuple<int, int>> GetNumberList()
        {
            // Failures in the query or in the loop below, such as a duplicate number or a null ID,
            // go through HandleException like those in GetNameByNumber.
            try
            {
                // 200 is only the starting capacity; the dictionary grows to fit however many rows
                // the procedure returns.
                var dicResult = new Dictionary<string, Tuple<int, int>>(200);

                using (var context = CreateContext())
                {
                    // When several sites are flagged local, the one with the lowest
                    // ConnectedIpPbxID is used. With no local site, the ID falls back to the
                    // default value, 0 for an int.
                    var iLocalSiteID = context.ConnectedSites
                    .Where(x => x.IsLocalSite == true)
                    .OrderBy(x => x.ConnectedIpPbxID)
                    .Select(x => x.ConnectedIpPbxID)
                    .FirstOrDefault();

                    var paramiLocalSiteID = new SqlParameter()
                    {
                        ParameterName = "@iLocalSiteID",
                        SqlDbType = SqlDbType.Int,
                        Direction = ParameterDirection.Input,
                        Value = iLocalSiteID,
                        Precision = 10,
                        Scale = 0
                    };

                    // OUTPUT
                    var procResult = new SqlParameter()
                    {
                        ParameterName = "@procResult",
                        SqlDbType = SqlDbType.Int,
                        Direction = ParameterDirection.Output,
                    };

                    // EF maps each result column to the property of
                    // IxtenexGetNumberListReturnModel with the same name. The output parameter
                    // receives the procedure's return value. ToList runs the procedure and reads
                    // all rows before the loop begins.
                    var items = context.Database.SqlQuery<IxtenexGetNumberListReturnModel>(
                        "EXEC @procResult = [dbo].[ixtenex_GetNumberList] @iLocalSiteID"
                        , paramiLocalSiteID
                        , procResult
                        ).ToList();

                    foreach (var item in items)
                    {
                        // Example: a row with Number "200", iSiteID 1 and iUserID 5 becomes the
                        // entry "200" → (1, 5). Add throws on a repeated number, and each cast
                        // throws if its ID is null.
                        dicResult.Add(item.Number, new Tuple<int, int>((int)item.iSiteID, (int)item.iUserID));
                    }
                    return dicResult;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Row shape for the ixtenex_GetNumberList result. The property names must match the
        /// procedure's column names, or EF leaves those properties unset.
        /// </summary>
        public class IxtenexGetNumberListReturnModel
        {
            public string Number { get; set; }
            public int? iSiteID { get; set; }
            public int? iUserID { get; set; }
        }
        #endregion


        /// <summary>
        /// Carries the contact name and its source-list label from UserFederatedContactNumbers back
        /// to GetNameByNumber, which uses Source to choose the match type.
        /// </summary>
        internal class ContactMatch
        {
            internal string Name;
            internal string Source;
        }
    }
}
