/*
 * Reads and writes per-user presence records and calendar appointments, and looks up the local
 * site id. Each public database method opens its own context in a using block, so no tracked
 * entities or state outlive a call, and passes any caught exception to HandleException, throwing
 * what it returns. The Set methods share one upsert pattern: load the user's row, create it with
 * defaults when absent or change only the targeted fields when present, then save and report
 * through changed whether rows were written. Caller-supplied expiration dates are first clamped to
 * the SQL Server datetime range by GetValidSqlDateTime.
 */
#region

using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Info;

#endregion

namespace IpPbx.Configuration.Controller.Adapter
{
    public class UserPresenceDataAdapter : Common.Controller
    {
        #region Constructors

        public UserPresenceDataAdapter()
        {
        }

        public UserPresenceDataAdapter(string connectionString) : base(connectionString)
        {
            ConnectionString = connectionString;
        }

        #endregion

        public List<UserPresenceData> GetUserPresenceData(int? userId)
        {
            try
            {
                using (var db = CreateUserPresenceContext())
                {
                    // A null userId disables the filter and loads every user's row. ToDictionary
                    // throws on a repeated UserId, and that exception reaches HandleException like
                    // any other.
                    var presenceDataMap = db.UserPresenceData.Where(x => !userId.HasValue || x.UserId == userId.Value).ToDictionary(x => x.UserId);

                    // Appointments use the same filter, so with a null userId all appointments are
                    // loaded in a single query rather than one query per user.
                    var appointments = db.UserAppointments.Where(x => !userId.HasValue || x.UserId == userId.Value).ToList();

                    // Attaches appointments in memory to the matching presence record. An
                    // appointment whose user has no presence row is dropped and never appears in
                    // the result.
                    appointments.ForEach(x =>
                    {
                        UserPresenceData presence;

                        if (presenceDataMap.TryGetValue(x.UserId, out presence))
                        {
                            presence.Appointments.Add(x);
                        }
                    });

                    // The list follows the dictionary's enumeration order, not any explicit sort.
                    return presenceDataMap.Values.ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public Dictionary<int, List<UserAppointment>> GetUserAppointments(int? userId = null)
        {
            try
            {
                using (var db = CreateUserPresenceContext())
                {
                    // Users without appointments are absent from the dictionary rather than mapped
                    // to an empty list, so callers must handle a missing key.
                    return db.UserAppointments.Where(x => !userId.HasValue || x.UserId == userId.Value).GroupBy(x => x.UserId).ToDictionary(g => g.Key, g => g.ToList());
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public Dictionary<int, UserFederatedAppointmentConfig> GetUserFederatedAppointmentConfig(bool calendarSyncEnabled, int? userId = null)
        {
            try
            {
                using (var db = CreateUserPresenceContext())
                {
                    // Both flags are ANDed with calendarSyncEnabled, so with sync off every user
                    // reads as false even if true is stored. For example, a stored true with
                    // calendarSyncEnabled false yields false. Stored values are never altered
                    // here.
                    return db.UserPresenceData.Where(x => !userId.HasValue || x.UserId == userId.Value).Select(x => new UserFederatedAppointmentConfig()
                    {
                        UserId = x.UserId,
                        ShowFederatedAppointmentAsAwayText = x.ShowFederatedAppointmentAsAwayText && calendarSyncEnabled,
                        ShowMeAwayFromFederatedAppointments = x.ShowMeAwayFromFederatedAppointments && calendarSyncEnabled
                    }).ToDictionary(x => x.UserId);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public UserPresenceData SetUserFederatedAppointmentConfig(UserFederatedAppointmentConfig config, out bool changed)
        {
            try
            {
                using (var db = CreateUserPresenceContext())
                {
                    var userData = db.UserPresenceData.FirstOrDefault(x => x.UserId == config.UserId);

                    if (userData == null)
                    {
                        // A new row takes the two flags from config and gets empty texts and today
                        // as both expiration dates, the same defaults the other Set methods use
                        // for fields they do not set.
                        userData = new UserPresenceData()
                        {
                            UserId = config.UserId,
                            ShowFederatedAppointmentAsAwayText = config.ShowFederatedAppointmentAsAwayText,
                            ShowMeAwayFromFederatedAppointments = config.ShowMeAwayFromFederatedAppointments,
                            AppointmentText = string.Empty,
                            AppointmentExpirationDate = DateTime.Today,
                            AwayText = string.Empty,
                            ExpirationDate = DateTime.Today
                        };

                        db.UserPresenceData.Add(userData);
                    }
                    else
                    {
                        userData.ShowFederatedAppointmentAsAwayText = config.ShowFederatedAppointmentAsAwayText;
                        userData.ShowMeAwayFromFederatedAppointments = config.ShowMeAwayFromFederatedAppointments;
                    }

                    // changed is true only when SaveChanges reports at least one written row.
                    // Otherwise it is false, and the row is still returned.
                    changed = db.SaveChanges() > 0;

                    // The returned entity comes from a context that is disposed on exit, so later
                    // changes to it are not saved unless a caller attaches it elsewhere.
                    return userData;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public UserPresenceData SetUserAwayStatusText(int userId, string awayStatusText, out bool changed)
        {
            try
            {
                using (var db = CreateUserPresenceContext())
                {
                    var userData = db.UserPresenceData.FirstOrDefault(x => x.UserId == userId);

                    if (userData == null)
                    {
                        userData = new UserPresenceData()
                        {
                            UserId = userId,
                            ShowFederatedAppointmentAsAwayText = false,
                            ShowMeAwayFromFederatedAppointments = false,
                            AppointmentText = string.Empty,
                            AppointmentExpirationDate = DateTime.Today,
                            AwayText = awayStatusText,
                            ExpirationDate = DateTime.Today
                        };

                        db.UserPresenceData.Add(userData);
                    }
                    else
                    {
                        // On an existing row only AwayText is replaced. Flags, appointment text
                        // and expiration dates keep their stored values.
                        userData.AwayText = awayStatusText;
                    }

                    changed = db.SaveChanges() > 0;

                    return userData;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Clamps a value into SqlDateTime's range so it can be stored in a SQL Server datetime
        /// column. For example, default(DateTime) lies below SqlDateTime.MinValue and becomes that
        /// minimum, and DateTime.MaxValue becomes SqlDateTime.MaxValue. Values already inside the
        /// range pass through unchanged.
        /// </summary>
        private static DateTime GetValidSqlDateTime(DateTime dateTime)
        {
            if (dateTime < SqlDateTime.MinValue.Value)
            {
                return SqlDateTime.MinValue.Value;
            }
            else if (dateTime > SqlDateTime.MaxValue.Value)
            {
                return SqlDateTime.MaxValue.Value;
            }
            else
            {
                return dateTime;
            }
        }

        public UserPresenceData SetUserAppointmentText(int userId, string appointmentText, DateTime appointmentExpirationDate, out bool changed)
        {
            try
            {
                using (var db = CreateUserPresenceContext())
                {
                    var userData = db.UserPresenceData.FirstOrDefault(x => x.UserId == userId);

                    if (userData == null)
                    {
                        userData = new UserPresenceData()
                        {
                            UserId = userId,
                            ShowFederatedAppointmentAsAwayText = false,
                            ShowMeAwayFromFederatedAppointments = false,
                            AppointmentText = appointmentText,
                            AppointmentExpirationDate = GetValidSqlDateTime(appointmentExpirationDate),
                            AwayText = string.Empty,
                            ExpirationDate = DateTime.Today
                        };

                        db.UserPresenceData.Add(userData);
                    }
                    else
                    {
                        userData.AppointmentText = appointmentText;
                        // Both the text and its clamped expiration are replaced together. The away
                        // text and away expiration are left as they were.
                        userData.AppointmentExpirationDate = GetValidSqlDateTime(appointmentExpirationDate);
                    }

                    changed = db.SaveChanges() > 0;

                    return userData;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public UserPresenceData SetConfiguredAwayAndDndStatus(int userId, bool isAway, bool doNotDisturb, DateTime expirationDate, out bool changed)
        {
            try
            {
                using (var db = CreateUserPresenceContext())
                {
                    var userData = db.UserPresenceData.FirstOrDefault(x => x.UserId == userId);

                    if (userData == null)
                    {
                        // Unlike the other upserts, a new row here also sets IsAway and
                        // DoNotDisturb, and only ExpirationDate is taken from the caller.
                        userData = new UserPresenceData()
                        {
                            UserId = userId,
                            ShowFederatedAppointmentAsAwayText = false,
                            ShowMeAwayFromFederatedAppointments = false,
                            AppointmentText = string.Empty,
                            AppointmentExpirationDate = DateTime.Today,
                            AwayText = string.Empty,
                            ExpirationDate = GetValidSqlDateTime(expirationDate),
                            IsAway = isAway,
                            DoNotDisturb = doNotDisturb
                        };

                        db.UserPresenceData.Add(userData);
                    }
                    else
                    {
                        // The away flag, the do-not-disturb flag and the clamped expiration are
                        // always written as one unit on an existing row.
                        userData.IsAway = isAway;
                        userData.DoNotDisturb = doNotDisturb;
                        userData.ExpirationDate = GetValidSqlDateTime(expirationDate);
                    }

                    changed = db.SaveChanges() > 0;

                    return userData;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public bool AddUserAppointment(UserAppointment appointment)
        {
            // An appointment that ends at or before the current time is rejected without opening a
            // context, so false can mean either "already ended" or "nothing saved".
            if (appointment.EndTime <= DateTimeOffset.Now)
            {
                return false;
            }

            try
            {
                using (var db = CreateUserPresenceContext())
                {
                    db.UserAppointments.Add(appointment);

                    // Each call inserts a new row. No check is made for an existing identical
                    // appointment, so repeated calls can add duplicates.
                    return (db.SaveChanges() > 0);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public List<UserAppointment> DeleteOldAppointments()
        {
            try
            {
                using (var db = CreateUserPresenceContext())
                {
                    // Only appointments whose EndTime is strictly earlier than now are removed, so
                    // one ending exactly now survives this pass. ToList captures the removed
                    // entities before SaveChanges, and the list is empty when nothing has expired.
                    var removedItems = db.UserAppointments.RemoveRange(db.UserAppointments.Where(x => x.EndTime < DateTimeOffset.Now)).ToList();

                    // The number of deleted rows is not checked. The returned list reflects what
                    // was marked for removal.
                    db.SaveChanges();

                    return removedItems;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public int GetLocalSiteId()
        {
            try
            {
                using (var db = CreateContext())
                {
                    // FirstOrDefault over an int projection returns 0 when no site is flagged as
                    // local. If several are flagged, the query has no ordering, so which id comes
                    // back is not fixed.
                    return db.ConnectedSites.Where(x => x.IsLocalSite).Select(x => x.ConnectedIpPbxID).FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }
    }
}
