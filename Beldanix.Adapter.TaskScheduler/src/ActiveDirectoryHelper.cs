/*
 * Provisions a local Windows account through the WinNT directory provider and adds it to local or
 * domain groups. CreateUser binds to the local computer entry, finds the named user or stages a
 * new one, then writes full name, description, account flags and password in one commit. It
 * returns a UserInfo whose Path is the account's directory path, and AddUserToGroup passes that
 * Path to the group, so it needs a UserInfo from a successful CreateUser. The two group-name
 * methods turn a SID into an account name that AddUserToGroup can split into domain and group; one
 * takes the SID as a string, the other uses the built-in Administrators SID.
 */
using System.DirectoryServices;
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using FluentResults;
using Beldanix.Contracts.Models;
using Serilog;

namespace Beldanix.Adapter.TaskScheduler
{
    internal class UserCreationHelper
    {
        /// <summary>
        /// Matched against COM error codes in the catch blocks below. They are uint because their
        /// high bit is set, which puts them outside the int range.
        /// </summary>
        private const uint MemberAlreadyInGroup = 0x80070562;
        private const uint WindowsUserNotFound = 0x800708ad;

        private readonly ILogger logger;

        public UserCreationHelper(ILogger logger)
        {
            // ForContext tags every entry written by this helper with this class as its source
            // context.
            this.logger = logger.ForContext<UserCreationHelper>();
        }

        public Result<UserInfo> CreateUser(
            string user,
            string password,
            string accountFullname,
            string accountDescription)
        {
            logger.Verbose("CreateUser");

            var machineName = Environment.MachineName;
            using (var directoryEntry = new DirectoryEntry($"WinNT://{machineName},computer"))
            {
                //Find or create user
                var findAdUserResult = FindOrCreateUser(directoryEntry, user);
                // A failed lookup or creation stops here, and its errors are carried into the
                // Result<UserInfo> before any property is touched.
                if (findAdUserResult.IsFailed)
                {
                    return findAdUserResult.ToResult();
                }

                // For an existing account this rewrites its properties and password. For a new
                // one, the commit inside ApplyUserProperties is what creates it.
                return ApplyUserProperties(findAdUserResult.Value, password, machineName, accountFullname, accountDescription);
            }
        }

        public string GetIpPbxServiceGroup(string adminGroupSid)
        {
            // A blank SID yields an empty string, which AddUserToWindowsGroupAsync treats as
            // "group not found".
            if (string.IsNullOrWhiteSpace(adminGroupSid))
            {
                return string.Empty;
            }
            
            // A string that is not a valid SID, or one that cannot be mapped to an account, throws
            // here. Nothing in this method catches it.
            var sid = new SecurityIdentifier(adminGroupSid);

            var reference = sid.Translate(typeof(NTAccount));

            // The name usually has the form DOMAIN\Group, which AddUserToGroup splits into the
            // directory to bind and the group to find.
            return reference.ToString();
        }

        public string GetAdministratorsGroupName()
        {
            logger.Verbose("GetAdministratorsGroupName");
            try
            {
                // The built-in Administrators SID is fixed, so this finds the group under whatever
                // name the system's language gives it.
                var sidAdmins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                var referenceAdmins = sidAdmins.Translate(typeof(NTAccount));
                logger.Verbose("Admin group: {adminGroup}", referenceAdmins);
                
                // Strips the authority prefix: "BUILTIN\Administrators" becomes "Administrators".
                // AddUserToGroup then looks that bare name up under the local machine.
                if (referenceAdmins.ToString().Contains("\\"))
                {
                    return referenceAdmins.ToString().Split('\\')[1];
                }

                return referenceAdmins.ToString();
            }
            catch (Exception ex)
            {
                // Any failure returns empty instead of throwing, and the caller turns empty into a
                // failed result.
                logger.Error("Failed with error: {errorMessage}", ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Adds the account at userInfo.Path to a group named either "DOMAIN\Group" or just
        /// "Group", the latter meaning a group on this machine. An existing membership counts as
        /// success with AlreadyMember, so repeated calls are harmless.
        /// </summary>
        public Result<AddToGroupResult> AddUserToGroup(UserInfo userInfo, string groupName)
        {
            logger.Verbose("AddUserToGroup");

            if (string.IsNullOrWhiteSpace(groupName))
            {
                logger.Error("Please provide a valid group name.");

                return Result.Fail<AddToGroupResult>("Please provide a valid group name.");
            }

            logger.Information("Add user {user} to group {name}", userInfo.Username, groupName);

            string domainName, groupNameOnly;
            // Example: "DOMAIN\Svc" gives domain "DOMAIN" and group "Svc". Anything after a second
            // backslash is dropped.
            if (groupName.Contains("\\"))
            {
                var userParts = groupName.Split('\\');
                domainName = userParts[0];
                groupNameOnly = userParts[1];
            }
            else
            {
                domainName = Environment.MachineName;
                groupNameOnly = groupName;
            }

            logger.Verbose("Domain name: " + domainName);
            logger.Verbose("Group name: " + groupNameOnly);

            using (var groupRootEntry = new DirectoryEntry($"WinNT://{domainName}"))
            {
                try
                {
                    // Find throws a plain COMException when the group does not exist. It is not
                    // wrapped, so it falls to the general catch below rather than to the
                    // error-code switch.
                    var group = groupRootEntry.Children.Find(groupNameOnly, "group");
                    // Invoke calls the ADSI Add method with the user's directory path. Errors
                    // raised by that method arrive wrapped in TargetInvocationException, hence the
                    // first catch.
                    group.Invoke("Add", userInfo.Path);
                }
                catch (TargetInvocationException ex)
                {
                    if (ex.InnerException is not COMException innerEx)
                    {
                        logger.Error("Add user to group {group} failed with: {errorMessage}", groupName, ex.Message);

                        return Result.Fail<AddToGroupResult>($"Add user to group '{groupNameOnly}' failed with: " + ex.Message);
                    }

                    // Cast to uint so the signed ErrorCode can equal the unsigned constant.
                    switch ((uint) innerEx.ErrorCode)
                    {
                        case MemberAlreadyInGroup:
                            logger.Information("The user {user} is already member of the group {name}", userInfo.Username, groupName);

                            // GroupName in the result is the name as passed in, including any
                            // domain prefix, not groupNameOnly.
                            return Result.Ok(new AddToGroupResult
                            {
                                GroupName = groupName,
                                WindowsGroupEvent = WindowsGroupEvent.AlreadyMember
                            });
                        default:
                            logger.Error("Add user to group {group} failed with: {errorMessage}", groupName, ex.Message);
                            return Result.Fail<AddToGroupResult>($"Add user to group '{groupNameOnly}' failed with: " +
                                                               ex.Message);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("Unexpected error: {ex}", ex.Message);
                    return Result.Fail<AddToGroupResult>("Unexpected error: " + ex.Message);
                }
            }

            // Reached only when Add returned normally.
            return Result.Ok(new AddToGroupResult
            {
                GroupName = groupName,
                WindowsGroupEvent = WindowsGroupEvent.Added
            });
        }

        /// <summary>
        /// Properties are staged with InvokeSet and written by a single CommitChanges. If any
        /// earlier step throws, the commit is skipped and a failed result is returned.
        /// </summary>
        private Result<UserInfo> ApplyUserProperties(DirectoryEntry userEntry, string password, string machineName,
            string accountFullname, string accountDescription)
        {
            logger.Verbose("ApplyUserProperties");
            logger.Verbose("Set password");

            try
            {
                //The user is not allowed to change the password AND password never expires.
                userEntry.InvokeSet("FullName", accountFullname);
                userEntry.InvokeSet("Description", accountDescription);
                // The flags replace the whole UserFlags value (64 | 512 | 65536 = 66112) rather
                // than being OR-ed into it. Any other flag already set on an existing account is
                // therefore cleared.
                userEntry.InvokeSet("UserFlags", (int) (ADAccountOptions.UF_PASSWD_CANT_CHANGE | ADAccountOptions.UF_NORMAL_ACCOUNT | ADAccountOptions.UF_DONT_EXPIRE_PASSWD));
                userEntry.Invoke("SetPassword", password);
                userEntry.CommitChanges();

                // Example: machine HOST1 and account BackupAcc give WindowsIdentity
                // "HOST1\BackupAcc". The password is returned unchanged so the task can later be
                // registered under this account.
                return Result.Ok(new UserInfo
                {
                    Path = userEntry.Path,
                    Username = userEntry.Name,
                    WindowsIdentity = $"{machineName}\\{userEntry.Name}",
                    Password = password
                });
            }
            catch (COMException ex)
            {
                logger.Error("ApplyUserProperties failed with: {ex}", ex.Message);
                return Result.Fail < UserInfo> ("ApplyUserProperties failed with: " + ex.Message);

            }
            catch (TargetInvocationException ex)
            {
                // Errors from Invoke and InvokeSet arrive wrapped. For an AccessViolationException
                // the inner message is reported; for anything else the wrapper's own message is
                // used.
                if (ex.InnerException is AccessViolationException innerException)
                {
                    logger.Error("ApplyUserProperties failed with: {ex}", innerException.Message);

                    return Result.Fail<UserInfo>("ApplyUserProperties failed with: " + innerException.Message);
                }
                else
                {
                    logger.Error("ApplyUserProperties failed with: {ex}", ex.Message);
                    return Result.Fail<UserInfo>("ApplyUserProperties failed with: " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Unexpected error: {ex}", ex.Message);
                return Result.Fail<UserInfo>("Unexpected error: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the existing user entry, or a newly staged one when the lookup fails with
        /// WindowsUserNotFound; any other lookup error fails. In the new-user case the returned
        /// entry is not yet committed.
        /// </summary>
        private Result<DirectoryEntry> FindOrCreateUser(DirectoryEntry directoryEntry, string user)
        {
            logger.Verbose("FindOrCreateUser");

            try
            {
                var directoryEntryResult = directoryEntry.Children.Find(user, "user");
                logger.Information("User {user} already exists", user);

                return Result.Ok(directoryEntryResult);
            }
            catch (COMException ex)
            {
                switch (ex.ErrorCode)
                {
                    // unchecked is required because the constant exceeds int.MaxValue. The cast
                    // reinterprets its bits as the negative int that ErrorCode carries.
                    case unchecked((int) WindowsUserNotFound):
                        return CreateUser(directoryEntry, user);
                    default:
                        logger.Error("Find AD user failed with: {ex}", ex.Message);

                        return Result.Fail<DirectoryEntry>("Find AD user failed with: " + ex.Message);
                }

            }
            catch (Exception ex)
            {
                logger.Error("Unexpected error: {ex}", ex.Message);
                return Result.Fail<DirectoryEntry>("Unexpected error: " + ex.Message);
            }
        }

        /// <summary>
        /// Children.Add only builds the entry in memory. The account exists only once
        /// ApplyUserProperties commits it.
        /// </summary>
        private Result<DirectoryEntry> CreateUser(DirectoryEntry directoryEntry, string user)
        {
            logger.Verbose("CreateUser");

            try
            {
                logger.Verbose("Create new user {user}", user);
                return Result.Ok(directoryEntry.Children.Add(user, "user"));
            }
            catch (COMException ex)
            {
                logger.Error("Create AD user failed with: {ex}", ex.Message);

                return Result.Fail<DirectoryEntry>("Create AD user failed with: " + ex.Message);
            }
            catch (Exception ex)
            {
                logger.Error("Unexpected error: {ex}", ex.Message);
                return Result.Fail<DirectoryEntry>("Unexpected error: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Bits of the WinNT UserFlags property, OR-ed together in ApplyUserProperties.
    /// </summary>
    [Flags]
    public enum ADAccountOptions : int
    {
        UF_PASSWD_CANT_CHANGE = 0x0040,  // 64
        UF_NORMAL_ACCOUNT = 0x0200,  // 512
        UF_DONT_EXPIRE_PASSWD = 0x10000, // 65536
    }
}
