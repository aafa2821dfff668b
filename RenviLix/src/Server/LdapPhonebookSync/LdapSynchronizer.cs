/*
 * Keeps a directory container, named by LdapGlobalPhonebookContainerName, in step with phonebook
 * entries, one user object per entry. The constructor reads host, port, base DN, admin DN and an
 * encrypted admin password from global configuration and, when a password is stored, tests it with
 * a bind, setting the public status flags. Each sync or removal call binds again, finds or creates
 * the container, and names entries by an MD5 hex of the entry name, so the same name always gives
 * the same CN. Existing entries are written only when a number differs; missing ones are created.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using IpPbx.Configuration.Controller.Adapter;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Security;
using SWConfigDataSharedLib.Tracing;


namespace RenviLix.Server.LdapPhonebookSync
{

    public class LdapSynchronizer
    {
        private const string LdapGlobalPhonebookContainerName = "CN=GlobalPhonebook";
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.SWLdap, typeof(LdapSynchronizer));

        /// <summary>
        /// LDAP result codes checked in HandleLdapExceptions: 49 for a rejected bind, 81 for a
        /// server that cannot be reached.
        /// </summary>
        private const int LDAP_INVALID_CREDENTIALS = 49;
        private const int LDAP_SERVER_DOWN = 81;

        /// <summary>
        /// Default port when none is configured; ValidateUserCredentials also turns on SSL only
        /// when the port equals this value.
        /// </summary>
        private const int DefaultPortLdapSsl = 636;

        

        private readonly string ldapAdministratorDn;
        
        /// <summary>
        /// Not readonly because UpdateConfiguration recomputes it; port, base DN, admin DN and
        /// password stay fixed for the object's lifetime.
        /// </summary>
        private string ldapHost;
        private readonly int ldapPort;
        private readonly string ldapAdminPassword;
        private readonly string ldapBaseDn;

        /// <summary>
        /// Set by the constructor to the bind result; stays false when no password is stored.
        /// </summary>
        public bool AreCredentialsValidated { get; set; }
        /// <summary>
        /// Set to true only by HandleLdapExceptions on result code 81.
        /// </summary>
        public bool IsServerUnreachable { get; set; }
        public bool IsPasswordSet { get; set; }

        /// <summary>
        /// Each ReadGlobalConfigItem call falls back to the given default before the cast. The
        /// stored password is decrypted with DecryptDES only when non-empty, and only then is a
        /// test bind made, so constructing the object may contact the directory server.
        /// </summary>
        public LdapSynchronizer()
        {
            ClassTrace.TraceVerbose(nameof(LdapSynchronizer), "Initializing LdapSynchronizer");
            DMGlobalConfig datamanager = new DMGlobalConfig();

            ldapHost = GetLdapHostname();
            ldapPort = (int)datamanager.ReadGlobalConfigItem("Server", "Ldap", "LdapPort", DefaultPortLdapSsl, false);
            ldapBaseDn = (string)datamanager.ReadGlobalConfigItem("Server", "Ldap", "LdapDn", "O=velvodex", false);
            byte[] encryptedPassword = (byte[])datamanager.ReadGlobalConfigItem("Server", "Ldap", "LdapAdminPassword", new byte[0], false);
            ldapAdministratorDn = (string)datamanager.ReadGlobalConfigItem("Server", "Ldap", "LdapAdminDn", "CN=Administrator,O=velvodex", false);

            ClassTrace.TraceVerbose(nameof(LdapSynchronizer), "Use Hostname = {0}", ldapHost);
            ClassTrace.TraceVerbose(nameof(LdapSynchronizer), "Use Port = {0}", ldapPort);
            ClassTrace.TraceVerbose(nameof(LdapSynchronizer), "Use BaseDn = {0}", ldapBaseDn);
            ClassTrace.TraceVerbose(nameof(LdapSynchronizer), "LdapRootPath={0}", LdapRootPath);
            
            ClassTrace.TraceVerbose(nameof(LdapSynchronizer), "Use AdministratorDn = {0}", ldapAdministratorDn);

            // An empty stored value leaves IsPasswordSet and AreCredentialsValidated false and the
            // password empty.
            if (encryptedPassword.Length > 0)
            {
                SCrypt crypt = new SCrypt();
                ldapAdminPassword = crypt.DecryptDES(encryptedPassword);
                IsPasswordSet = true;
                AreCredentialsValidated= ValidateUserCredentials();
            }
            else
            {
                ldapAdminPassword = string.Empty;
                ClassTrace.TraceError(nameof(LdapSynchronizer), "LdapAdminPassword is not set");
            }
        }

        /// <summary>
        /// Picks the directory host: the configured server name when the GlobalPhonebook component
        /// is Installed, a configuration exists, the certificate mode is not Business and the name
        /// is non-blank; otherwise the local machine name from Dns.GetHostName.
        /// </summary>
        internal static string GetLdapHostname()
        {
            PlatformDataAdatper platformDataAdatper = new PlatformDataAdatper();
            var beldanixCertificateInfo = platformDataAdatper.GetBeldanixCertificateInfo("IpPbxServer");
            var beldanixConfiguration = platformDataAdatper.GetBeldanixConfiguration("IpPbxServer");
            var installationState = IpPbx.Configuration.Model.Entities.InstallationState.NotInstalled;

            // When the certificate info or its state map is null the value stays NotInstalled; a
            // missing key makes TryGetValue write the enum's default value.
            if (beldanixCertificateInfo?.InstallationStates != null)
            {
                beldanixCertificateInfo.InstallationStates.TryGetValue("GlobalPhonebook", out installationState);
            }

            // If GP is installed, not in business certificate mode and a server name is set, use this
            if (installationState == IpPbx.Configuration.Model.Entities.InstallationState.Installed 
                && beldanixConfiguration != null 
                && beldanixConfiguration.TlsCertificateMode != IpPbx.Configuration.Model.Entities.BeldanixCertificateMode.Business
                && !string.IsNullOrWhiteSpace(beldanixConfiguration.ServerName))
            {
                return beldanixConfiguration.ServerName;
            }

            // Otherwise use the local host name
            return Dns.GetHostName();
        }

        private string LdapRootPath => string.Format("LDAP://{0}:{1}/{2}", ldapHost, ldapPort, ldapBaseDn);

        /// <summary>
        /// Binds to the root path with Encryption authentication on every access and returns the
        /// phonebook container, creating it as a "container" object under the root when the search
        /// finds nothing. The root entry is disposed here, but the returned entry belongs to the
        /// caller, who disposes it. Any exception is traced and turned into null, which each caller
        /// checks.
        /// </summary>
        private DirectoryEntry LdapGlobalPhonebookDirectoryEntry
        {
            get
            {
                try
                {
                    ClassTrace.TraceVerbose(nameof(LdapGlobalPhonebookDirectoryEntry), "Getting LdapGlobalPhonebookDirectoryEntry");
                    AuthenticationTypes properties = AuthenticationTypes.Encryption;
                    using (DirectoryEntry nativeDirectory = new DirectoryEntry(LdapRootPath, this.ldapAdministratorDn, this.ldapAdminPassword, properties))
                    {
                        // RefreshCache forces the bind now, so bad credentials or an unreachable
                        // server fail here and land in the catch.
                        nativeDirectory.RefreshCache();
                        DirectoryEntry globalPhonebookEntry = this.PerformLdapEntrySearch(nativeDirectory, LdapGlobalPhonebookContainerName);
                        if (globalPhonebookEntry == null)
                        {
                            ClassTrace.TraceVerbose(nameof(LdapGlobalPhonebookDirectoryEntry), "Creating new LdapGlobalPhonebookDirectoryEntry");
                            DirectoryEntry globalPhonebookDirectoryEntry = nativeDirectory.Children.Add(LdapGlobalPhonebookContainerName, "container");
                            globalPhonebookDirectoryEntry.CommitChanges();
                            return globalPhonebookDirectoryEntry;
                        }
                        return globalPhonebookEntry;
                    }
                }
                catch (Exception e)
                {
                    ClassTrace.TraceError(nameof(LdapGlobalPhonebookDirectoryEntry), "Could not get or create LdapGlobalPhonebookEntry: {0}", e.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// Only the host is re-read; port, DNs and password keep their constructor values, and
        /// credentials are not validated again.
        /// </summary>
        public void UpdateConfiguration()
        {
            ldapHost = GetLdapHostname();
            ClassTrace.TraceVerbose(nameof(UpdateConfiguration), "LdapHost={0}", ldapHost);
            ClassTrace.TraceVerbose(nameof(UpdateConfiguration), "LdapRootPath={0}", LdapRootPath);
        }

        /// <summary>
        /// Fetches the container once and, per entry, updates the existing user or creates it when
        /// ModifyLdapGlobalPhonebookEntry reports it absent. An exception on any entry is traced
        /// and ends the run, so later entries in the collection are not synced on this call.
        /// </summary>
        public void PerformPhonebookSync(ICollection<LdapPhonebookEntry> entries)
        {
            ClassTrace.TraceVerbose(nameof(PerformPhonebookSync), "()");
            try
            {
                using (DirectoryEntry ldapGlobalPhonebook = this.LdapGlobalPhonebookDirectoryEntry)
                {
                    if (ldapGlobalPhonebook == null)
                    {
                        throw new NullReferenceException("The AD LDS instance is not installed or configured.");
                    }

                    ldapGlobalPhonebook.RefreshCache();

                    foreach (LdapPhonebookEntry ldapUser in entries)
                    {
                        // The CN is the MD5 hex of the name, so a renamed entry maps to a new CN
                        // and is created rather than modified.
                        string currentPath = "CN=" + EscapeSpecialCharacters(ldapUser.Name);
                        ClassTrace.TraceVerbose(nameof(PerformPhonebookSync), "Synchronization running for {0}.", currentPath);

                        if (!this.ModifyLdapGlobalPhonebookEntry(ldapGlobalPhonebook, ldapUser, currentPath))
                        {
                            this.CreateLdapGlobalPhonebookEntry(ldapGlobalPhonebook, ldapUser, currentPath);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ClassTrace.TraceException(e);
            }
        }

        /// <summary>
        /// Single-entry form of the loop above with the same modify-else-create rule; the exception
        /// for a missing container is caught right below and traced like any other.
        /// </summary>
        public void PerformPhonebookSync(LdapPhonebookEntry entry)
        {
            ClassTrace.TraceVerbose(nameof(PerformPhonebookSync), "(for one entry)");
            try
            {
                using (DirectoryEntry ldapGlobalPhonebook = this.LdapGlobalPhonebookDirectoryEntry)
                {
                    if (ldapGlobalPhonebook == null)
                    {
                        throw new SystemException("The AD LDS instance is not installed or configured.");
                    }

                    ldapGlobalPhonebook.RefreshCache();
                    string currentUserPath = "CN=" + EscapeSpecialCharacters(entry.Name);
                    ClassTrace.TraceVerbose(nameof(PerformPhonebookSync), "Synchronization running for {0}.", currentUserPath);
                    if (!ModifyLdapGlobalPhonebookEntry(ldapGlobalPhonebook, entry, currentUserPath))
                    {
                        CreateLdapGlobalPhonebookEntry(ldapGlobalPhonebook, entry, currentUserPath);
                    }
                }
            }
            catch (Exception e)
            {
                ClassTrace.TraceException(e);
            }
        }



        /// <summary>
        /// Adds a "user" child named ldapUserName; displayName holds the unhashed name,
        /// single-valued numbers are written only when non-empty, and every value in the two lists
        /// is added. Nothing exists in the directory until CommitChanges. OtherIpPhone and
        /// OtherTelephone must not be null, since foreach over null throws.
        /// </summary>
        private void CreateLdapGlobalPhonebookEntry(DirectoryEntry globalPhonebookDirectoryEntry, LdapPhonebookEntry entryToAdd, string ldapUserName)
        {
            ClassTrace.TraceVerbose(nameof(CreateLdapGlobalPhonebookEntry), "Create {0}", ldapUserName);

            using (DirectoryEntry ldapUser = globalPhonebookDirectoryEntry.Children.Add(ldapUserName, "user"))
            {
                ldapUser.Properties["displayName"].Add(entryToAdd.Name);

                if (!string.IsNullOrEmpty(entryToAdd.IpPhone))
                {
                    ldapUser.Properties["ipPhone"].Add(entryToAdd.IpPhone);
                }

                foreach (string oipPhone in entryToAdd.OtherIpPhone)
                {
                    ldapUser.Properties["otherIpPhone"].Add(oipPhone);
                }

                if (!string.IsNullOrEmpty(entryToAdd.TelephoneNumber))
                {
                    ldapUser.Properties["telephoneNumber"].Add(entryToAdd.TelephoneNumber);
                }

                foreach (string oTelephone in entryToAdd.OtherTelephone)
                {
                    ldapUser.Properties["otherTelephone"].Add(oTelephone);
                }

                ldapUser.CommitChanges();
                ClassTrace.TraceVerbose(nameof(CreateLdapGlobalPhonebookEntry), "Creation of {0} is done.", ldapUserName);
            }
        }

        /// <summary>
        /// Returns false only when no entry matches ldapUserName, telling the caller to create it;
        /// otherwise makes the four number fields match cachedEntryToModify and returns true.
        /// displayName is neither compared nor changed.
        /// </summary>
        private bool ModifyLdapGlobalPhonebookEntry(DirectoryEntry ldapDirectoryEntry, LdapPhonebookEntry cachedEntryToModify, string ldapUserName)
        {
            ClassTrace.TraceVerbose(nameof(ModifyLdapGlobalPhonebookEntry), "Try modify {0} if needed.", ldapUserName);

            using (DirectoryEntry ldapUserDe = this.PerformLdapEntrySearch(ldapDirectoryEntry, ldapUserName))
            {
                if (ldapUserDe == null)
                {
                    return false;
                }

                // A multi-valued property's Value is null when empty, a string with one value and
                // an object[] with several, so both shapes are gathered into one list; null adds
                // nothing.
                string ldapIpPhone = (string)ldapUserDe.Properties["ipPhone"].Value;
                List<string> ldapOIpPhone = new List<string>();
                object rawOtherIpPhone = ldapUserDe.Properties["otherIpPhone"].Value;
                string singleOtherIpPhone = rawOtherIpPhone as string;
                if (singleOtherIpPhone != null)
                {
                    ldapOIpPhone.Add(singleOtherIpPhone);
                }
                object[] multipleOtherIpPhone = rawOtherIpPhone as object[];
                if (multipleOtherIpPhone != null)
                {
                    foreach (object otherIpPhone in multipleOtherIpPhone)
                    {
                        ldapOIpPhone.Add((string)otherIpPhone);
                    }
                }
               
                string ldapTelephonenumber = (string)ldapUserDe.Properties["telephoneNumber"].Value;
                object rawOtherTelephone = ldapUserDe.Properties["otherTelephone"].Value;
                var ldapOTelephone = new List<string>();
                string singleOtherTelephone = rawOtherTelephone as string;
                if (singleOtherTelephone != null)
                {
                    ldapOTelephone.Add(singleOtherTelephone);
                }
                object[] multipleOtherTelephone = rawOtherTelephone as object[];
                if (multipleOtherTelephone != null)
                {
                    foreach (object otherTelephone in multipleOtherTelephone)
                    {
                        ldapOTelephone.Add((string)otherTelephone);
                    }
                }

                bool changesMade = false;

                if (ldapIpPhone != cachedEntryToModify.IpPhone)
                {
                    // A null or empty cached number clears the attribute instead of writing an
                    // empty string.
                    if (string.IsNullOrEmpty(cachedEntryToModify.IpPhone))
                    {
                        ldapUserDe.Properties["ipPhone"].Clear();
                    }
                    else
                    {
                        ClassTrace.TraceVerbose(nameof(ModifyLdapGlobalPhonebookEntry), "IP-Phone number changed {0}.", cachedEntryToModify.IpPhone);
                        ldapUserDe.Properties["ipPhone"].Value = cachedEntryToModify.IpPhone;
                    }
                    changesMade = true;
                }

                // SequenceEqual is order-sensitive, so the same numbers in another order count as
                // a change and the attribute is rebuilt from the cached list. Example: directory
                // ["20","10"] against cached ["10","20"] is cleared, then "10" and "20" are added.
                if (!ldapOIpPhone.SequenceEqual(cachedEntryToModify.OtherIpPhone))
                {
                    ClassTrace.TraceVerbose(nameof(ModifyLdapGlobalPhonebookEntry), "Other IP-Phone numbers have changed.");
                    ldapUserDe.Properties["otherIpPhone"].Clear();
                    foreach (string oipPhone in cachedEntryToModify.OtherIpPhone)
                    {
                        ldapUserDe.Properties["otherIpPhone"].Add(oipPhone);
                    }
                    changesMade = true;
                }

                if (ldapTelephonenumber != cachedEntryToModify.TelephoneNumber)
                {
                    if (string.IsNullOrEmpty(cachedEntryToModify.TelephoneNumber))
                    {
                        ldapUserDe.Properties["telephoneNumber"].Clear();
                    }
                    else
                    {
                        ClassTrace.TraceVerbose(nameof(ModifyLdapGlobalPhonebookEntry), "TelephoneNumber changed {0}.", cachedEntryToModify.TelephoneNumber);
                        ldapUserDe.Properties["telephoneNumber"].Value = cachedEntryToModify.TelephoneNumber;
                    }
                    changesMade = true;
                }

                if (!ldapOTelephone.SequenceEqual(cachedEntryToModify.OtherTelephone))
                {
                    ClassTrace.TraceVerbose(nameof(ModifyLdapGlobalPhonebookEntry), "Other TelephoneNumbers have changed.");
                    ldapUserDe.Properties["otherTelephone"].Clear();
                    foreach (string otelephone in cachedEntryToModify.OtherTelephone)
                    {
                        ldapUserDe.Properties["otherTelephone"].Add(otelephone);
                    }
                    changesMade = true;
                }

                // One CommitChanges sends all changed fields; nothing is sent when every field
                // matched.
                if (changesMade)
                {
                    ldapUserDe.CommitChanges();
                    ClassTrace.TraceVerbose(nameof(ModifyLdapGlobalPhonebookEntry), "Modifications done.");
                }

                return true;
            }
        }

        /// <summary>
        /// Deletes the user whose CN is the hash of userName; a missing entry is a silent no-op.
        /// With onlyIfExternal set, an entry that has an ipPhone value is kept, so only entries
        /// without one are removed. Errors, including a missing container, are traced, not thrown.
        /// </summary>
        public void RemoveLdapPhonebookEntry(string userName, bool onlyIfExternal = false)
        {
            try
            {
                using (DirectoryEntry ldapGlobalPhonebook = LdapGlobalPhonebookDirectoryEntry)
                {
                    if (ldapGlobalPhonebook == null)
                    {
                        throw new NullReferenceException("The AD LDS instance is not installed or configured.");
                    }

                    ldapGlobalPhonebook.RefreshCache();
                    string currentUserPath = "CN=" + EscapeSpecialCharacters(userName);
                    ClassTrace.TraceVerbose(nameof(RemoveLdapPhonebookEntry), "Removal running for {0}.", currentUserPath);
                    DirectoryEntry ldapUserDe = this.PerformLdapEntrySearch(ldapGlobalPhonebook, currentUserPath);
                    if (ldapUserDe == null)
                    {
                        return;
                    }

                    // only delete external phonebook
                    if (onlyIfExternal && !string.IsNullOrEmpty(ldapUserDe.Properties["ipPhone"].Value?.ToString()))
                    {
                        return;
                    }

                    // The removal reaches the directory through the container's CommitChanges.
                    ldapGlobalPhonebook.Children.Remove(ldapUserDe);
                    ldapGlobalPhonebook.CommitChanges();
                }
            }
            catch (Exception e)
            {
                ClassTrace.TraceException(e);
            }
        }

        /// <summary>
        /// Searches below searchInDirectoryEntry with the given name, such as "CN=GlobalPhonebook",
        /// used as the filter after backslashes are removed; DirectorySearcher's default scope
        /// covers the whole subtree. Returns the first hit as a new DirectoryEntry owned by the
        /// caller, or null when nothing matches; further matches only show up in the traced count.
        /// </summary>
        private DirectoryEntry PerformLdapEntrySearch(DirectoryEntry searchInDirectoryEntry, string ldapEntryName)
        {
            ClassTrace.TraceVerbose(nameof(PerformLdapEntrySearch), "Searching for {0} ...", ldapEntryName);
            var escapedLdapEntryName = ldapEntryName.Replace("\\", "");
            using (DirectorySearcher searcher = new DirectorySearcher(searchInDirectoryEntry))
            {
                searcher.Filter = escapedLdapEntryName;
                using (SearchResultCollection results = searcher.FindAll())
                {
                    if (results.Count == 0)
                    {
                        ClassTrace.TraceVerbose(nameof(PerformLdapEntrySearch), "Entry {0} wasn't found.", ldapEntryName);
                        return null;
                    }
                    ClassTrace.TraceVerbose(nameof(PerformLdapEntrySearch), "Found entry {0} with {1} entries.", ldapEntryName, results.Count);
                    return results[0].GetDirectoryEntry();
                }
            }
        }

        /// <summary>
        /// Turns any name into a 32-character lowercase hex string: the 16 MD5 bytes of its UTF-8
        /// form, each written as two digits, so a byte of 10 becomes "0a". The result has no
        /// characters that need LDAP escaping, and equal names give equal CNs.
        /// </summary>
        private string EscapeSpecialCharacters(string userName)
        {
            ClassTrace.TraceVerbose(nameof(EscapeSpecialCharacters), "()");
            using (MD5 md5 = MD5.Create())
            {
                byte[] md5Bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(userName));

                var ldapFriendlyName = string.Empty;
                foreach (byte md5Byte in md5Bytes)
                {
                    ldapFriendlyName += md5Byte.ToString("x2");
                }

                return ldapFriendlyName;
            }
        }

        /// <summary>
        /// Tests the stored admin DN and password with a Basic bind over LDAP version 3, returning
        /// true only when Bind succeeds. SSL is on only for port 636; a configured port of 389, for
        /// example, binds without SSL. LdapException codes are sorted by HandleLdapExceptions and
        /// other exceptions are traced; both give false.
        /// </summary>
        private bool ValidateUserCredentials()
        {
            ClassTrace.TraceInfo(nameof(ValidateUserCredentials), "() begin");

            bool result = false;

            try
            {
                using (var connection = new LdapConnection(new LdapDirectoryIdentifier(ldapHost, ldapPort)))
                {
#pragma warning disable SYSLIB0009
                    var creds = new NetworkCredential(ldapAdministratorDn, ldapAdminPassword);
#pragma warning restore SYSLIB0009

                    connection.SessionOptions.SecureSocketLayer = ldapPort == DefaultPortLdapSsl;
                    connection.AuthType = AuthType.Basic;
                    connection.SessionOptions.ProtocolVersion = 3;

                    ClassTrace.TraceInfo(nameof(ValidateUserCredentials), "Attempt to bind with username: {0}", ldapAdministratorDn);
                    connection.Bind(creds);
                }

                // Reached only when Bind returned without throwing.
                result = true;
            }
            catch (LdapException ldapException)
            {
                HandleLdapExceptions(nameof(ValidateUserCredentials), ldapException);
            }
            catch (Exception exception)
            {
                ClassTrace.TraceException(exception, true);
            }

            ClassTrace.TraceInfo(nameof(ValidateUserCredentials), "() end with value: {0}", result);

            return result;
        }


        /// <summary>
        /// Maps the error code to a trace message; only code 81 changes state, by setting
        /// IsServerUnreachable.
        /// </summary>
        private void HandleLdapExceptions(string method, LdapException exception)
        {
            int errorCode = exception.ErrorCode;

            switch (errorCode)
            {
                case LDAP_INVALID_CREDENTIALS:
                    ClassTrace.TraceError(method, "Invalid credentials. Please check your LDAP configuration");
                    break;
                case LDAP_SERVER_DOWN:
                    IsServerUnreachable = true;
                    ClassTrace.TraceError(method, "Cannot connect to the LDAP server. Server might be down or the specified hostname or port is incorrect");
                    break;
                default:
                    ClassTrace.TraceError(method, "Exception raised: {0}", exception.Message);
                    break;
                    
            }
        }
    }
}
