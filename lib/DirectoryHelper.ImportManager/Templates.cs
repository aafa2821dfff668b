using System;
using System.Collections.Generic;

namespace DirectoryHelper.ImportManager
{
    /// <summary>The values given to every imported user unless the source has its own.</summary>
    public class UserDefaultValues
    {
        /// <summary>Call permission profile.</summary>
        public int ProfileID { get; set; }
        public int FeatureProfileID { get; set; }
        public bool importPublic { get; set; }
        public bool importPublicFax { get; set; }
        public bool createInternal { get; set; }
        /// <summary>Internal numbers made from this many last digits of the public number; 0 makes none.</summary>
        public int DigitsOfInternalNumber { get; set; }
        public int DigitsOfInternalFaxNumber { get; set; }
        /// <summary>Copies the template user's call routings and announcements to each new user.</summary>
        public bool CopyCallRoutingsAndAnnouncements { get; set; }
        public bool WindowsLoginAllowed { get; set; }
        public bool FederatedLoginAllowed { get; set; }
    }

    /// <summary>One user to import, as read from the source.</summary>
    public class ImportUser
    {
        public string Name, Login, Password, PublicNumber, InternalNumber, FaxNumber, InternalFaxNumber, FaxForwarding,
            ForwardToFaxClient, EMail, NtAccount, Comment, VelvodexPhonePin, VelvodexPhoneMac, VelvodexPhoneAutoLogin,
            SipUserId, SipUserName, SipPassword, MobileNumber, DefaultUser, CallPermissionProfile, FeatureProfile,
            CalendarAccessMailbox;
    }

    /// <summary>
    /// The users read from an Excel sheet; the flags tell which optional columns the sheet maps.
    /// </summary>
    public class UserExcelImportTemplate
    {
        private readonly UserImportManager importManager;

        public bool EmailAddress, importPublicNumber, importInternalNumber, importFaxNumber, importInternalFaxNumber,
            ForwardingToFaxClient, FaxForwarding, NtAccount, DefaultUser, CallPermissionProfile, FeatureProfile;

        public UserExcelImportTemplate(UserImportManager importManager)
        {
            this.importManager = importManager;
        }

        public List<ImportUser> Users { get; } = new List<ImportUser>();

        public void AddUser(string name, string login, string password, string number, string internalNumber, string faxNumber,
            string internalFaxNumber, string faxForwarding, string forwardFaxClient, string email, string ntAccount, string comment,
            string velvodexPhonePin, string velvodexPhoneMac, string velvodexPhoneAutoLogin, string sipUserId, string sipUserName,
            string sipPassword, string mobileNumber, string defaultUser, string callPermissionProfile, string featureProfile,
            string calendarAccessMailbox)
        {
            Users.Add(new ImportUser
            {
                Name = name, Login = login, Password = password, PublicNumber = number, InternalNumber = internalNumber,
                FaxNumber = faxNumber, InternalFaxNumber = internalFaxNumber, FaxForwarding = faxForwarding,
                ForwardToFaxClient = forwardFaxClient, EMail = email, NtAccount = ntAccount, Comment = comment,
                VelvodexPhonePin = velvodexPhonePin, VelvodexPhoneMac = velvodexPhoneMac, VelvodexPhoneAutoLogin = velvodexPhoneAutoLogin,
                SipUserId = sipUserId, SipUserName = sipUserName, SipPassword = sipPassword, MobileNumber = mobileNumber,
                DefaultUser = defaultUser, CallPermissionProfile = callPermissionProfile, FeatureProfile = featureProfile,
                CalendarAccessMailbox = calendarAccessMailbox
            });
        }

        public void ClearImportList()
        {
            Users.Clear();
        }

        /// <summary>Creates the users in the store; progress gets the number done and the text of each step.</summary>
        public void Import(Action<int, string> progress)
        {
            importManager.ImportUsers(Users, progress);
        }
    }

    /// <summary>What a directory import takes over from the directory entries.</summary>
    public class UserDirectoryImportTemplate
    {
        public bool importPublicNumber, importFaxNumber, importEmailAddress, forwardToFaxClient;
        public string faxForwarding;
    }

    /// <summary>How test users are generated.</summary>
    public class UserGenerationTemplate
    {
        public bool GenerateFaxNumber;
        public string FaxNumberPostFix = "";
        public bool FaxNumberPostFixIsEmpty => string.IsNullOrEmpty(FaxNumberPostFix);
    }
}
