/*
 * Reads internal numbers and conference rooms, and deletes the newest extensions of conference
 * users, with each method opening its own database context for the call. Each method wraps its
 * work in try and rethrows whatever HandleException returns, so callers get the adapter's
 * translated exception instead of the raw one. The deletion removes public numbers before the
 * internal numbers they point to, and saves after each step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IpPbx.Configuration.Controller.DataTransformation;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model;
using IpPbx.Configuration.Controller.Common;

namespace IpPbx.Configuration.Controller
{
    using System.Data.Entity;
    using IpPbx.Configuration.Model.Info;

    public partial class UserDataAdapter
    {
        #region InternalNumber management

        /// <summary>
        /// Gets the basic information about internal numbers.
        /// </summary>
        /// <returns>The internal number information.</returns>
        public IEnumerable<InternalNumberInfo> GetInternalNumberInfos()
        {
            try
            {
                using (var context = CreateContext())
                {
                    // The projection is built as one query. PrincipalId takes UserID when it is
                    // set and GroupID otherwise. PrincipalName is read from Users or Groups to
                    // match, and is null when no row matches. Hide copies IsFaxNumber. ToList runs
                    // the query while the context is still open.
                    return context.InternalNumbers
                        .Select(n => new InternalNumberInfo
                        {
                            InternalNumberId = n.InternalNumberID,
                            InternalNumber = n.Number,
                            PrincipalId = n.UserID != null ? n.UserID : n.GroupID,
                            PrincipalName = n.UserID != null ? context.Users.Where(u => u.UserID == n.UserID.Value).Select(user => user.Name).FirstOrDefault() : context.Groups.Where(g => g.GroupId == n.GroupID.Value).Select(group => group.Name).FirstOrDefault(),
                            PublicNumbers = context.PublicNumbers.Where(x => x.InternalNumberID == n.InternalNumberID).Select(number => number.Number).ToList(),
                            IsGroup = n.GroupID != null,
                            Hide = n.IsFaxNumber,
                            IsFaxNumber = n.IsFaxNumber
                        })
                        .ToList();
                }
            }
            catch (Exception e)
            {
                throw this.HandleException(e);
            }
        }

        /// <summary>
        /// Gets the conference rooms.
        /// </summary>
        /// <returns>The conference rooms.</returns>
        public List<ConferenceRoom> GetConferenceRooms()
        {
            try
            {
                using (var context = this.CreateContext())
                {
                    // ToList loads the rooms before the using block disposes the context, so the
                    // caller gets entities that are already loaded.
                    return context.ConferenceRooms.ToList();
                }
            }
            catch (Exception e)
            {
                throw this.HandleException(e);
            }
        }

        /// <summary>
        /// Deletes the amount of internal numbers for conference rooms and returns the deleted numbers.
        /// The conference extensions are deleted against the last ones of them:
        /// context.Users.Where(x => x.ConferenceUser).SelectMany(x => x.InternalNumbers) => OrderByDescending(InternalNumberID).
        /// </summary>
        /// <returns>The deleted internal numbers.</returns>
        /// <param name="amount">The amount of rooms to delete.</param>
        /// <param name="conferenceUserNames">The conference user names referring to their userId.</param>
        public List<InternalNumber> DeleteAmountOfConferenceRoomsForReducingUsage(int amount, out Dictionary<int, string> conferenceUserNames)
        {
            try
            {
                using (var context = this.CreateContext())
                {
                    // Collects the extensions of every conference user, highest InternalNumberID
                    // first, and keeps the first amount of them. For example, with ids 5, 9 and 12
                    // and amount 2, this selects 12 and 9. With amount 0 it selects nothing, and
                    // the removals below have no rows to act on.
                    var extensions = context.Users.Where(x => x.ConferenceUser)
                                            .SelectMany(x => x.InternalNumbers)
                                            .OrderByDescending(x => x.InternalNumberID)
                                            .Take(amount).ToList();

                    // Holds every conference user, keyed by UserID, and not only the owners of the
                    // selected extensions.
                    conferenceUserNames = context.Users.Where(x => x.ConferenceUser)
                                                 .ToDictionary(x => x.UserID, y => y.Name);
                    // The ids are copied into a local list so the Contains calls below can use it
                    // in the database queries.
                    var ids = extensions.Select(x => x.InternalNumberID).ToList();
                    // Public numbers that reference the selected internal numbers are removed and
                    // saved first, before the internal numbers themselves are removed.
                    context.PublicNumbers.RemoveRange(context.PublicNumbers.Where(x => ids.Contains(x.InternalNumberID)));
                    context.SaveChanges();
                    context.InternalNumbers.RemoveRange(context.InternalNumbers.Where(x => ids.Contains(x.InternalNumberID)));
                    context.SaveChanges();
                    // Returns the internal number objects loaded by the first query.
                    return extensions;
                }
            }
            catch (Exception e)
            {
                throw this.HandleException(e);
            }
        }
        #endregion
    }
}
