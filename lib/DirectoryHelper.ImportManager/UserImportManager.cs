/*
 * Imports users into the configuration store through LibManager proxies. The store's profiles,
 * feature profiles, locations, existing users and the admin profile for new users are read
 * together on first use and seed the default profiles. ImportUsers then creates every ImportUser
 * in turn: NewUserEntry builds the entry from the source columns, template user and defaults, and
 * CreateUser stores it and adds credentials, SIP data, NT account, numbers and copied routings.
 * Successes and failures collect in two lists that persist across runs until clearNewUsers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceModel;
using SWConfigDataClientLib;
using SWConfigDataClientLib.Proxies;
using SWConfigDataClientLib.Proxies.Numbers;
using SWConfigDataClientLib.Proxies.Users;
using SWConfigDataSharedLib.Exceptions;

namespace DirectoryHelper.ImportManager
{
    /// <summary>
    /// Imports users into the configuration data store: the source, the defaults the wizard sets,
    /// the store's profiles and users (read on first use), and the creation of each user with its
    /// credentials and numbers.
    /// </summary>
    public class UserImportManager
    {
        public enum ImportSources
        {
            Directory,
            Test,
            Excel
        }

        private readonly LibManager libManager;
        /// <summary>
        /// profiles doubles as the loaded flag of all these lists: while it is null, the next
        /// access reads everything.
        /// </summary>
        private Dictionary<int, ValueList> profiles;
        private Dictionary<int, ValueList> featureProfiles;
        private Dictionary<int, ValueList> locations;
        private List<UserEntry> existingUsers;
        /// <summary>
        /// 0 when the store has neither admin profile.
        /// </summary>
        private int userAdminProfileID;

        /// <summary>
        /// generatePIN, emailNotification and, below, DefaultLanPhonePIN are read during
        /// ImportUsers, so set them before it starts.
        /// </summary>
        public bool forwardToFaxClientEnabled, forwardToFaxClient, faxForwardingEnabled, allowLanPhone, emailNotification, generatePIN;
        public string faxForwarding, DefaultLanPhonePIN;

        public UserImportManager(LibManager libManager)
        {
            this.libManager = libManager;
            UserExcelImportTemplate = new UserExcelImportTemplate(this);
        }

        public ImportSources ImportSource { get; set; } = ImportSources.Excel;
        public UserDefaultValues UserDefaultValues { get; } = new UserDefaultValues();
        public UserExcelImportTemplate UserExcelImportTemplate { get; set; }
        public UserDirectoryImportTemplate UserDirectoryImportTemplate { get; } = new UserDirectoryImportTemplate();
        public UserGenerationTemplate UserGenerationTemplate { get; } = new UserGenerationTemplate();

        /// <summary>Call permission profiles by ID.</summary>
        public Dictionary<int, ValueList> Profiles => Load(ref profiles);
        public Dictionary<int, ValueList> FeatureProfiles => Load(ref featureProfiles);
        /// <summary>
        /// Existing users are read once; users imported later are not added, so templates can only
        /// be users present at the load.
        /// </summary>
        public List<UserEntry> ExisitingUsers => Load(ref existingUsers);

        /// <summary>The template user whose profiles (and routings) new users get; null for none.</summary>
        public UserEntry DefaultUser { get; private set; }

        /// <summary>
        /// Accumulates across ImportUsers calls until clearNewUsers empties it.
        /// </summary>
        public List<UserEntry> SuccessfullyImportedUserEntries { get; } = new List<UserEntry>();

        /// <summary>The users that failed, with the reason.</summary>
        public List<KeyValuePair<string, string>> FailedUsers { get; } = new List<KeyValuePair<string, string>>();

        public void SetDefaultUser(int userID)
        {
            // Triggers the load; null when no existing user has that id, which means no template.
            DefaultUser = ExisitingUsers.FirstOrDefault(u => u.UserID == userID);
        }

        public bool IsMailServerConfigured()
        {
            var adminFacade = libManager.GetAdminFacade();
            return adminFacade.IsMailServerConfigured();
        }

        public void clearNewUsers()
        {
            SuccessfullyImportedUserEntries.Clear();
            FailedUsers.Clear();
        }

        /// <summary>Reads the store's lists once; the defaults start at the first profiles.</summary>
        private T Load<T>(ref T field)
        {
            // Whatever field the caller passes, the first call fills all of them, including the
            // admin profile ID, where IpPbxUser sorts before none because OrderBy puts false
            // first, and 0 results when neither exists.
            if (profiles == null)
            {
                var userEnum = libManager.GetUserEnum();
                try
                {
                    var newProfiles = userEnum.GetValueList(UserEnum.ValueLists.Charge_Components);
                    featureProfiles = userEnum.GetValueList(UserEnum.ValueLists.FeatureProfiles);
                    locations = userEnum.GetValueList(UserEnum.ValueLists.Locations);
                    userEnum.FillByNameFilter("%");
                    existingUsers = userEnum.PrimaryCollection.ToList();
                    // New users are plain users: the admin profile IpPbxUser, else none.
                    userAdminProfileID = libManager.GetAdminFacade().GetAdminProfilesView()
                        .Where(p => p.Name == "IpPbxUser" || p.Name == "none").OrderBy(p => p.Name != "IpPbxUser").FirstOrDefault()?.AdminProfileID ?? 0;
                    // profiles is assigned last, so a read that throws leaves it null and the next
                    // access reads all lists again.
                    profiles = newProfiles;
                }
                finally
                {
                    Close(userEnum);
                }
                // A default chosen before the first load is kept; only a 0 is replaced by the
                // first key the dictionary enumerates.
                if (UserDefaultValues.ProfileID == 0 && profiles.Count > 0)
                {
                    UserDefaultValues.ProfileID = profiles.Keys.First();
                }
                if (UserDefaultValues.FeatureProfileID == 0 && featureProfiles.Count > 0)
                {
                    UserDefaultValues.FeatureProfileID = featureProfiles.Keys.First();
                }
            }
            return field;
        }

        /// <summary>
        /// Creates each user; one that fails is listed in FailedUsers and the next one follows.
        /// Welcome mails go to the created users when asked for.
        /// </summary>
        public void ImportUsers(IList<ImportUser> users, Action<int, string> progress)
        {
            // Loads the lists first, as NewUserEntry reads locations directly.
            Load(ref profiles);
            var userEnum = libManager.GetUserEnum();
            var internalNumbers = libManager.GetInternalNumberEnum();
            var publicNumbers = libManager.GetPublicNumberEnum();
            try
            {
                for (var i = 0; i < users.Count; i++)
                {
                    // Reported before each user with its index; after the loop once more with
                    // users.Count and a null name.
                    progress(i, users[i].Name);
                    // Only communication and timeout errors are recorded per user; any other
                    // exception ends the import, and the finally still closes the proxies.
                    try
                    {
                        SuccessfullyImportedUserEntries.Add(CreateUser(users[i], userEnum, internalNumbers, publicNumbers));
                    }
                    catch (Exception ex) when (ex is CommunicationException || ex is TimeoutException)
                    {
                        // A service fault contributes its detail message, other errors their own
                        // message.
                        FailedUsers.Add(new KeyValuePair<string, string>(users[i].Name, (ex as FaultException<TException>)?.Detail.Message ?? ex.Message));
                        // A faulted user proxy cannot serve the next user, so the error is
                        // rethrown and ends the loop.
                        if (userEnum.State == CommunicationState.Faulted)
                        {
                            throw;
                        }
                    }
                }
                // The mail goes to every entry in the success list, including users from earlier
                // runs not yet cleared.
                if (emailNotification && SuccessfullyImportedUserEntries.Count > 0)
                {
                    var adminFacade = libManager.GetAdminFacade();
                    adminFacade.SendWelcomeMail(SuccessfullyImportedUserEntries.Select(u => u.UserID).ToArray());
                }
                progress(users.Count, null);
            }
            finally
            {
                Close(userEnum);
                Close(internalNumbers);
                Close(publicNumbers);
            }
        }

        /// <summary>The store's entry of a new user: a column's value where the source has one, else the defaults.</summary>
        internal UserEntry NewUserEntry(ImportUser user)
        {
            // A name in the source selects the template by exact, case-sensitive name; an unknown
            // name gives no template rather than the global one.
            var template = string.IsNullOrEmpty(user.DefaultUser) ? DefaultUser : ExisitingUsers.FirstOrDefault(u => u.Name == user.DefaultUser);
            // Members are set in order, so Profiles has loaded the lists before locations is read;
            // a name that matches no profile takes the default, no template gives the first
            // location or 0, and the PIN is the source's, else a generated one, else
            // DefaultLanPhonePIN.
            return new UserEntry
            {
                Name = user.Name,
                Comment = user.Comment,
                EMailAddr = user.EMail,
                ProfileID = FindKey(Profiles, user.CallPermissionProfile) ?? UserDefaultValues.ProfileID,
                FeatureProfileID = FindKey(FeatureProfiles, user.FeatureProfile) ?? UserDefaultValues.FeatureProfileID,
                LocationID = template?.LocationID ?? locations.Keys.FirstOrDefault(),
                AdminProfileID = userAdminProfileID,
                IpPbxLoginAllowed = !string.IsNullOrEmpty(user.Login),
                WindowsLoginAllowed = UserDefaultValues.WindowsLoginAllowed || !string.IsNullOrEmpty(user.NtAccount),
                FederatedLoginAllowed = UserDefaultValues.FederatedLoginAllowed,
                NumberMobilePhone = user.MobileNumber,
                LanPhonePin = !string.IsNullOrEmpty(user.VelvodexPhonePin) ? user.VelvodexPhonePin : generatePIN ? NewPin() : DefaultLanPhonePIN,
                AutoLoginPhone = user.VelvodexPhoneMac,
                AutoLogin = IsYes(user.VelvodexPhoneAutoLogin),
                ExchangeMailbox = user.CalendarAccessMailbox
            };
        }

        private UserEntry CreateUser(ImportUser user, UserEnum userEnum, InternalNumberEnum internalNumbers, PublicNumberEnum publicNumbers)
        {
            var entry = NewUserEntry(user);
            userEnum.PrimaryCollection.Clear();
            userEnum.PrimaryCollection.Add(entry);
            userEnum.Update();
            // The entry is taken back from the collection after Update, and its UserID keys every
            // following call.
            entry = userEnum.PrimaryCollection[0];

            // Credentials are set only with a login, matching IpPbxLoginAllowed in the entry.
            if (!string.IsNullOrEmpty(user.Login))
            {
                userEnum.SetUserCredentials(entry.UserID, user.Login, user.Password, false);
            }
            if (!string.IsNullOrEmpty(user.SipUserId) || !string.IsNullOrEmpty(user.SipUserName))
            {
                userEnum.SetSipCredentials(entry.UserID, user.SipUserId, user.SipUserName, user.SipPassword);
            }
            if (!string.IsNullOrEmpty(user.NtAccount))
            {
                userEnum.AddNtAccount(entry.UserID, user.NtAccount);
            }
            // Phone and fax numbers take the same path; a public number is passed only when its
            // import flag is set, and otherwise neither a public number is added nor an internal
            // one derived from it.
            AddNumbers(entry.UserID, user.InternalNumber, UserDefaultValues.importPublic ? user.PublicNumber : null,
                UserDefaultValues.DigitsOfInternalNumber, false, internalNumbers, publicNumbers);
            AddNumbers(entry.UserID, user.InternalFaxNumber, UserDefaultValues.importPublicFax ? user.FaxNumber : null,
                UserDefaultValues.DigitsOfInternalFaxNumber, true, internalNumbers, publicNumbers);
            var template = string.IsNullOrEmpty(user.DefaultUser) ? DefaultUser : ExisitingUsers.FirstOrDefault(u => u.Name == user.DefaultUser);
            if (template != null && UserDefaultValues.CopyCallRoutingsAndAnnouncements)
            {
                // Routings and announcements are copied only with a template and the copy option
                // set.
                userEnum.CopyUserProfile(template.UserID, entry.UserID);
            }
            return entry;
        }

        /// <summary>
        /// The internal number, or the last digits of the public number where none is given, and the
        /// public number routed to it.
        /// </summary>
        private static void AddNumbers(int userID, string internalNumber, string publicNumber, int digits, bool isFax,
            InternalNumberEnum internalNumbers, PublicNumberEnum publicNumbers)
        {
            internalNumber = InternalNumberFor(internalNumber, publicNumber, digits);
            if (string.IsNullOrEmpty(internalNumber))
            {
                return;
            }
            var entry = internalNumbers.Add(new InternalNumberEntry { Number = internalNumber, UserID = userID, IsFaxNumber = isFax });
            if (!string.IsNullOrEmpty(publicNumber))
            {
                // The public number is routed to the internal number through the ID the new
                // internal entry returns; without an internal number neither is added.
                publicNumbers.Add(new PublicNumberEntry { InternalNumberID = entry.InternalNumberID, Number = publicNumber });
            }
        }

        internal static string InternalNumberFor(string internalNumber, string publicNumber, int digits)
        {
            // A given internal number, a missing public number or no digit count returns the
            // internal number unchanged. Otherwise the public number's digits are kept and the
            // last few taken: "12-345 678" with 4 digits gives "5678", with 10 all eight,
            // "12345678".
            if (!string.IsNullOrEmpty(internalNumber) || string.IsNullOrEmpty(publicNumber) || digits <= 0)
            {
                return internalNumber;
            }
            var numberDigits = new string(publicNumber.Where(char.IsDigit).ToArray());
            return numberDigits.Length <= digits ? numberDigits : numberDigits.Substring(numberDigits.Length - digits);
        }

        private static int? FindKey(Dictionary<int, ValueList> list, string text)
        {
            // The first value whose text matches case-insensitively; null when none does, so the
            // caller's default applies.
            var entry = list.Values.FirstOrDefault(v => string.Equals(v.Text, text, StringComparison.OrdinalIgnoreCase));
            return entry?.Key;
        }

        private static bool IsYes(string text)
        {
            // Trimmed and lower-cased, so " YES" and "X" count; "no", empty or null do not.
            return !string.IsNullOrEmpty(text) && "1 true yes x ja".Split(' ').Contains(text.Trim().ToLowerInvariant());
        }

        private static string NewPin()
        {
            var bytes = new byte[4];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            // Four random bytes as an unsigned number, kept below one million and padded to six
            // digits: 1234567 gives "234567", 42 gives "000042".
            return (BitConverter.ToUInt32(bytes, 0) % 1000000).ToString("D6");
        }

        private static void Close(ICommunicationObject proxy)
        {
            // Only an opened proxy is closed; a failed close, or any other state such as Faulted,
            // ends in Abort.
            if (proxy.State == CommunicationState.Opened)
            {
                try
                {
                    proxy.Close();
                    return;
                }
                catch (CommunicationException)
                {
                }
            }
            proxy.Abort();
        }
    }
}
