/*
 * Serves the mobile and web clients' reads and writes of a user's profile, features, groups,
 * numbers, call, forwarding, presence, CTI, chat, remote inquiry, fax and favourite settings. Each
 * public method opens its own short-lived context or data adapter and disposes of it before
 * returning, so calls share no state and can come in any order. Database failures are caught and
 * rethrown through HandleException, and a missing user usually becomes a UserDbException with
 * EntryNotFound. Write methods only change the fields the caller has set, where the model allows
 * it, and report whether anything was stored. Favourites are kept in named lists and each write
 * replaces or edits rows inside one list.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Web.Controller.Context;
using IpPbx.Web.Controller.Entities;
using IpPbx.Web.Model;
using IpPbxCDSSharedServiceLib.CommonModules;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Security;
using Feature = IpPbx.Web.Model.Feature;
using FeatureProfile = IpPbx.Web.Model.FeatureProfile;
using Group = IpPbx.Web.Model.Group;
using Location = IpPbx.Web.Model.Location;
using User = IpPbx.Web.Model.User;
using UserProfileInfo = IpPbx.Web.Model.UserProfileInfo;

namespace IpPbx.Web.Controller
{
    /// <summary>
    /// Reads and writes the settings the mobile and web clients work with. The web controller's own
    /// tables go through its context; users, forwarding, presence, locations, numbers and feature
    /// profiles through the configuration controller, on the same connection string.
    /// </summary>
    public class MobileClientDataAdapter : Common.Controller
    {
        /// <summary>
        /// The favourite lists of a user, stored under these names in NameKeyList.
        /// </summary>
        public enum FavoriteListName
        {
            /// <summary>
            /// This is the only list name; GetFavoriteList and PutFavorites store its text,
            /// "Settings", in the list's Name column.
            /// </summary>
            Settings
        }

        /// <summary>
        /// Forwarding numbers equal to this text (any case) forward to the voicemail box.
        /// </summary>
        private const string VoicemailNumber = "voicemail";

        /// <summary>
        /// The favourite count of a list created here, as for a name key list.
        /// </summary>
        private const int DefaultMaxFavoriteCount = 150;

        public MobileClientDataAdapter()
        {
        }

        public MobileClientDataAdapter(string connectionString)
            : base(connectionString)
        {
        }

        /// <summary>
        /// Every call builds a new configuration context on a new connection made from
        /// ConnectionString, and callers dispose of it with using, so no context outlives one
        /// method.
        /// </summary>
        private IpPbxContext CreateConfigurationContext()
        {
            return new IpPbxContext(Configuration.Controller.Common.ConnectionManager.CreateDbConnection(ConnectionString));
        }

        /// <summary>
        /// Builds the exception, but callers throw it. When it is thrown inside a try block, it
        /// goes through HandleException like any other failure.
        /// </summary>
        private static UserDbException UserNotFound(int userId)
        {
            return new UserDbException(UserDbException.Err.EntryNotFound, string.Format("User {0} not found", userId));
        }

        #region User, profiles and features

        /// <summary>
        /// The user with the licensed features of the user's feature profile; the functional
        /// permissions are completed with Use3pcc when third party call control is allowed.
        /// </summary>
        public User GetUser(int siteId, int userId, ICollection<Guid> licensedFeatureIds, ICollection<Permission> functionalPermissions)
        {
            // Declared outside the try block so the lookup and the not-found check stay apart: a
            // missing user is thrown after the context is closed and does not go through
            // HandleException.
            Configuration.Controller.Model.User user;
            try
            {
                using (var context = CreateConfigurationContext())
                {
                    user = context.Users.AsNoTracking().FirstOrDefault(x => x.UserID == userId);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }

            if (user == null)
            {
                throw UserNotFound(userId);
            }

            // Copies the caller's permissions into a new list, so the caller's collection is never
            // changed, and a null collection becomes an empty one.
            var permissions = new List<Permission>(functionalPermissions ?? new List<Permission>());
            // The Contains check keeps Use3pcc from being added twice. GetUse3pccAllowed is called
            // only when the permission is not yet present, and it opens a second context of its
            // own.
            if (!permissions.Contains(Permission.Use3pcc) && GetUse3pccAllowed(userId))
            {
                permissions.Add(Permission.Use3pcc);
            }

            return new User
            {
                UserId = user.UserID,
                SiteId = siteId,
                Name = user.Name,
                Login = user.Login,
                ShortName = user.ShortName,
                EmailAddress = user.EMailAddr,
                LocationId = user.LocationID,
                FeatureProfileId = user.FeatureProfileID,
                Features = GetFeatureList(user.FeatureProfileID, licensedFeatureIds),
                Permissions = permissions
            };
        }

        /// <summary>
        /// The location and feature profile of the user, or null for an unknown user.
        /// </summary>
        public UserProfileInfo GetUserProfileInfo(int userId)
        {
            try
            {
                using (var context = CreateConfigurationContext())
                {
                    // The projection reads only three columns. FirstOrDefault gives null for an
                    // unknown id, and callers such as GetUserFeatureList and GetTenant treat that
                    // null as a missing user.
                    return context.Users.Where(x => x.UserID == userId)
                        .Select(x => new UserProfileInfo { UserId = x.UserID, LocationId = x.LocationID, FeatureId = x.FeatureProfileID })
                        .FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// The features of a feature profile that are also licensed, ordered by name.
        /// </summary>
        public ICollection<Feature> GetFeatureList(int featureProfileId, ICollection<Guid> licensedFeatureIds)
        {
            // A null licence collection gives an empty set, so no feature passes the filter below
            // and the result is an empty list.
            var licensed = new HashSet<Guid>(licensedFeatureIds ?? new List<Guid>());
            try
            {
                using (var context = CreateConfigurationContext())
                {
                    // The join of profile entries with the feature list runs in the database. The
                    // licence filter and ordering run in memory afterwards, against the HashSet.
                    var features = (from entry in context.FeatureProfileEntries
                                    join feature in context.FeatureList on entry.FeatureID equals feature.FeatureID
                                    where entry.FeatureProfileID == featureProfileId
                                    select feature).AsNoTracking().ToList();

                    // Example: the profile holds features A, B and C and only B and C are
                    // licensed, so the result is B and C, sorted by name without regard to case.
                    return features.Where(x => licensed.Contains(x.FeatureID))
                        .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                        .Select(x => new Feature { FeatureId = x.FeatureID, Name = x.Name })
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Throws when the user is unknown; otherwise the out parameter gets the user's feature
        /// profile id before the features are loaded.
        /// </summary>
        public ICollection<Feature> GetUserFeatureList(int userId, out int featureProfileId, ICollection<Guid> licensedFeatureIds)
        {
            var profileInfo = GetUserProfileInfo(userId);
            if (profileInfo == null)
            {
                throw UserNotFound(userId);
            }

            featureProfileId = profileInfo.FeatureId;
            return GetFeatureList(featureProfileId, licensedFeatureIds);
        }

        public FeatureProfile GetFeatureProfile(int userId, ICollection<Guid> licensedFeatureIds)
        {
            Configuration.Controller.Model.FeatureProfile profile;
            try
            {
                using (var context = CreateConfigurationContext())
                {
                    // This is an inner join, so a user without a matching profile row gives null
                    // here, the same as an unknown user.
                    profile = (from user in context.Users
                               join featureProfile in context.FeatureProfiles on user.FeatureProfileID equals featureProfile.FeatureProfileID
                               where user.UserID == userId
                               select featureProfile).AsNoTracking().FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }

            if (profile == null)
            {
                // Returns null rather than throwing, unlike GetUserFeatureList, so callers must
                // check the result.
                return null;
            }

            return new FeatureProfile
            {
                FeatureProfileId = profile.FeatureProfileID,
                Name = profile.Name,
                DisplayName = profile.DisplayName,
                Description = profile.Description,
                Features = GetFeatureList(profile.FeatureProfileID, licensedFeatureIds)
            };
        }

        /// <summary>
        /// Every entry of the feature list, licensed or not.
        /// </summary>
        public ICollection<FeatureInfo> GetFeatureInfoList()
        {
            try
            {
                using (var context = CreateConfigurationContext())
                {
                    // Nothing is filtered by licence, so unlicensed features appear here as well.
                    return context.FeatureList.AsNoTracking()
                        .Select(x => new FeatureInfo { FeatureId = x.FeatureID, Name = x.Name, Description = x.Description })
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// The tenant of a user is the site it is configured on, named after the default SIP
        /// realm.
        /// </summary>
        public Tenant GetTenant(int siteId, int userId)
        {
            // Only checks that the user exists, in its own context; siteId is echoed back and not
            // checked.
            if (GetUserProfileInfo(userId) == null)
            {
                throw UserNotFound(userId);
            }

            try
            {
                using (var context = CreateConfigurationContext())
                {
                    // Takes the default SIP realm of the first global configuration row. Name and
                    // DomainName both get that value, and both are null when the table is empty.
                    string sipRealm = context.GlobalConfigs.Select(x => x.DefaultSIPRealm).FirstOrDefault();
                    return new Tenant { SiteId = siteId, Name = sipRealm, DomainName = sipRealm };
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// The user's location, or null for an unknown user.
        /// </summary>
        public Location GetUserLocation(int userId)
        {
            try
            {
                using (var context = CreateConfigurationContext())
                {
                    // This is an inner join on the location, so both an unknown user and a user
                    // whose location row is missing give null.
                    return (from user in context.Users
                            join location in context.Locations on user.LocationID equals location.LocationID
                            where user.UserID == userId
                            select new Location
                            {
                                LocationId = location.LocationID,
                                CountryCode = location.CountryCode,
                                AreaCode = location.AreaCode,
                                LongDistCallPrefix = location.LongDistCallPrefix,
                                InternationalCallPrefix = location.InternationalCallPrefix,
                                PublicAccessPrefix = location.DefaultPublicAccessPrefix
                            }).FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        #endregion

        #region Groups and numbers

        /// <summary>
        /// The groups the user is a member of; user id 0 (a system phone without user) gets every
        /// group.
        /// </summary>
        public ICollection<Group> GetGroups(int userId)
        {
            try
            {
                // Uses the web controller's own context from the base class rather than the
                // configuration context, because groups and memberships are mapped there.
                using (var context = CreateContext())
                {
                    IQueryable<Group> groups = context.Set<Group>().AsNoTracking();
                    if (userId != 0)
                    {
                        // groupIds stays a query and is not materialised, so the Contains below
                        // becomes a subquery and the whole lookup runs as one SQL statement.
                        var groupIds = context.Set<MembershipEntity>().Where(x => x.UserId == userId).Select(x => x.GroupId);
                        groups = groups.Where(x => groupIds.Contains(x.GroupId));
                    }

                    // A user with no memberships gets an empty list, while user id 0 skips the
                    // filter and gets every group.
                    return groups.OrderBy(x => x.Name).ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public ICollection<int> GetUsersInGroup(int groupId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // Reads only the Membership table; an unknown group gives an empty list, not
                    // an exception.
                    return context.Set<MembershipEntity>().Where(x => x.GroupId == groupId).Select(x => x.UserId).ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// The user's internal numbers with their public numbers, the user's own and those of the
        /// user's groups.
        /// </summary>
        public ICollection<Number> GetNumbers(int userId)
        {
            // Delegates to UserDataAdapter on the same connection string. Null group and
            // substitute flags become false in the result.
            return new UserDataAdapter(ConnectionString).GetUserNumberMappings(userId)
                .Select(x => new Number
                {
                    Name = x.Name,
                    InternalNumber = x.InternalNumber,
                    PublicNumber = x.PublicNumber,
                    IsGroupNumber = x.GroupNumber ?? false,
                    IsSubstituteNumber = x.IsSubstituteNumber ?? false
                })
                .ToList();
        }

        /// <summary>
        /// Whether the number is an internal (non fax) number of this PBX.
        /// </summary>
        public bool IsInternal(string number)
        {
            // A null, empty or whitespace number returns false without creating the adapter or
            // querying.
            return !string.IsNullOrWhiteSpace(number) && new InternalNumberDataAdapter(ConnectionString).IsInternalPhoneNumber(number);
        }

        #endregion

        #region Call, forwarding and presence configuration

        /// <summary>
        /// Maps the stored short flags: null stays null, 0 becomes false and any other value
        /// becomes true, so a stored 2 reads as true.
        /// </summary>
        private static bool? ToBool(short? value)
        {
            return value.HasValue ? value.Value != 0 : (bool?)null;
        }

        public CallConfiguration GetCallConfiguration(int userId)
        {
            try
            {
                using (var context = CreateConfigurationContext())
                {
                    var user = context.Users.AsNoTracking().FirstOrDefault(x => x.UserID == userId);
                    if (user == null)
                    {
                        throw UserNotFound(userId);
                    }

                    // An unset flag reads as false, so the client cannot tell an unset flag from
                    // one stored as 0.
                    return new CallConfiguration
                    {
                        IsCallWaitingEnabled = ToBool(user.SecondCallEnabled) ?? false,
                        IsSecondCallForwarded = ToBool(user.FwdSecCall) ?? false,
                        IsOwnNumberSuppressed = ToBool(user.SuppressOwnNumber) ?? false,
                        IsRedialImmediately = ToBool(user.RedialImmediately) ?? false
                    };
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Writes the values that are set and returns the stored configuration.
        /// </summary>
        public CallConfiguration PutCallConfiguration(int userId, CallConfiguration callConfiguration)
        {
            try
            {
                using (var context = CreateConfigurationContext())
                {
                    // The user is loaded with tracking, unlike in GetCallConfiguration, so that
                    // the assignments below are detected and written by SaveChanges.
                    var user = context.Users.FirstOrDefault(x => x.UserID == userId);
                    if (user == null)
                    {
                        throw UserNotFound(userId);
                    }

                    // Only flags that have a value are written and stored as 1 or 0; a null flag
                    // leaves the stored value as it is.
                    if (callConfiguration.IsCallWaitingEnabled.HasValue)
                        user.SecondCallEnabled = (short)(callConfiguration.IsCallWaitingEnabled.Value ? 1 : 0);
                    if (callConfiguration.IsSecondCallForwarded.HasValue)
                        user.FwdSecCall = (short)(callConfiguration.IsSecondCallForwarded.Value ? 1 : 0);
                    if (callConfiguration.IsOwnNumberSuppressed.HasValue)
                        user.SuppressOwnNumber = (short)(callConfiguration.IsOwnNumberSuppressed.Value ? 1 : 0);
                    if (callConfiguration.IsRedialImmediately.HasValue)
                        user.RedialImmediately = (short)(callConfiguration.IsRedialImmediately.Value ? 1 : 0);

                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }

            // Reads the configuration again through a new context, so the result shows what is
            // stored, including flags the caller left unset.
            return GetCallConfiguration(userId);
        }

        /// <summary>
        /// A forwarding is disabled when its flag is 0 or unset, goes to the voicemail box when its
        /// number is "voicemail", and else to its number.
        /// </summary>
        public static Forwarding ToForwarding(short? enabled, string number, int? timeout)
        {
            ForwardingState state;
            // The flag is checked first, so an enabled value of 0 with the number "voicemail" is
            // still Disabled. Enabled 1 with "VoiceMail" is Voicemail, and enabled 1 with "1234"
            // is Enabled.
            if (!enabled.HasValue || enabled.Value == 0)
                state = ForwardingState.Disabled;
            else if (string.Equals(VoicemailNumber, number, StringComparison.OrdinalIgnoreCase))
                state = ForwardingState.Voicemail;
            else
                state = ForwardingState.Enabled;

            return new Forwarding { State = state, Number = number, Timeout = timeout };
        }

        /// <summary>
        /// Applies a forwarding to its stored flag and number; a null forwarding changes nothing, a
        /// voicemail forwarding stores the number "voicemail", a disabled one keeps its number.
        /// </summary>
        public static void ApplyForwarding(Forwarding forwarding, ref short? enabled, ref string number)
        {
            if (forwarding == null)
            {
                return;
            }

            // Any state other than Disabled stores 1. A Voicemail state overwrites the number,
            // while Enabled or Disabled with a null Number keeps the stored number, and a non-null
            // Number replaces it.
            enabled = (short)(forwarding.State == ForwardingState.Disabled ? 0 : 1);
            if (forwarding.State == ForwardingState.Voicemail)
                number = VoicemailNumber;
            else if (forwarding.Number != null)
                number = forwarding.Number;
        }

        public ForwardingConfiguration GetForwardingConfiguration(int userId)
        {
            // GetForwardingConfig returns null for an unknown user, which is turned into a
            // not-found exception.
            var config = new UserForwardingDataAdapter(ConnectionString).GetForwardingConfig(userId);
            if (config == null)
            {
                throw UserNotFound(userId);
            }

            // Only the no-answer forwarding has a stored timeout; unconditional and busy
            // forwardings report a timeout of 0.
            return new ForwardingConfiguration
            {
                IsParallelCallsEnabled = config.EnableParallelCalls,
                AnnouncementFilename = config.VoiceMailFile,
                MaxRecordLengthForVoiceMail = config.MaxVoiceMailRecLen,
                Unconditional = ToForwarding(config.DefaultFwd, config.DefaultFwdNum, 0),
                NoReply = ToForwarding(config.FwdOnNoAnswer, config.FwdOnNoAnswerNumber, config.FwdOnNoAnswerTimeout),
                Busy = ToForwarding(config.FwdOnBusy, config.FwdOnBusyNumber, 0)
            };
        }

        /// <summary>
        /// Writes the forwardings and voicemail settings that are set; true when a stored value
        /// changed.
        /// </summary>
        public bool PutForwardingConfiguration(int userId, ForwardingConfiguration forwardingConfiguration)
        {
            var adapter = new UserForwardingDataAdapter(ConnectionString);
            var config = adapter.GetForwardingConfig(userId);
            if (config == null)
            {
                throw UserNotFound(userId);
            }

            // Each flag and number pair is copied into locals and written back afterwards, because
            // properties cannot be passed by ref; the same two locals are reused for all three
            // forwardings.
            short? enabled = config.DefaultFwd;
            string number = config.DefaultFwdNum;
            ApplyForwarding(forwardingConfiguration.Unconditional, ref enabled, ref number);
            config.DefaultFwd = enabled;
            config.DefaultFwdNum = number;

            enabled = config.FwdOnBusy;
            number = config.FwdOnBusyNumber;
            ApplyForwarding(forwardingConfiguration.Busy, ref enabled, ref number);
            config.FwdOnBusy = enabled;
            config.FwdOnBusyNumber = number;

            enabled = config.FwdOnNoAnswer;
            number = config.FwdOnNoAnswerNumber;
            ApplyForwarding(forwardingConfiguration.NoReply, ref enabled, ref number);
            config.FwdOnNoAnswer = enabled;
            config.FwdOnNoAnswerNumber = number;
            // Only the no-answer timeout is written, and only when the caller gave one.
            if (forwardingConfiguration.NoReply?.Timeout != null)
                config.FwdOnNoAnswerTimeout = forwardingConfiguration.NoReply.Timeout;

            // The voicemail settings follow the same rule: only non-null values overwrite what is
            // stored.
            if (forwardingConfiguration.IsParallelCallsEnabled.HasValue)
                config.EnableParallelCalls = forwardingConfiguration.IsParallelCallsEnabled;
            if (forwardingConfiguration.AnnouncementFilename != null)
                config.VoiceMailFile = forwardingConfiguration.AnnouncementFilename;
            if (forwardingConfiguration.MaxRecordLengthForVoiceMail.HasValue)
                config.MaxVoiceMailRecLen = forwardingConfiguration.MaxRecordLengthForVoiceMail;

            bool changed = false;
            // changed becomes true only if the adapter calls the callback; PutForwardingConfig is
            // always called, even when nothing was set.
            adapter.PutForwardingConfig(userId, config, change => changed = true);
            return changed;
        }

        public PresenceConfiguration GetPresenceConfiguration(int userId)
        {
            byte loginDeviceType;
            try
            {
                using (var context = CreateConfigurationContext())
                {
                    // Projects only LoginDeviceType, so the rest of the user row is not loaded.
                    var user = context.Users.Where(x => x.UserID == userId).Select(x => new { x.LoginDeviceType }).FirstOrDefault();
                    if (user == null)
                    {
                        throw UserNotFound(userId);
                    }
                    loginDeviceType = user.LoginDeviceType;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }

            // Presence comes from a separate adapter after the context is closed. When there is no
            // presence row, the flags default to false, the texts to empty and the expirations to
            // null.
            var presence = new UserPresenceDataAdapter(ConnectionString).GetUserPresenceData(userId).FirstOrDefault();
            return new PresenceConfiguration
            {
                IsAway = presence?.IsAway ?? false,
                DoNotDisturb = presence?.DoNotDisturb ?? false,
                AwayText = presence?.AwayText ?? string.Empty,
                Expiration = presence?.ExpirationDate,
                AppointmentText = presence?.AppointmentText ?? string.Empty,
                AppointmentExpiration = presence?.AppointmentExpirationDate,
                LoginDeviceType = loginDeviceType
            };
        }

        /// <summary>
        /// Writes away and do-not-disturb with their expiration, the away and appointment texts and,
        /// when set, the login device type; true when a stored value changed. A missing
        /// expiration never expires, a missing appointment expiration is already past.
        /// </summary>
        public bool PutPresenceConfiguration(int userId, PresenceConfiguration presenceConfiguration)
        {
            var adapter = new UserPresenceDataAdapter(ConnectionString);
            // The three presence writes run in this order and before the user lookup below. A null
            // Expiration is sent as DateTime.MaxValue, and a null appointment expiration as
            // DateTime.MinValue.
            adapter.SetConfiguredAwayAndDndStatus(userId, presenceConfiguration.IsAway, presenceConfiguration.DoNotDisturb,
                presenceConfiguration.Expiration ?? DateTime.MaxValue, out bool statusChanged);
            adapter.SetUserAwayStatusText(userId, presenceConfiguration.AwayText ?? string.Empty, out bool awayTextChanged);
            adapter.SetUserAppointmentText(userId, presenceConfiguration.AppointmentText ?? string.Empty,
                presenceConfiguration.AppointmentExpiration ?? DateTime.MinValue, out bool appointmentChanged);

            bool loginDeviceTypeChanged = false;
            // The device type is written only when the caller set it, in its own tracked context;
            // the value is cast to byte, the column's type.
            if (presenceConfiguration.LoginDeviceType.HasValue)
            {
                try
                {
                    using (var context = CreateConfigurationContext())
                    {
                        var user = context.Users.FirstOrDefault(x => x.UserID == userId);
                        if (user == null)
                        {
                            throw UserNotFound(userId);
                        }

                        user.LoginDeviceType = (byte)presenceConfiguration.LoginDeviceType.Value;
                        // Counts as a change only when SaveChanges wrote a row.
                        loginDeviceTypeChanged = context.SaveChanges() > 0;
                    }
                }
                catch (Exception ex)
                {
                    throw HandleException(ex);
                }
            }

            // The result is true when any one of the four writes reports a change.
            return statusChanged || awayTextChanged || appointmentChanged || loginDeviceTypeChanged;
        }

        #endregion

        #region CTI, chat, remote inquiry and fax configuration

        public CtiConfiguration GetCtiConfiguration(int userId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var entry = context.Set<CtiConfigurationEntity>().AsNoTracking().FirstOrDefault(x => x.UserId == userId);
                    if (entry == null)
                    {
                        // A user without a CTI row gets an empty configuration, not null and not
                        // an exception, unlike most of the other getters.
                        return new CtiConfiguration();
                    }

                    return new CtiConfiguration
                    {
                        ControlledNumber = entry.ControlledNumber,
                        IsDeliveryTo3pccEnabled = entry.IsDeliveryTo3pccEnabled,
                        UseAsSystemPhone = entry.UseAsSystemPhone,
                        Use3pccAllowed = entry.Use3pccAllowed
                    };
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Writes the user's CTI settings, creating the row on the first write; whether third party
        /// call control is allowed stays as the administrator set it.
        /// </summary>
        public bool PutCtiConfiguration(int userId, CtiConfiguration ctiConfiguration)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var set = context.Set<CtiConfigurationEntity>();
                    // The row is tracked so that edits, or the Add for a first write, are saved
                    // together by one SaveChanges.
                    var entry = set.FirstOrDefault(x => x.UserId == userId);
                    if (entry == null)
                    {
                        // DbSet.Add returns the entity it added, so entry then refers to the new
                        // row that gets the user id.
                        entry = set.Add(new CtiConfigurationEntity { UserId = userId });
                    }

                    entry.ControlledNumber = ctiConfiguration.ControlledNumber;
                    entry.IsDeliveryTo3pccEnabled = ctiConfiguration.IsDeliveryTo3pccEnabled;
                    entry.UseAsSystemPhone = ctiConfiguration.UseAsSystemPhone;
                    // Use3pccAllowed is never assigned here, so the value sent by the client is
                    // ignored.
                    return context.SaveChanges() > 0;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Removes the user's CTI settings; false when the user had none.
        /// </summary>
        public bool DeleteCtiConfiguration(int userId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var set = context.Set<CtiConfigurationEntity>();
                    var entry = set.FirstOrDefault(x => x.UserId == userId);
                    if (entry == null)
                    {
                        // A user without a row returns false without calling SaveChanges.
                        return false;
                    }

                    set.Remove(entry);
                    return context.SaveChanges() > 0;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public bool GetUse3pccAllowed(int userId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // FirstOrDefault on a bool projection gives false when the user has no CTI
                    // row, so such users never get Use3pcc in GetUser.
                    return context.Set<CtiConfigurationEntity>().Where(x => x.UserId == userId).Select(x => x.Use3pccAllowed).FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// The user's chat service id, or null for an unknown user.
        /// </summary>
        public ChatConfiguration GetChatConfiguration(int userId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // Returns null when there is no chat row for the user.
                    return context.Set<ChatConfigurationEntity>().Where(x => x.UserId == userId)
                        .Select(x => new ChatConfiguration { ChatUserId = x.ChatUserId })
                        .FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// True when the stored id changed.
        /// </summary>
        public bool PutChatConfiguration(int userId, ChatConfiguration chatConfiguration)
        {
            return SetChatUserId(userId, chatConfiguration.ChatUserId);
        }

        /// <summary>
        /// True when the user had a chat service id.
        /// </summary>
        public bool DeleteChatConfiguration(int userId)
        {
            // Sets the id to null instead of removing the row, so the row stays and later Puts
            // still find it.
            return SetChatUserId(userId, null);
        }

        private bool SetChatUserId(int userId, string chatUserId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // Unlike PutCtiConfiguration, no row is created here: a user without a chat
                    // row gets a not-found exception.
                    var entry = context.Set<ChatConfigurationEntity>().FirstOrDefault(x => x.UserId == userId);
                    if (entry == null)
                    {
                        throw UserNotFound(userId);
                    }

                    entry.ChatUserId = chatUserId;
                    // The result is true only when SaveChanges wrote the row.
                    return context.SaveChanges() > 0;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// The remote inquiry switches of the user without the PIN, or null for an unknown user.
        /// </summary>
        public RemoteInquiryConfiguration GetRemoteInquiryConfiguration(int userId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // The stored PIN is not copied into the result. Null switches read as false.
                    var entry = context.Set<RemoteInquiryConfigurationEntity>().AsNoTracking().FirstOrDefault(x => x.UserId == userId);
                    if (entry == null)
                    {
                        return null;
                    }

                    return new RemoteInquiryConfiguration { Enabled = entry.Enabled ?? false, UsePin = entry.UsePIN ?? false };
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Writes the switches and, when one is given, the PIN, which is stored encrypted; false
        /// for an unknown user or when nothing changed.
        /// </summary>
        public bool PutRemoteInquiryConfiguration(int userId, RemoteInquiryConfiguration remoteInquiryConfiguration)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var entry = context.Set<RemoteInquiryConfigurationEntity>().FirstOrDefault(x => x.UserId == userId);
                    if (entry == null)
                    {
                        // A missing row returns false and is neither created nor treated as an
                        // error.
                        return false;
                    }

                    entry.Enabled = remoteInquiryConfiguration.Enabled;
                    entry.UsePIN = remoteInquiryConfiguration.UsePin;
                    // A null Pin keeps the stored PIN. Any other value, including an empty string,
                    // is encrypted with SCrypt.EncryptDES before it is stored.
                    if (remoteInquiryConfiguration.Pin != null)
                    {
                        entry.PIN = new SCrypt().EncryptDES(remoteInquiryConfiguration.Pin);
                    }

                    return context.SaveChanges() > 0;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// The user's fax client settings, or null when the user has none.
        /// </summary>
        public FaxConfiguration GetFaxConfiguration(int userId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // A user may have several fax rows; the one with the lowest SettingId is used,
                    // and PutFaxConfiguration writes to that same row.
                    return context.Set<FaxConfigurationEntity>().Where(x => x.UserId == userId)
                        .OrderBy(x => x.SettingId)
                        .Select(x => new FaxConfiguration
                        {
                            FaxStationId = x.FaxStationId,
                            InternalNumber = x.InternalNumber,
                            FailedNotificationToPrinterEnabled = x.FailedNotificationToPrinterEnabled,
                            SucceedConfirmationToPrinterEnabled = x.SucceedConfirmationToPrinterEnabled,
                            FailedNotificationToEmailEnabled = x.FailedNotificationToEmailEnabled,
                            SucceedConfirmationToEmailEnabled = x.SucceedConfirmationToEmailEnabled
                        })
                        .FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Writes the user's fax client settings, creating the row on the first write.
        /// </summary>
        public bool PutFaxConfiguration(int userId, FaxConfiguration faxConfiguration)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var set = context.Set<FaxConfigurationEntity>();
                    // Picks the row the same way as GetFaxConfiguration, so a read after a write
                    // returns the values written here.
                    var entry = set.Where(x => x.UserId == userId).OrderBy(x => x.SettingId).FirstOrDefault();
                    if (entry == null)
                    {
                        entry = set.Add(new FaxConfigurationEntity { UserId = userId });
                    }

                    // Null station id and internal number are stored as empty strings; the four
                    // switches are copied as they come.
                    entry.FaxStationId = faxConfiguration.FaxStationId ?? string.Empty;
                    entry.InternalNumber = faxConfiguration.InternalNumber ?? string.Empty;
                    entry.FailedNotificationToPrinterEnabled = faxConfiguration.FailedNotificationToPrinterEnabled;
                    entry.SucceedConfirmationToPrinterEnabled = faxConfiguration.SucceedConfirmationToPrinterEnabled;
                    entry.FailedNotificationToEmailEnabled = faxConfiguration.FailedNotificationToEmailEnabled;
                    entry.SucceedConfirmationToEmailEnabled = faxConfiguration.SucceedConfirmationToEmailEnabled;
                    return context.SaveChanges() > 0;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        #endregion

        #region Favorites

        /// <summary>
        /// A favourite has an employee only when EmployeeId is set, and a missing site id becomes
        /// 0.
        /// </summary>
        private static Favorite ToFavorite(FavoriteEntity entity)
        {
            return new Favorite
            {
                FavoriteId = entity.FavoriteId,
                Position = entity.FavoriteNumber,
                Number = entity.DialNumber,
                Label = entity.Label,
                Employee = entity.EmployeeId.HasValue
                    ? new Employee { EmployeeId = entity.EmployeeId.Value, SiteId = entity.EmployeeSiteId ?? 0 }
                    : null
            };
        }

        /// <summary>
        /// Null number and label become empty strings to meet the required columns. Removing the
        /// employee clears id, site and entity type together, and setting one sets the entity type
        /// to QualilifiedEntityType.User.
        /// </summary>
        private static void Apply(Favorite favorite, FavoriteEntity entity)
        {
            entity.FavoriteNumber = favorite.Position;
            entity.DialNumber = favorite.Number ?? string.Empty;
            entity.Label = favorite.Label ?? string.Empty;
            entity.EmployeeId = favorite.Employee?.EmployeeId;
            entity.EmployeeSiteId = favorite.Employee?.SiteId;
            entity.EmployeeEntityType = favorite.Employee != null ? (int)QualilifiedEntityType.User : (int?)null;
        }

        private static FavoriteListEntity GetFavoriteList(IPbxUserContext context, int userId, FavoriteListName listName)
        {
            // The list name is turned into a string before the query, so the lambda compares the
            // column with a plain string value.
            string name = listName.ToString();
            // Include loads the favourites eagerly, so callers can filter, edit or remove them in
            // memory within the same context.
            return context.Set<FavoriteListEntity>().Include(x => x.Favorites).FirstOrDefault(x => x.UserId == userId && x.Name == name);
        }

        /// <summary>
        /// The favourites of a list by position; a numeric index returns the favourite at that
        /// position only.
        /// </summary>
        public ICollection<Favorite> GetFavorites(int userId, string index, FavoriteListName listName)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var list = GetFavoriteList(context, userId, listName);
                    if (list == null)
                    {
                        // A user without this list gets an empty collection rather than null.
                        return new List<Favorite>();
                    }

                    IEnumerable<FavoriteEntity> favorites = list.Favorites.OrderBy(x => x.FavoriteNumber);
                    // A null or non-numeric index returns the whole list. Index "3" keeps only the
                    // favourites at position 3, which may be none or more than one.
                    if (int.TryParse(index, out int position))
                    {
                        favorites = favorites.Where(x => x.FavoriteNumber == position);
                    }

                    return favorites.Select(ToFavorite).ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public Favorite GetFavorite(int userId, int favoriteId, FavoriteListName listName)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // The null-conditional gives null both when the list is missing and when it
                    // has no favourite with this id.
                    var entity = GetFavoriteList(context, userId, listName)?.Favorites.FirstOrDefault(x => x.FavoriteId == favoriteId);
                    return entity == null ? null : ToFavorite(entity);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Replaces the whole list, creating it on the first write; more favourites than the list
        /// holds are refused.
        /// </summary>
        public bool PutFavorites(int userId, ICollection<Favorite> favorites, FavoriteListName listName)
        {
            favorites = favorites ?? new List<Favorite>();
            try
            {
                using (var context = CreateContext())
                {
                    var now = DateTime.UtcNow;
                    var list = GetFavoriteList(context, userId, listName);
                    if (list == null)
                    {
                        // The new list is only added to the context; it reaches the database with
                        // the favourites in the SaveChanges below.
                        list = context.Set<FavoriteListEntity>().Add(new FavoriteListEntity
                        {
                            UserId = userId,
                            Name = listName.ToString(),
                            MaxFavoriteCount = DefaultMaxFavoriteCount,
                            Created = now
                        });
                    }

                    // Example: a new list holds 150, so 151 favourites throw here before anything
                    // is saved, and the list just added is discarded with the context.
                    if (favorites.Count > list.MaxFavoriteCount)
                    {
                        throw new ArgumentException(string.Format("A favorite list holds at most {0} favorites.", list.MaxFavoriteCount));
                    }

                    // The favourites are copied with ToList before removal, because removing them
                    // also takes them out of the navigation collection being read. Every favourite
                    // is then inserted again with a new identity id, so ids from earlier reads no
                    // longer exist.
                    context.Set<FavoriteEntity>().RemoveRange(list.Favorites.ToList());
                    foreach (var favorite in favorites)
                    {
                        var entity = new FavoriteEntity();
                        Apply(favorite, entity);
                        // Adding through the list's navigation collection lets Entity Framework
                        // fill in the new rows' list id on save.
                        list.Favorites.Add(entity);
                    }

                    list.Updated = now;
                    context.SaveChanges();
                    // The result is always true; any failure arrives as an exception through
                    // HandleException.
                    return true;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// False when the list has no favourite with this id.
        /// </summary>
        public bool DeleteFavorite(int userId, int favoriteId, FavoriteListName listName)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var list = GetFavoriteList(context, userId, listName);
                    var entity = list?.Favorites.FirstOrDefault(x => x.FavoriteId == favoriteId);
                    if (entity == null)
                    {
                        return false;
                    }

                    context.Set<FavoriteEntity>().Remove(entity);
                    // The list's Updated time is set to the current UTC time along with the
                    // removal, so both are written in one SaveChanges.
                    list.Updated = DateTime.UtcNow;
                    return context.SaveChanges() > 0;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Overwrites one favourite; false when the list has no favourite with this id.
        /// </summary>
        public bool PutFavorite(int userId, int favoriteId, Favorite favorite, FavoriteListName listName)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var list = GetFavoriteList(context, userId, listName);
                    var entity = list?.Favorites.FirstOrDefault(x => x.FavoriteId == favoriteId);
                    if (entity == null)
                    {
                        return false;
                    }

                    // The favourite keeps its id and list, and only the fields set by Apply are
                    // overwritten.
                    Apply(favorite, entity);
                    list.Updated = DateTime.UtcNow;
                    context.SaveChanges();
                    // Returns true even when the values are unchanged, since Updated is set on
                    // every call.
                    return true;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        #endregion
    }
}
