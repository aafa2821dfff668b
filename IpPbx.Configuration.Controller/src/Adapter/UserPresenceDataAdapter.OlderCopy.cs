/*
 * Reads and writes per-user presence data, calendar appointments and federated-appointment flags
 * through the presence context. It also looks up the local site id through the main context. Where
 * a method takes a nullable userId, null selects every user and a value selects that user only.
 * Every method opens its own context and passes any exception through HandleException before
 * rethrowing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Info;

namespace IpPbx.Configuration.Controller.Adapter
{
    public class UserPresenceDataAdapter : Common.Controller
    {
        #region constructors
        public UserPresenceDataAdapter()
        {
        }

        public UserPresenceDataAdapter(string connectionString)
            : base(connectionString)
        {
            ConnectionString = connectionString;
        }
        #endregion

        public List<UserPresenceData> GetUserPresenceData(int? userId)
        {
            try
            {
                using (var ctx = CreateUserPresenceContext())
                {
                    // Presence rows are keyed by UserId, and ToDictionary throws if two rows share
                    // a UserId. Each appointment is then attached to the Appointments of its
                    // user's row. An appointment whose user has no presence row is dropped. For
                    // example, appointments for users 1 and 2 with a presence row only for user 1
                    // return a single entry, which holds only user 1's appointments.
                    var presenceDataMap = ctx.UserPresenceData.Where(x => !userId.HasValue || x.UserId == userId.Value).ToDictionary(x => x.UserId);
                    var appointments = ctx.UserAppointments.Where(x => !userId.HasValue || x.UserId == userId.Value).ToList();
                    appointments.ForEach(x =>
                    {
                        UserPresenceData pd;
                        if (presenceDataMap.TryGetValue(x.UserId, out pd)) pd.Appointments.Add(x);
                    });
                    return presenceDataMap.Values.ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Gets all user appointments grouped by userId
        /// </summary>
        /// <returns></returns>
        public Dictionary<int, List<UserAppointment>> GetUserAppointments(int? userId)
        {
            try
            {
                using (var ctx = CreateUserPresenceContext())
                {
                    // Users with no appointments are absent from the result rather than mapped to
                    // an empty list.
                    return ctx.UserAppointments
                        .Where(x => !userId.HasValue || x.UserId == userId.Value)
                        .GroupBy(x => x.UserId)
                        .ToDictionary(g => g.Key, g => g.ToList());
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public Dictionary<int, UserFederatedAppointmentConfig> GetUserFederatedAppointmentConfig(bool calendarSyncEnabled, int? userId)
        {
            try
            {
                using (var ctx = CreateUserPresenceContext())
                {
                    // Both stored flags are ANDed with calendarSyncEnabled. When it is false, both
                    // flags come back false whatever is stored.
                    return ctx.UserPresenceData.Where(x => !userId.HasValue || x.UserId == userId.Value)
                        .Select(x => new UserFederatedAppointmentConfig
                        {
                            UserId = x.UserId,
                            ShowFederatedAppointmentAsAwayText = x.ShowFederatedAppointmentAsAwayText && calendarSyncEnabled,
                            ShowMeAwayFromFederatedAppointments = x.ShowMeAwayFromFederatedAppointments && calendarSyncEnabled,
                        })
                        .ToDictionary(x => x.UserId);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public UserPresenceData SetUserFederatedAppointmentConfig(UserFederatedAppointmentConfig config)
        {
            try
            {
                using (var ctx = CreateUserPresenceContext())
                {
                    // Upsert by UserId. A new row gets empty texts and today's date for both
                    // expiration fields, and an existing row has only the two flags overwritten.
                    var presenceData = ctx.UserPresenceData.FirstOrDefault(x => x.UserId == config.UserId);
                    if (presenceData == null)
                    {
                        presenceData = new UserPresenceData
                        {
                            UserId = config.UserId,
                            ShowFederatedAppointmentAsAwayText = config.ShowFederatedAppointmentAsAwayText,
                            ShowMeAwayFromFederatedAppointments = config.ShowMeAwayFromFederatedAppointments,
                            AppointmentText = string.Empty,
                            AppointmentExpirationDate = DateTime.Today,
                            AwayText = string.Empty,
                            ExpirationDate = DateTime.Today
                        };
                        ctx.UserPresenceData.Add(presenceData);
                    }
                    else
                    {
                        presenceData.ShowFederatedAppointmentAsAwayText = config.ShowFederatedAppointmentAsAwayText;
                        presenceData.ShowMeAwayFromFederatedAppointments = config.ShowMeAwayFromFederatedAppointments;
                    }
                    ctx.SaveChanges();
                    return presenceData;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public bool AddUserAppointment(UserAppointment appointment)
        {
            // An appointment that ends now or earlier is rejected with false before the database
            // is touched. This check sits outside the try block, so a null appointment throws
            // directly without passing through HandleException.
            if (appointment.EndTime <= DateTimeOffset.Now) return false;
            try
            {
                using (var ctx = CreateUserPresenceContext())
                {
                    ctx.UserAppointments.Add(appointment);
                    // True when SaveChanges reports at least one row written.
                    return ctx.SaveChanges() > 0;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Deletes appointments that are in the past
        /// </summary>
        /// <returns>list of deleted appointments</returns>
        public List<UserAppointment> DeleteOldAppointments()
        {
            try
            {
                using (var ctx = CreateUserPresenceContext())
                {
                    // Only appointments with EndTime strictly before now are removed; one ending
                    // exactly now is kept. RemoveRange returns the removed entities, and ToList
                    // captures them before SaveChanges deletes them.
                    var deleted = ctx.UserAppointments.RemoveRange(ctx.UserAppointments.Where(x => x.EndTime < DateTimeOffset.Now)).ToList();
                    ctx.SaveChanges();
                    return deleted;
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
                using (var ctx = CreateContext())
                {
                    // FirstOrDefault on an int projection returns 0 when no site is marked as
                    // local.
                    return ctx.ConnectedSites.Where(x => x.IsLocalSite).Select(x => x.ConnectedIpPbxID).FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }
    }
}
