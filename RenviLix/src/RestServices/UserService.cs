/*
 * Exposes a WCF REST service, run as one shared instance that serves concurrent calls, through
 * which an authenticated client reads and changes one user's telephony settings, profile lists,
 * favorites, call history, voice messages, avatar, tokens and widget data. Most endpoints follow
 * the same path: report the invocation, resolve and authorize the user id through
 * CheckAccessRights, delegate to a data adapter or database helper, and on failure trace the
 * message and rethrow the WebApiFault built by HandleException as a WebFaultException. Successful
 * writes are often followed by notifications to the phonebook, sync manager, change manager or
 * user notify queue so other clients pick up the change. A few endpoints instead report errors by
 * returning false or null, and the user-profile list endpoints let a web administrator act on
 * other users. Because the instance is shared across requests, the only field is the static trace
 * descriptor and every request builds its own adapters.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.DirectoryServices;
using System.IdentityModel.Protocols.WSTrust;
using System.IdentityModel.Tokens;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text;
using BuildInRoles = SWConfigDataLib.Datamanager.BuildInRoles;
using Controller = IpPbx.Configuration.Controller;
using Datamanager = SWConfigDataLib.Datamanager;
using Entities = IpPbx.Configuration.Model.Entities;
using ENUM = IpPbx.Configuration.Model.Enums;
using INFO = IpPbx.Configuration.Model.Info;
using MODEL = IpPbx.Configuration.Model;
using PARA = IpPbx.Configuration.Model.Parameters;
using SWC = IpPbxCDSSharedServiceLib;
using Trace = SWConfigDataSharedLib.Tracing;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Exceptions;
using RenviLix.Async;
using RenviLix.ChangeManagement;
using RenviLix.ChangeManagement.Detection.RestServices;
using RenviLix.ChangeManagement.Logging;
using RenviLix.Net.Http.RestClient;
using RenviLix.RealtimeData;
using RenviLix.Security;
using RenviLix.Server;
using RenviLix.Server.Licensing;
using RenviLix.Server.PhonebookManager;
using RenviLix.Server.SyncManager;
using RenviLix.Session;
using RenviLix.Tasks;
using RenviLix.Transport;
using RenviLix.Transport.BlobMigration;
using RenviLix.WebServices;
using RenviLix.WebServices.WCFUtils.Users;
using Xceed.Compression;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.UserProfilesMigration;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Model.Parameters;
using IpPbx.Model.Info;
using IpPbx.Web.Controller;
using IpPbx.Web.Model;
using MobileUser = IpPbx.Web.Model.User;

namespace RenviLix.RestServices
{
    /// <summary>
    /// Defines the <see cref="UserService" />
    /// </summary>
    [ServiceBehavior(
        IncludeExceptionDetailInFaults = false,
        InstanceContextMode = InstanceContextMode.Single,
        ConcurrencyMode = ConcurrencyMode.Multiple,
        MaxItemsInObjectGraph = Int32.MaxValue)]
    [SwaggerWcf.Attributes.SwaggerWcf("/ippbx/client/v1.0/user")]
    public class UserService : RestServices.Interfaces.IUserService
   {
      /// <summary>
      /// The CheckAccessRights
      /// </summary>
      /// <param name="userIdString">The userIdString<see cref="string"/></param>
      /// <param name="userId">The userId<see cref="int"/></param>
      /// <param name="allowAdminAccess">The allowAdminAccess<see cref="bool"/></param>
      public static void CheckAccessRights(string userIdString, out int userId, bool allowAdminAccess = false)
        {
            // Turns the route segment into a numeric user id and then applies the role and
            // identity checks of the int overload. The literal "me", in any letter case, stands
            // for the caller's own id, so "ME" and "Me" both resolve through SWSSecurityManager;
            // any other text must parse as an int, for example "42" gives 42. The out value is
            // assigned before authorization runs, but callers only use it when no exception
            // escaped, so a refused id is never acted on.
            try
            {
                // Equals is called on the argument itself, so a null userIdString fails here with
                // a NullReferenceException rather than a FormatException.
                if (userIdString.Equals("me", StringComparison.OrdinalIgnoreCase))
                    userId = SWSSecurityManager.GetCurrentIpPbxUserID();
                else 
                    userId = int.Parse(userIdString);

                // For "me" the later id comparison matches by construction, so only the Client
                // role assertion can refuse such a request.
                CheckAccessRights(userId, allowAdminAccess);
            }
            catch (FormatException)
            {
                // A non-numeric id such as "abc" leaves unchanged through this rethrow; an id
                // beyond the int range such as "99999999999" raises OverflowException, which is
                // not caught here and propagates the same way to the endpoint's own handler.
                throw;
            }
        }

      /// <summary>
      /// The CheckAccessRights
      /// </summary>
      /// <param name="userId">The userId<see cref="int"/></param>
      /// <param name="allowAdminAccess">The allowAdminAccess<see cref="bool"/></param>
      public static void CheckAccessRights(int userId, bool allowAdminAccess)
        {
            // The Client role is asserted before the ids are compared, so even a web administrator
            // reading another user's data must also hold Client.
            SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.Client);

            // When the requested id differs from the caller's own, allowAdminAccess decides: with
            // true the caller must additionally hold WebAdministrator, with false the request is
            // refused outright. Example: caller 7 asking for user 9 with the default false gets
            // UnauthorizedAccessException, while the profile-list endpoints pass true and let a
            // web administrator through.
            if (userId != SWSSecurityManager.GetCurrentIpPbxUserID())
                if (allowAdminAccess)
                    SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.WebAdministrator);
                else
                    throw new UnauthorizedAccessException("Parameter 'userId' does not match with authenticated user.");
        }


      /// <summary>
      /// The ParseListName
      /// </summary>
      /// <param name="name">The name<see cref="string"/></param>
      /// <returns>The <see cref="UserProfileDataAdapter.LineKeyListName"/></returns>
      public static UserProfileDataAdapter.LineKeyListName ParseListName(string name)
        {
            UserProfileDataAdapter.LineKeyListName result;

            // Matches the route segment against the line key list names without regard to letter
            // case. Enum.TryParse also accepts numeric text and comma-separated names, so input
            // such as "1" parses without reaching the exception. Anything else becomes
            // InvalidRequestException, which the calling endpoint's catch turns into a fault
            // response.
            if (Enum.TryParse<UserProfileDataAdapter.LineKeyListName>(name, true, out result))
                return result;

            else
                throw new InvalidRequestException("Parameter 'ListName' does not match with allowed types.");
        }

      /// <summary>
      /// The ParseTabListName
      /// </summary>
      /// <param name="name">The name<see cref="string"/></param>
      /// <returns>The <see cref="UserProfileDataAdapter.TabListName"/></returns>
      public static UserProfileDataAdapter.TabListName ParseTabListName(string name)
        {
            UserProfileDataAdapter.TabListName result;

            // Same case-insensitive parse for tab list names; the error text mentions 'ListName'
            // because the callers take the name from a route parameter of that name.
            if (Enum.TryParse<UserProfileDataAdapter.TabListName>(name, true, out result))
                return result;

            else
                throw new InvalidRequestException("Parameter 'ListName' does not match with allowed types.");
        }

      /// <summary>
      /// The ParseNameKeyListName
      /// </summary>
      /// <param name="name">The name<see cref="string"/></param>
      /// <returns>The <see cref="Controller.Model.NameKeyListListName"/></returns>
      public static Controller.Model.NameKeyListListName ParseNameKeyListName(string name)
        {
            Controller.Model.NameKeyListListName result;

            // Name key lists use an enum from the controller model rather than one nested in
            // UserProfileDataAdapter, but the parse and the rejection of unknown names work the
            // same way.
            if (Enum.TryParse<Controller.Model.NameKeyListListName>(name, true, out result))
                return result;

            else
                throw new InvalidRequestException("Parameter 'ListName' does not match with allowed types.");
        }

      /// <summary>
      /// The ParseKeyValueListName
      /// </summary>
      /// <param name="name">The name<see cref="string"/></param>
      /// <returns>The <see cref="UserProfileDataAdapter.KeyValuePairListName"/></returns>
      public static UserProfileDataAdapter.KeyValuePairListName ParseKeyValueListName(string name)
        {
            UserProfileDataAdapter.KeyValuePairListName result;

            // Serves the generic key/value endpoints; GetUserProfile and PutUserProfile do not go
            // through it and always use the Main list.
            if (Enum.TryParse<UserProfileDataAdapter.KeyValuePairListName>(name, true, out result))
                return result;

            else
                throw new InvalidRequestException("Parameter 'ListName' does not match with allowed types.");
        }

      /// <summary>
      /// The ParseHotKeyListName
      /// </summary>
      /// <param name="name">The name<see cref="string"/></param>
      /// <returns>The <see cref="UserProfileDataAdapter.HotKeyListName"/></returns>
      public static UserProfileDataAdapter.HotKeyListName ParseHotKeyListName(string name)
        {
            UserProfileDataAdapter.HotKeyListName result;

            // The parsed hot key list name is later handed to the adapter as a string via
            // ToString, so the adapter receives the enum's own spelling rather than the client's
            // casing.
            if (Enum.TryParse<UserProfileDataAdapter.HotKeyListName>(name, true, out result))
                return result;

            else
                throw new InvalidRequestException("Parameter 'ListName' does not match with allowed types.");
        }


      /// <summary>
      /// Defines the ClassTrace
      /// </summary>
      static Trace.STraceInfo ClassTrace = new Trace.STraceInfo(Trace.TraceModules.USER_PROFILE_SERVICE, typeof(UserService));


        /// <summary>
        /// Builds the full user object a mobile client starts from. Functional permissions come
        /// from the profile adapter and are passed, together with this server's site id and the IDs
        /// of only those features the license manager marks as licensed, to
        /// MobileClientDataAdapter, which assembles the result.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public MobileUser GetUser(string userIdString)
      {
         try
         {
            // The invocation is reported before the access check, so the report also happens for
            // requests that are then refused.
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetUser");

            // allowAdminAccess stays false here, so only the caller's own id or "me" passes.
            CheckAccessRights(userIdString, out int userId);

            // Permissions are read first because the user builder below takes them as an input.
            var functionalPermissions = new UserProfileDataAdapter().GetFunctionalPermissions(userId);

            // Construct user 
            var user = new MobileClientDataAdapter().GetUser(
                SyncManager.iSideID,
                userId,
                LicenseManager.LicensedFeatureList.Values.Where(x => x.Licensed).Select(x => x.FeatureID).ToList(),
                functionalPermissions);

            return user;
         }
         catch (Exception e)
         {
            // Only the exception message is traced; the exception object itself goes to
            // HandleException, which maps it to a WebApiFault whose HttpStatusCode becomes the
            // response status.
            ClassTrace.TraceError("GetUser", "Failed with {0}", e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            // WebFaultException makes WCF send the fault object as the body with the given HTTP
            // status instead of a generic server error.
            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

        /// <summary>
        /// Read-only pass-through: after the own-user check the call configuration comes straight
        /// from MobileClientDataAdapter for the resolved id.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public CallConfiguration GetCallConfiguration(string userIdString)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetCallConfiguration");

            CheckAccessRights(userIdString, out int userId);

            return new MobileClientDataAdapter().GetCallConfiguration(userId);
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("GetCallConfiguration", "Failed with {0}", e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);


            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

        /// <summary>
        /// Saves the call configuration and records what changed. The change detector is built
        /// before the adapter writes and receives the updated result afterwards, so anything it
        /// gathers at construction reflects the state before the change; moving its creation after
        /// the write would lose that.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public CallConfiguration PutCallConfiguration(string userIdString, CallConfiguration callConfiguration)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "PutCallConfiguration");

            CheckAccessRights(userIdString, out int userId);

            // The editor label is the caller's identity name with "(Mobile)" appended, so a
            // principal named X is recorded as X(Mobile).
            var changeDetection = new UserServiceChangeDetection(userId, SWSSecurityManager.GetCurrentPrincipal().Identity.Name + "(Mobile)");

            CallConfiguration updatedCallConfiguration = new MobileClientDataAdapter().PutCallConfiguration(userId, callConfiguration);

            // Receives the configuration as returned by the adapter, not the request body, so any
            // values the adapter adjusted are what gets compared.
            changeDetection.DetectChanges(updatedCallConfiguration);

            return updatedCallConfiguration;
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("PutCallConfiguration", "Failed with {0}", e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

        /// <summary>
        /// Read-only pass-through of the forwarding settings for the resolved user.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public ForwardingConfiguration GetForwardingConfiguration(string userIdString)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetForwardingConfiguration");

            CheckAccessRights(userIdString, out int userId);

            return new MobileClientDataAdapter().GetForwardingConfiguration(userId);
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("GetForwardingConfiguration", "Failed with {0}", e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

        /// <summary>
        /// Saves forwarding settings. Unlike the call configuration variant, DetectChanges is
        /// called without the new configuration, and it runs whether the adapter reported an update
        /// or not; the adapter's bool is returned unchanged.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public bool PutForwardingConfiguration(string userIdString, ForwardingConfiguration forwardingconfiguration)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "PutForwardingConfiguration");

            CheckAccessRights(userIdString, out int userId);

            var changeDetection = new UserServiceChangeDetection(userId, SWSSecurityManager.GetCurrentPrincipal().Identity.Name + "(Mobile)");

            bool updated = new MobileClientDataAdapter().PutForwardingConfiguration(userId, forwardingconfiguration);

            changeDetection.DetectChanges();

            return updated;
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("PutForwardingConfiguration", "Failed with {0}", e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

        /// <summary>
        /// Read-only pass-through of the CTI settings for the resolved user.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public CtiConfiguration GetCtiConfiguration(string userIdString)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetCtiConfiguration");

            CheckAccessRights(userIdString, out int userId);

            return new MobileClientDataAdapter().GetCtiConfiguration(userId);
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("GetCtiConfiguration", "Failed with {0}", e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

        /// <summary>
        /// Writes the CTI settings with no change detection and no notifications; the adapter's
        /// bool is the response.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public bool PutCtiConfiguration(string userIdString, CtiConfiguration ctiConfiguration)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "PutCtiConfiguration");

            CheckAccessRights(userIdString, out int userId);

            return new MobileClientDataAdapter().PutCtiConfiguration(userId, ctiConfiguration);
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("PutCtiConfiguration", "Failed with {0}", e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

        /// <summary>
        /// Read-only pass-through of the chat settings for the resolved user.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public ChatConfiguration GetChatConfiguration(string userIdString)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetChatConfiguration");

            CheckAccessRights(userIdString, out int userId);

            return new MobileClientDataAdapter().GetChatConfiguration(userId);
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("GetChatConfiguration", "Failed with {0}", e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

        /// <summary>
        /// Saves chat settings and propagates them only when the adapter reports an actual update,
        /// so an unchanged save produces no phonebook or sync traffic.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public bool PutChatConfiguration(string userIdString, ChatConfiguration chatConfiguration)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "PutChatConfiguration");

            CheckAccessRights(userIdString, out int userId);

            bool updated = new MobileClientDataAdapter().PutChatConfiguration(userId, chatConfiguration);

            if (updated)
            {
               // Marks the phonebook dirty, announces this user's new chat id taken from the
               // request body, and queues an update message through the sync manager; the three
               // calls run in this order and only on success.
               PhonebookManager.SetDirty();
               PhonebookManager.NotifyChatUserIdChangedChanged(userId, chatConfiguration.ChatUserId);
               SyncManager.EnqueueSendUpdateMessage();
            }

            return updated;
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("PutChatConfiguration", "Failed with {0}", e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

        /// <summary>
        /// Mirrors PutChatConfiguration for removal: a successful delete marks the phonebook dirty
        /// and queues a sync update, but no chat id change is announced.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public bool DeleteChatConfiguration(string userIdString)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "DeleteChatConfiguration");

            CheckAccessRights(userIdString, out int userId);

            bool deleted = new MobileClientDataAdapter().DeleteChatConfiguration(userId);

            if (deleted)
            {
               PhonebookManager.SetDirty();
               SyncManager.EnqueueSendUpdateMessage();
            }

            return deleted;
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("DeleteChatConfiguration", "Failed with {0}", e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

        /// <summary>
        /// Read-only pass-through of the presence settings for the resolved user.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public PresenceConfiguration GetPresenceConfiguration(string userIdString)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetPresenceConfiguration");

            CheckAccessRights(userIdString, out int userId);

            return new MobileClientDataAdapter().GetPresenceConfiguration(userId);
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("GetPresenceConfiguration", "Failed with {0}", e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

        /// <summary>
        /// Stores presence settings after turning empty values into defaults and clamping dates
        /// into the range SqlDateTime can hold, so the database write does not fail on an
        /// out-of-range DateTime.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public bool PutPresenceConfiguration(string userIdString, PresenceConfiguration presenceConfiguration)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "PutPresenceConfiguration");

            CheckAccessRights(userIdString, out int userId);

            var mobileClientDataAdapter = new MobileClientDataAdapter();

            // The stored settings are read before anything is modified so the change detector gets
            // an explicit old state to compare with the normalized request after the write.
            PresenceConfiguration oldPresenceConfiguration = mobileClientDataAdapter.GetPresenceConfiguration(userId);

            var changeDetection = new UserServiceChangeDetection(userId, SWSSecurityManager.GetCurrentPrincipal().Identity.Name + "(Mobile)", oldPresenceConfiguration);

            #region Fixing Database Time-Ranges

            // Values that arrive empty from the client are replaced here.

            if (presenceConfiguration.AppointmentExpiration == null)
                presenceConfiguration.AppointmentExpiration = SqlDateTime.MinValue.Value;

            // A missing expiration becomes the largest SQL date, while a missing appointment
            // expiration above becomes the smallest, so each lands at a defined end of the allowed
            // range.
            if (presenceConfiguration.Expiration == null)
                presenceConfiguration.Expiration = SqlDateTime.MaxValue.Value;

            // Null texts become empty strings so these two fields never reach the adapter as null.
            if (presenceConfiguration.AppointmentText == null)
                presenceConfiguration.AppointmentText = String.Empty;

            if (presenceConfiguration.AwayText == null)
                presenceConfiguration.AwayText = String.Empty;

            // Values outside the range the database accepts are clamped
            // to the allowed minimum or maximum.

            if (presenceConfiguration.AppointmentExpiration < SqlDateTime.MinValue.Value)
                presenceConfiguration.AppointmentExpiration = SqlDateTime.MinValue.Value;

            // Clamping example: a client sending default(DateTime) lies below SqlDateTime.MinValue
            // and is raised to it; DateTime.MaxValue lies a fraction of a second above
            // SqlDateTime.MaxValue and is lowered to it. The null replacements above run first, so
            // these comparisons always see a value.
            if (presenceConfiguration.AppointmentExpiration > SqlDateTime.MaxValue.Value)
                presenceConfiguration.AppointmentExpiration = SqlDateTime.MaxValue.Value;

            // The same lower bound is applied to Expiration independently of
            // AppointmentExpiration.
            if (presenceConfiguration.Expiration < SqlDateTime.MinValue.Value)
                presenceConfiguration.Expiration = SqlDateTime.MinValue.Value;

            // Upper bound for Expiration, mirroring the appointment check above.
            if (presenceConfiguration.Expiration > SqlDateTime.MaxValue.Value)
                presenceConfiguration.Expiration = SqlDateTime.MaxValue.Value;

            #endregion
            
            // The adapter receives the normalized object, and DetectChanges gets the same
            // instance, so the recorded new state matches what was written rather than the raw
            // request.
            bool updated = mobileClientDataAdapter.PutPresenceConfiguration(userId, presenceConfiguration);

            changeDetection.DetectChanges(presenceConfiguration);

            return updated;
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("PutPresenceConfiguration", "Failed with {0}", e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

        /// <summary>
        /// Registers a registration-less presence publication for the user by handing an action to
        /// SyncManager.AddAction instead of writing directly; the endpoint returns nothing to the
        /// client.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public void PostPresencePublication(string userIdString, PresencePublication publication)
      {
         try
         {
            // The invocation and error traces use the label AddPresencePublication, not the
            // endpoint name, so logs must be searched by that label.
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "AddPresencePublication");

            string userName, userHost;

            // userHost from the request information becomes the publication's IpAddress below.
            WebServices.WCFUtils.SDiagnostics.GetWebMethodInfo(out userName, out userHost);

            CheckAccessRights(userIdString, out int userId);

            // DeviceName encodes the publication's mode: "PresenceSync" when the client may not
            // change the login status, otherwise "RegLessDevice". The validity period is converted
            // from seconds, so 300 becomes five minutes; the OS and language fields are sent empty
            // and the version is fixed at "1.0".
            SyncManager.AddAction(new SyncManager.AddRegLessPresencePublicationAction(new SWC.Interfaces.PresMgr.DataContracts.TRegLessPublication
            {
               UserId = userId,
               DeviceUuId = publication.DeviceUuid,
               DeviceName = (publication.CannotModifyLoginStatus ? "PresenceSync" : "RegLessDevice"),
               IpAddress = userHost,
               Os = "",
               Language = "",
               OsVersion = "",
               PublicationType = publication.Type,
               PeriodOfValidity = TimeSpan.FromSeconds(publication.PeriodInSeconds),
               CannotModifyLoginStatus = publication.CannotModifyLoginStatus,
                Version = "1.0",
            }));
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("AddPresencePublication", "Failed with {0}", e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

        /// <summary>
        /// Replaces the user's avatar with the uploaded image. The stream is decoded and
        /// size-checked, re-encoded as PNG, staged as a single upload job, existing avatar rows are
        /// deleted, a new file row referencing the job is inserted, and the job is committed last.
        /// The returned Guid is the new file row's id.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public Guid PutAvatarBitmap(Stream fileData, string userIdString)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "PutAvatarBitmap");

            CheckAccessRights(userIdString, out int userId);

            // Image.FromStream decodes any format GDI+ supports, so data that is not an image
            // fails here with an exception that ends as a fault.
            var image = System.Drawing.Image.FromStream(fileData);
            // Either side above 100 pixels is refused: 100×100 and 64×100 pass, 101×50 fails.
            // Oversized images are rejected, not scaled down.
            if (image.Height > 100 || image.Width > 100)
            {
               throw new ArgumentException(string.Format("Invalid bitmap size. Max size is 100*100. Size of image is {0}*{1}",
                  image.Width, image.Height));
            }

            // Get file data
            int originalFileSize;
            // The job id ties the staged bytes to the file row created later; the same Guid is
            // passed as the row's last field.
            var jobId = Guid.NewGuid();

            using (var avatarFile = new MemoryStream())
            {
               // Re-encoding to PNG turns whatever format was uploaded into the format implied by
               // the fixed file name Avatar.png used for the row.
               image.Save(avatarFile, System.Drawing.Imaging.ImageFormat.Png);

               // The job is created under the avatar category and receives the whole PNG in one
               // AddChunk call as chunk 0.
               FileUploadManager.CreateJob(jobId, Datamanager.PreDefinedFileCategory.Avatar.ToString());

               FileUploadManager.GetJob(jobId).AddChunk(0, avatarFile.ToArray(), true);

               // The PNG length is taken before the stream is disposed; it is stored as the row's
               // original size, while the stored size and data location are read from the job.
               originalFileSize = (int)avatarFile.Length;
            }

            // Upload file
            var fullFileList = new Datamanager.DMFiles();
            var avatarFileList = new Datamanager.DataSetFiles();

            var lastModification = DateTime.UtcNow;

            // Lists the user's existing avatar files, with "%" as the name pattern matching any
            // name, so they can be removed before the new row is added.
            fullFileList.fillDataSetWithFileList(ref avatarFileList, "%", 1,
                Datamanager.PreDefinedFileCategory.Avatar.ToString(),
                userId, 0, true, string.Empty, System.Data.IsolationLevel.ReadCommitted);

            // Each listed file is loaded on its own and deleted only when exactly one row comes
            // back; the deleted row state is then persisted through updateDataSetWithoutFileData.
            foreach (var avatarFileListRow in avatarFileList.FileList)
            {
               Datamanager.DataSetFiles avatarFileList2 = new Datamanager.DataSetFiles();
               fullFileList.fillDataSetWithFile(ref avatarFileList2, avatarFileListRow.FileID, System.Data.IsolationLevel.ReadCommitted);

               if (avatarFileList2.Files.Rows.Count == 1)
               {
                  Datamanager.DataSetFiles.FilesRow DigiJobFileRow = (Datamanager.DataSetFiles.FilesRow)avatarFileList2.Files.Rows[0];
                  DigiJobFileRow.Delete();
                  fullFileList.updateDataSetWithoutFileData(avatarFileList2);
               }
            }

            // The new row gets a fresh FileID, the fixed name Avatar.png, the avatar category and
            // this user's id; its sizes, data location and job id come from the values gathered
            // above.
            var file = new Datamanager.DataSetFiles();
            var fileRow = file.Files.AddFilesRow(
               Guid.NewGuid(),
               "Avatar.png",
               1,
               Datamanager.PreDefinedFileCategory.Avatar.ToString(),
               userId,
               0,
               false,
               false,
               lastModification,
               false,
               "",
               "",
               false,
               false,
               originalFileSize,
               FileUploadManager.GetJob(jobId).FileSize,
               (byte)FileUploadManager.GetJob(jobId).FileDataLocation,
               jobId);

            // The row is written and the phonebook marked dirty before the job is committed, so if
            // writing the row throws, the staged job is never committed.
            fullFileList.updateDataSetWithoutFileData(file);
            PhonebookManager.SetDirty();

            // Commit runs only after the row that references the job exists.
            FileUploadManager.GetJob(jobId).Commit();

            // Reports the upload with the caller's principal name and the new row's category, name
            // and size.
            WebServices.WCFUtils.SDiagnostics.OnUploadFileData(ClassTrace, SWSSecurityManager.GetCurrentPrincipalName(), fileRow.Category, fileRow.Name, fileRow.FileSize, true);

            // The client receives the FileID of the new row, not the job id.
            return fileRow.FileID;
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("PutAvatarBitmap", "Failed with {0}", e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }

      }

        /// <summary>
        /// Returns the user's stored avatar bytes as a stream, or null with status 404 when no
        /// avatar row exists. Some outcomes are signalled by setting the response status directly
        /// instead of throwing.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public Stream GetAvatarBitmap(string userIdString)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetFile");

            CheckAccessRights(userIdString, out int userId);

            // The context is captured first because the 403 and 404 cases below write to its
            // outgoing response.
            var context = WebOperationContext.Current;

            var fileList = new Datamanager.DMFiles();
            var file = new Datamanager.DataSetFiles();

            var lastModification = DateTime.UtcNow;

            // Same avatar-category query as in PutAvatarBitmap; only the first row returned is
            // used.
            fileList.fillDataSetWithFileList(ref file,
               "%",
               1,
               Datamanager.PreDefinedFileCategory.Avatar.ToString(),
               userId,
               0,
               true,
               string.Empty,
               System.Data.IsolationLevel.ReadCommitted);

            if (file.FileList.Count > 0)
            {
               // Answers 403 with a null body only when both conditions hold: the row carries a
               // user id different from the requested one, and its category is not the avatar
               // category.
               if (
                  // file belongs to another user
                  file.FileList[0].IsUserIDNull() == false &&
                  file.FileList[0].UserID != userId &&

                  // and the file is not an avatar
                  !Datamanager.PreDefinedFileCategory.Avatar.ToString().Equals(file.FileList[0].Category))
               {
                  context.OutgoingResponse.StatusCode = HttpStatusCode.Forbidden;
                  context.OutgoingResponse.StatusDescription = "Can not download bitmap from other user. Use Employee endpoint";
                  return null;
               }

               CFilesFacadeImpl xceedFacade = new CFilesFacadeImpl();

               // Reads the whole file as one chunk from offset 0 up to FileSize, passing
               // LastModification along, and sets the position to 0 so the response starts at the
               // first byte.
               var mem = new MemoryStream(xceedFacade.GetFileChunk(file.FileList[0].FileID, 0, file.FileList[0].FileSize, file.FileList[0].LastModification));
               mem.Position = 0;

               // Rows flagged Compressed are wrapped in Xceed's CompressedStream so the response
               // is read through that stream instead of the raw stored bytes.
               if (file.FileList[0].Compressed)
               {
                  var compressedStream = new CompressedStream(mem);

                  return compressedStream;
               }

               return mem;
            }

            // No avatar rows: status 404 with a null body instead of a fault.
            context.OutgoingResponse.SetStatusAsNotFound();

            return null;
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("GetAvatarBitmap", "Failed with {0}", e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);


            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }
      
        /// <summary>
        /// Read-only pass-through of the remote inquiry settings for the resolved user.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public RemoteInquiryConfiguration GetRemoteInquiryConfiguration(string userIdString)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetRemoteInquiryConfiguration");

            CheckAccessRights(userIdString, out int userId);

            return new MobileClientDataAdapter().GetRemoteInquiryConfiguration(userId);
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("GetRemoteInquiryConfiguration", "Failed with {0}", e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);


            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

        /// <summary>
        /// Writes the remote inquiry settings through the adapter with no notifications; its bool
        /// is the response.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public bool PutRemoteInquiryConfiguration(string userIdString, RemoteInquiryConfiguration remoteInquiryConfiguration)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "PutRemoteInquiryConfiguration");

            CheckAccessRights(userIdString, out int userId);

            return new MobileClientDataAdapter().PutRemoteInquiryConfiguration(userId, remoteInquiryConfiguration);
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("PutRemoteInquiryConfiguration", "Failed with {0}", e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);


            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public bool PutRemoteInquiryCredentials(string userIdString, RemoteInquiryCredentials remoteInquiryCredentials)
      {
         return true;
      }

        /// <summary>
        /// Tenant data is looked up with this server's site id alongside the user id.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public Tenant GetTenant(string userIdString)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetTenant");

            CheckAccessRights(userIdString, out int userId);

            return new MobileClientDataAdapter().GetTenant(SyncManager.iSideID, userId);
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("GetTenant", "Failed with {0}", e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

        /// <summary>
        /// Returns the groups the adapter reports for the resolved user.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public ICollection<Group> GetGroups(string userIdString)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetGroups");

            CheckAccessRights(userIdString, out int userId);

            return new MobileClientDataAdapter().GetGroups(userId);
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("GetGroups", "Failed with {0}", e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

        /// <summary>
        /// Returns the adapter's location object for the user unchanged, including when it is null.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public Location GetLocation(string userIdString)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetLocation");

            CheckAccessRights(userIdString, out int userId);

            Location location = new MobileClientDataAdapter().GetUserLocation(userId);

            return location;
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("GetLocation", "Failed with {0}", e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);


            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

        /// <summary>
        /// Returns the adapter's number list for the resolved user.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public ICollection<Number> GetNumbers(string userIdString)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetNumbers");

            CheckAccessRights(userIdString, out int userId);

            return new MobileClientDataAdapter().GetNumbers(userId);
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("GetNumbers", "Failed with {0}", e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }
      

        /// <summary>
        /// Converts a number into canonical form and classifies it. Internal numbers are only
        /// trimmed and marked Local; all others are canonicalized by the server against a location,
        /// and the result counts as E164 when it starts with "+" and is longer than six characters,
        /// otherwise Unknown. The request object is modified and returned.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public NumberInfo PostMakeNumberCanonical(string userIdString, NumberInfo numberInfo)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetNumbers");

            CheckAccessRights(userIdString, out int userId);

            MobileClientDataAdapter mobileClientDataAdapter = new MobileClientDataAdapter();

            // The internal test runs first so internal numbers skip location-based
            // canonicalization: " 100 " would come back as "100" with format Local.
            if (mobileClientDataAdapter.IsInternal(numberInfo.SourceNumber))
            {
               numberInfo.CanonicalNumber = numberInfo.SourceNumber.Trim();
               numberInfo.NumberFormat = NumberFormatType.Local;
               return numberInfo;
            }

            // A LocationId of 0 means none was supplied, so the user's own location is used; if
            // the user has no location the 0 stays and is passed on as is.
            if (numberInfo.LocationId == 0 && mobileClientDataAdapter.GetUserLocation(userId) != null)
               numberInfo.LocationId = mobileClientDataAdapter.GetUserLocation(userId).LocationId;

            Datamanager.DMIppbxServer dmIpPbx = new Datamanager.DMIppbxServer();
            // The result depends on the chosen LocationId, so the same source number can
            // canonicalize differently for different locations.
            numberInfo.CanonicalNumber = dmIpPbx.MakeNumberCanonical(numberInfo.SourceNumber, numberInfo.LocationId);

            // The length includes the plus sign: "+41123" has six characters and is Unknown,
            // "+411234" has seven and is E164.
            if (numberInfo.CanonicalNumber.StartsWith("+") && numberInfo.CanonicalNumber.Length > 6)
            {
               numberInfo.NumberFormat = NumberFormatType.E164;
               return numberInfo;
            }

            numberInfo.NumberFormat = NumberFormatType.Unknown;
            return numberInfo;
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("MakeNumberCanonical", "Failed with {0}", e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

        /// <summary>
        /// Like GetUser, narrows the license manager's feature list to licensed feature IDs before
        /// the adapter builds the profile.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public FeatureProfile GetFeatureProfile(string userIdString)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetFeatureProfile");

            CheckAccessRights(userIdString, out int userId);

            return new MobileClientDataAdapter().GetFeatureProfile(
                userId,
                LicenseManager.LicensedFeatureList.Values.Where(x => x.Licensed).Select(x => x.FeatureID).ToList());
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("GetFeatureProfile", "Failed with {0}", e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);


            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

        /// <summary>
        /// Returns selected entries of the Main key/value list. keys is split on commas and
        /// semicolons and each part trimmed, so "a, b;c" requests "a", "b" and "c"; empty parts
        /// from "a,,b" or a trailing comma are kept as empty strings. A null keys value throws
        /// NullReferenceException here, which ends as a fault.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public ICollection<ProfileEntry> GetUserProfile(string userIdString, string keys)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetUserProfile");

            CheckAccessRights(userIdString, out int userId);

            UserProfileDataAdapter up = new UserProfileDataAdapter();

            var keysArray = keys.Split(',', ';');
            List<string> keyList = new List<string>();
            foreach (string key in keysArray)
            {
               keyList.Add(key.Trim());
            }

            return up.GetKeyValuePairs(userId, UserProfileDataAdapter.KeyValuePairListName.Main, keyList);
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("GetUserProfile", "Failed with {0}", e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);


            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

        /// <summary>
        /// Writes one entry into the Main key/value list by wrapping it in a one-element list; the
        /// change callback is an empty lambda, so the change information the adapter reports goes
        /// nowhere.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public bool PutUserProfile(ProfileEntry userProfileElement, string userIdString)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "PutUserProfile");

            CheckAccessRights(userIdString, out int userId);

            UserProfileDataAdapter up = new UserProfileDataAdapter();

            List<ProfileEntry> profiles = new List<ProfileEntry>();
            profiles.Add(userProfileElement);

            up.PutKeyValuePairs(userId, UserProfileDataAdapter.KeyValuePairListName.Main, profiles, info => { });

            return true;
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("PutUserProfile", "Failed with {0}", e.Message);

            // The WebApiFault built here is not thrown; the client receives false in a normal
            // response, whether the cause was a bad id, refused access or a storage error.
            WebServices.WCFUtils.SDiagnostics.HandleException(e);

            return false;
         }
      }

        /// <summary>
        /// Loads the Settings favorites list, optionally narrowed by index (default empty string),
        /// and refreshes each favorite's embedded employee with current phonebook data as seen by
        /// the caller.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public ICollection<Favorite> GetFavorites(string userIdString, string index = "")
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetFavorites");

            CheckAccessRights(userIdString, out int userId);

            var favorites = new MobileClientDataAdapter().GetFavorites(userId, index, MobileClientDataAdapter.FavoriteListName.Settings);

            // Identifies the viewer for phonebook lookups as the current user at this site. With
            // allowAdminAccess false, the access check above guarantees this id equals the
            // resolved userId.
            var qualifiedEntityIdUser = new SWC.CommonModules.QualilifiedEntityID
            {
               m_eQualifiedEntityType = SWC.CommonModules.QualilifiedEntityType.User,
               m_iEntityID = SWSSecurityManager.GetCurrentIpPbxUserID(),
               m_iSiteID = SyncManager.iSideID
            };

            foreach (var favorite in favorites)
            {
               // Only favorites that point at an employee are changed; all others are returned as
               // loaded.
               if (favorite.Employee != null)
               {
                  // The employee is addressed as a user entity by its own employee id and site id.
                  var qualifiedEntityIdEmployee = new SWC.CommonModules.QualilifiedEntityID
                  {
                     m_eQualifiedEntityType = SWC.CommonModules.QualilifiedEntityType.User,
                     m_iEntityID = favorite.Employee.EmployeeId,
                     m_iSiteID = favorite.Employee.SiteId
                  };
                  var webPhonebookEntry = PhonebookManager.GetWebPhonebookEntry(qualifiedEntityIdUser, qualifiedEntityIdEmployee, true);

                  // A found entry replaces the stored employee snapshot with the phonebook's
                  // current data; a failed lookup clears the employee and traces a warning, so the
                  // favorite is still returned, only without an employee.
                  if (webPhonebookEntry != null)
                  {
                     favorite.Employee = webPhonebookEntry.Employee;
                  }
                  else
                  {
                     ClassTrace.TraceWarning("GetFavorites", "Employee entry for Favorite not found. Favorite label: {0} with Id: {1}, UserId: {2}",
                         favorite.Label, qualifiedEntityIdEmployee, userId);
                     favorite.Employee = null;
                  }
               }
            }

            return favorites;
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("GetFavorites", "Failed with {0}", e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);


            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

        /// <summary>
        /// Single-favorite counterpart of GetFavorites: the same phonebook refresh of the embedded
        /// employee, plus a 404 when the id is unknown.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public Favorite GetFavorite(string userIdString, string favoriteIdString)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetFavorite");

            CheckAccessRights(userIdString, out int userId);

            // favoriteIdString must be an int; "abc" throws FormatException, handled by the catch
            // below.
            int favoriteId = int.Parse(favoriteIdString);

            var favorite = new MobileClientDataAdapter().GetFavorite(userId, favoriteId, MobileClientDataAdapter.FavoriteListName.Settings);

            // A missing favorite sets 404 on the response and returns null rather than throwing.
            if (favorite == null)
            {
               WebOperationContext.Current.OutgoingResponse.SetStatusAsNotFound();
               return null;
            }

            if (favorite.Employee != null)
            {
               var qualifiedEntityIdUser = new SWC.CommonModules.QualilifiedEntityID
               {
                  m_eQualifiedEntityType = SWC.CommonModules.QualilifiedEntityType.User,
                  m_iEntityID = SWSSecurityManager.GetCurrentIpPbxUserID(),
                  m_iSiteID = SyncManager.iSideID
               };

               var qualifiedEntityIdEmployee = new SWC.CommonModules.QualilifiedEntityID
               {
                  m_eQualifiedEntityType = SWC.CommonModules.QualilifiedEntityType.User,
                  m_iEntityID = favorite.Employee.EmployeeId,
                  m_iSiteID = favorite.Employee.SiteId
               };
               var webPhonebookEntry = PhonebookManager.GetWebPhonebookEntry(qualifiedEntityIdUser, qualifiedEntityIdEmployee, true);

               if (webPhonebookEntry != null)
               {
                  favorite.Employee = webPhonebookEntry.Employee;
               }
               else
               {
                  ClassTrace.TraceWarning("GetFavorite", "Employee entry for Favorite not found. Favorite label: {0}, UserId: {1}", favorite.Label, userId);
                  favorite.Employee = null;
               }
            }

            return favorite;
         }
            catch (Exception e)
         {
            // Errors here do not become a fault: the result of HandleException is dropped and null
            // is returned, so a parse error or refused access reaches the client as an empty
            // response without an error status.
            ClassTrace.TraceError("GetFavorite", "Failed with {0}", e.Message);

            WebServices.WCFUtils.SDiagnostics.HandleException(e);

            return null;
         }
      }

        /// <summary>
        /// Replaces the Settings favorites with the given collection through the adapter and
        /// returns its bool.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public bool PutFavorites(string userIdString, ICollection<Favorite> favorites)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "PutFavorites");

            CheckAccessRights(userIdString, out int userId);

            return new MobileClientDataAdapter().PutFavorites(userId, favorites, MobileClientDataAdapter.FavoriteListName.Settings);
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("PutFavorites", "Failed with {0}", e.Message);

            // Like PutUserProfile, failures are reported only as a false result, not as a fault
            // response.
            WebServices.WCFUtils.SDiagnostics.HandleException(e);

            return false;
         }
      }

        /// <summary>
        /// Deletes one favorite by numeric id and returns the adapter's bool; unlike PutFavorites,
        /// failures here end as faults.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public bool DeleteFavorite(string userIdString, string favoriteIdString)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "DeleteFavorite");

            CheckAccessRights(userIdString, out int userId);

            int favoriteId = int.Parse(favoriteIdString);

            return new MobileClientDataAdapter().DeleteFavorite(userId, favoriteId, MobileClientDataAdapter.FavoriteListName.Settings);
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("DeleteFavorite", "Failed with {0}", e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);

         }
      }

        /// <summary>
        /// Updates one favorite. A false from the adapter is turned into a 400 fault; any other
        /// exception ends as false in a normal response.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public bool PutFavorite(string userIdString, string favoriteIdString, Favorite favorite)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "PutFavorite");

            CheckAccessRights(userIdString, out int userId);

            int favoriteId = int.Parse(favoriteIdString);

            // The 400 fault is thrown inside the try, so the dedicated catch below must come
            // before the generic one; otherwise the generic handler would catch it and return
            // false.
            if (!new MobileClientDataAdapter().PutFavorite(userId, favoriteId, favorite, MobileClientDataAdapter.FavoriteListName.Settings))
            {
               var fault = WebServices.WCFUtils.SDiagnostics.CreateWebApiFault(HttpStatusCode.BadRequest,
                  "Favorite not found or favorite could not be written to database.");
               throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
            return true;
         }
         catch (WebFaultException<WebApiFault>)
         {
            throw; // let WebFaultExceptions go through
         }
         catch (Exception e)
         {
            // Any other exception, including a non-numeric favorite id, ends here with false.
            ClassTrace.TraceError("PutFavorite", "Failed with {0}", e.Message);

            WebServices.WCFUtils.SDiagnostics.HandleException(e);

            return false;
         }

      }
      
        /// <summary>
        /// Converts a call history row into the mobile Call model. Canonical numbers are preferred
        /// when present and non-empty, otherwise the raw numbers are used. Every call starts as
        /// incoming and received, with StartTime and EndTime both set from the row's DateTime, and
        /// the real start and end columns overwrite them when not null.
        /// </summary>
        private static Call MapPhoneCallRowToCall(Datamanager.DataSetPhoneCalls.UserPhoneCallsRow callRow)
        {
            // Number choice example: CalledNumber "0441234" with CalledNumberCanonical "+41441234"
            // yields "+41441234"; with the canonical column null or "" the raw "0441234" is used.
            var call = new Call
            {
               CallId = callRow.IpPbxPhoneCallID,
               UserId = callRow.UserID,
               CalledName = callRow.CalledName,
               CalledNumber = callRow.IsCalledNumberCanonicalNull() || String.IsNullOrEmpty(callRow.CalledNumberCanonical) ? callRow.CalledNumber : callRow.CalledNumberCanonical,
               CallingName = callRow.CallingName,
               CallingNumber = callRow.IsCallingNumberCanonicalNull() || String.IsNullOrEmpty(callRow.CallingNumberCanonical) ? callRow.CallingNumber : callRow.CallingNumberCanonical,
               StartTime = DateTime.SpecifyKind(callRow.DateTime, DateTimeKind.Utc), // StartTime may be empty if the call was not answered but voicemailed, see below
               EndTime = DateTime.SpecifyKind(callRow.DateTime, DateTimeKind.Utc), // the mobile clients expect each call entry to have a timestamp
               Type = CallType.Incoming,
               Direction = CallDirection.Received
            };

            // The row's DateTime values are marked as UTC without conversion, so they are assumed
            // to be stored in UTC.
            if (!callRow.IsStartTimeNull())
                call.StartTime = DateTime.SpecifyKind(callRow.StartTime, DateTimeKind.Utc);

            if (!callRow.IsEndTimeNull())
                call.EndTime = DateTime.SpecifyKind(callRow.EndTime, DateTimeKind.Utc);

            if (!callRow.IsConnectedNameNull() && !String.IsNullOrEmpty(callRow.ConnectedName))
            {
               call.ConnectedName = callRow.ConnectedName;
            }

            // The canonical connected number is checked after the raw one, so when both exist the
            // canonical value wins; when neither exists ConnectedNumber stays unset.
            if (!callRow.IsConnectedNumberNull() && !String.IsNullOrEmpty(callRow.ConnectedNumber))
            {
               call.ConnectedNumber = callRow.ConnectedNumber;
            }

            if (!callRow.IsConnectedNumberCanonicalNull() && !String.IsNullOrEmpty(callRow.ConnectedNumberCanonical))
            {
               call.ConnectedNumber = callRow.ConnectedNumberCanonical;
            }

            // Translates the stored SPCState into the client's CallState; a state value not listed
            // here leaves State at its default.
            switch ((Datamanager.SPCState)callRow.State)
            {
               case Datamanager.SPCState.spcsAnswered:
                  call.State = CallState.Connected;
                  break;
               case Datamanager.SPCState.spcsCallForwarded:
               {
                  call.State = CallState.Connected;
                  break;
               }
               case Datamanager.SPCState.spcsConnected:
                  call.State = CallState.Voicemailed;
                  break;
               case Datamanager.SPCState.spcsDone:
                  call.State = CallState.Connected;
                  break;
               case Datamanager.SPCState.spcsHost:
                  call.State = CallState.Failed;
                  break;
               case Datamanager.SPCState.spcsRemoteAnswered:
                  call.State = CallState.Rejected;
                  break;
               case Datamanager.SPCState.spcsUnanswered:
                  call.State = CallState.Voicemailed;
                  break;
               case Datamanager.SPCState.spcsVoiceMailed:
                  call.State = CallState.Voicemailed;
                  break;
            }

            // Only the Viewed flag is read from the row; ViewedBy is the placeholder "unknown" and
            // ViewedAt is the server's local time at mapping.
            if (callRow.Viewed)
            {
               call.ViewedBy = "unknown";
               call.ViewedAt = DateTime.Now;
            }

            return call;
      }

      /// <summary>
      /// Maps a redial entry into a Call with Direction Transmitted and State Dialed. Only the
      /// called side is filled, the canonical number is preferred as in the other overload, an
      /// empty name becomes null, and every redial entry is reported as viewed.
      /// </summary>
      private static Call MapPhoneCallRowToCall(Datamanager.DataSetUser.RedialItemsRow callRow)
      {
         var call = new Call
         {
            CallId = callRow.Id,
            UserId = callRow.UserID,
            StartTime = DateTime.SpecifyKind(callRow.DateTime, DateTimeKind.Utc),
            EndTime = DateTime.SpecifyKind(callRow.DateTime, DateTimeKind.Utc), // the mobile clients expect each call entry to have a timestamp
            Type = CallType.Incoming,
            Direction = CallDirection.Transmitted,

            CalledNumber = callRow.IsNumberCanonicalNull() || String.IsNullOrEmpty(callRow.NumberCanonical) ? callRow.Number : callRow.NumberCanonical,
            CalledName = String.IsNullOrEmpty(callRow.Name) ? null : callRow.Name,

            State = CallState.Dialed,
            ViewedBy = "unknown",
            ViewedAt = DateTime.Now
         };

         // As in the phone call mapping, the row's DateTime is the fallback for both times until
         // non-null StartTime and EndTime columns replace it.
         if (!callRow.IsStartTimeNull())
            call.StartTime = DateTime.SpecifyKind(callRow.StartTime, DateTimeKind.Utc);

         if (!callRow.IsEndTimeNull())
            call.EndTime = DateTime.SpecifyKind(callRow.EndTime, DateTimeKind.Utc);

         return call;
      }

        /// <summary>
        /// Merges two histories into one list: the user's phone calls first, then the redial items.
        /// Nothing is sorted or deduplicated here, so clients receive the phone calls in dataset
        /// order followed by the redial entries.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public ICollection<Call> GetCalls(string userIdString)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetCalls");

            CheckAccessRights(userIdString, out int userId);

            // fetch missed calls
            var phoneCallDbRoot = new Datamanager.DMPhoneCalls();
            var phoneCallDataSet = new Datamanager.DataSetPhoneCalls();
            phoneCallDbRoot.fillDataSetPhoneCallsByUserID(phoneCallDataSet, userId);

            // fetch outgoing
            var redialDbRoot = new Datamanager.DMUser();
            var redialDataSet = new Datamanager.DataSetUser();
            redialDbRoot.fillDataSetWithRedialItems(ref redialDataSet, userId);

            // The initial capacity comes from the phone call list count; appending redial items
            // grows the list as needed.
            var calls = new List<Call>(phoneCallDataSet.UserPhoneCallList.Count);

            foreach (Datamanager.DataSetPhoneCalls.UserPhoneCallsRow sourceRow in phoneCallDataSet.UserPhoneCalls)
               calls.Add(MapPhoneCallRowToCall(sourceRow));

            foreach (Datamanager.DataSetUser.RedialItemsRow sourceRow in redialDataSet.RedialItems)
               calls.Add(MapPhoneCallRowToCall(sourceRow));

            ClassTrace.TraceVerbose("GetCalls", "loaded {0} entries", calls.Count);

            return calls;
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("GetCalls", "Failed with {0}", e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

        /// <summary>
        /// Finds one call by id, first among the user's phone calls, then among the user's redial
        /// items, and answers with a 404 fault when neither holds it.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public Call GetCall(string userIdString, string callIdString)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetCall");

            CheckAccessRights(userIdString, out int userId);

            var callId = Int32.Parse(callIdString);

            var db = new Datamanager.DMPhoneCalls();
            var dataset = new Datamanager.DataSetPhoneCalls();

            // The query takes both the call id and the user id, so another user's call id returns
            // no row and falls through to the redial search.
            db.fillDataSetPhoneCallsByIpPbxCallID(dataset, callId, userId);

            if (dataset.UserPhoneCalls.Count == 0)
            {
               // trying to find in Redial
               var dmUser = new Datamanager.DMUser();
               var datasetUser = new Datamanager.DataSetUser();
               // All redial items of the user are loaded and then searched in memory by primary
               // key through FindById.
               dmUser.fillDataSetWithRedialItems(ref datasetUser, userId);
               var redialItem = datasetUser.RedialItems.FindById(callId);
               if (redialItem != null)
               {
                  return MapPhoneCallRowToCall(redialItem);
               }
               // One id parameter serves both tables, so an id present in both resolves to the
               // phone call, because that table is searched first.
               var fault = WebServices.WCFUtils.SDiagnostics.CreateWebApiFault(HttpStatusCode.NotFound, "Call Not found");
               throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
            else
            {
               return MapPhoneCallRowToCall(dataset.UserPhoneCalls[0]);
            }
         }
         catch (WebFaultException<WebApiFault>)
         {
            // The NotFound fault thrown above passes through here so it keeps its 404 instead of
            // being re-mapped by HandleException.
            throw;
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("GetCall", "Failed with {0}", e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);

         }

      }
      

        /// <summary>
        /// Hands two deletions to CallEntryManager, one for the call list and one for the redial
        /// list; the request completes once both actions are added.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public void DeleteCalls(string userIdString)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "DeleteCalls");

            CheckAccessRights(userIdString, out int userId);

             CallEntryManager.AddAction(new CallEntryDeleteListAction(userId));

             CallEntryManager.AddAction(new RedialEntryDeleteListAction(userId));
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("DeleteCalls", "Failed with {0}", e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

        /// <summary>
        /// The same id goes to both the call entry and the redial entry deletion, matching
        /// GetCall's use of one id for both tables, so any list holding that id loses the entry.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public void DeleteCall(string userIdString, string callIdString)
      {
         try
         {
            // The invocation is reported under the label DeleteCalls, while errors are traced as
            // DeleteCall.
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "DeleteCalls");

            CheckAccessRights(userIdString, out int userId);

            var callId = Int32.Parse(callIdString);

            CallEntryManager.AddAction(new CallEntryDeleteAction(userId, new List<int> { callId }));
            CallEntryManager.AddAction(new RedialEntryDeleteAction(userId, new List<int> { callId }));
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("DeleteCall", "Failed with {0}", e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

        /// <summary>
        /// Hands a viewed-flag change for one call id to CallEntryManager; viewed true or false is
        /// passed through as given.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public bool SetCallViewed(bool viewed, string userIdString, string callIdString)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "SetCallViewed");

            CheckAccessRights(userIdString, out int userId);

            var callId = Int32.Parse(callIdString);

            CallEntryManager.AddAction(new CallEntryListSetViewdbyCallIDListAction(userId, new int[] { callId }, viewed));
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("SetCallViewed", "Failed with {0}", e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }

         // Reached only when nothing was thrown, since every failure leaves through the fault
         // above.
         return true;
      }
      

        /// <summary>
        /// Returns null when no quota information exists for the user; the null-conditional skips
        /// ToWebModel in that case.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public UserFileQuotaInfoMobile GetQuotaInfo(string userIdString)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetQuotaInfo");

            CheckAccessRights(userIdString, out int userId);

            var quotaInfo = UserFileQuotas.Get().GetUserFileQuotaInfo(userId);
            return quotaInfo?.ToWebModel();
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("GetQuotaInfo", "Failed with {0}", e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }

      }

        /// <summary>
        /// Converts each voice message from the data adapter into its web model.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public ICollection<VoiceMessageMobile> GetVoiceMessages(string userIdString)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetUserVoiceMessages");

            CheckAccessRights(userIdString, out int userId);

            var voiceMessages = new Controller.VoiceMessageDataAdapter().GetVoiceMessages(userId);

            return voiceMessages.Select(x => x.ToWebModel()).ToList();
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("GetUserVoiceMessages", "Failed with {0}", e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }

      }

        /// <summary>
        /// Deletes one voice message identified by its call id. EnsureCallId runs before the action
        /// is added, so a missing message or one the caller may not access fails within this
        /// request; the deletion carries the caller's user name and the fixed reason "Mobile user
        /// interaction".
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public void DeleteVoiceMessage(string userIdString, string callIdString)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "DeleteUserVoiceMessage");

            CheckAccessRights(userIdString, out int userId);

            int callId = Int32.Parse(callIdString);

            // EnsureCallId checks against the calling user's identity and group memberships, not
            // against the route's userId.
            EnsureCallId(callId);
            CallEntryManager.AddAction(new VoiceMessageDeleteAction(new List<int> { callId }, SWSSecurityManager.GetCurrentIpPbxUserName(), "Mobile user interaction"));
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("DeleteUserVoiceMessage", "Failed with {0}", e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public void DeleteVoiceMessages(string userIdString)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "DeleteVoiceMessages");

            CheckAccessRights(userIdString, out int userId);

            // Deletes all voice messages of the resolved user through one action; default(int?)
            // passes no value for the second parameter.
            CallEntryManager.AddAction(new VoiceMessagesDeleteAction(userId, default(int?), SWSSecurityManager.GetCurrentIpPbxUserName(), "Mobile user interaction"));
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("DeleteVoiceMessages", "Failed with {0}", e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

        /// <summary>
        /// Sets the viewed flag of one voice message after the same ownership check used for
        /// deletion.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public bool SetVoiceMessageViewed(bool viewed, string userIdString, string callIdString)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "SetVoiceMessageViewed");
            // The call id is parsed before the access check, so "abc" fails with FormatException
            // even for a caller who would be refused; both cases end as faults.
            var callId = Int32.Parse(callIdString);

            CheckAccessRights(userIdString, out int userId);

            EnsureCallId(callId);
            CallEntryManager.AddAction(new VoiceMessageSetViewedAction(callId, viewed, SWSSecurityManager.GetCurrentIpPbxUserName(), "Mobile user interaction"));

            return true;
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("SetVoiceMessageViewed", "Failed with {0}", e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

        /// <summary>
        /// Streams a voice message file as a download. Ownership is checked through EnsureCallId,
        /// the message record supplies the file id and MIME type, and a second file-level
        /// permission check runs before any bytes are read.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public Stream DownloadVoiceMessage(string userIdString, string callIdString)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "DownloadVoiceMessage");

            CheckAccessRights(userIdString, out int userId);
            int callId = Int32.Parse(callIdString);

            EnsureCallId(callId);

            // A null record after the ownership check becomes a NOT_FOUND UserDbException, which
            // HandleException maps to the fault status.
            var voiceMessage = new Controller.VoiceMessageDataAdapter().GetVoiceMessage(callId);
            if (voiceMessage == null)
            {
               throw new UserDbException(UserDbException.Err.NOT_FOUND, "Voice Message not found");
            }

            var context = WebOperationContext.Current;

            var fileList = new Datamanager.DMFiles();
            var file = new Datamanager.DataSetFiles();

            // The file row is looked up by the FileId stored on the voice message, read with
            // ReadUncommitted isolation unlike the avatar queries.
            fileList.fillDataSetWithFileList(ref file, voiceMessage.FileId, System.Data.IsolationLevel.ReadUncommitted);

            if (file.FileList.Count > 0)
            {
               var fileListRow = file.FileList[0];
               // checkFileAccess evaluates read access for the principal from the row's scope,
               // owner, group and flags; a null owner or group id is passed as 0.
               CFilesFacadeImpl.checkFileAccess(SWSSecurityManager.GetCurrentPrincipal(),
                  (Datamanager.FileScope)fileListRow.Scope,
                  fileListRow.IsUserIDNull() ? 0 : fileListRow.UserID,
                  fileListRow.IsGroupIDNull() ? 0 : fileListRow.GroupID,
                  CFilesFacadeImpl.FileAccess.Read,
                  fileListRow.Private,
                  fileListRow.SystemFile,
                  fileListRow.ReadOnly,
                  fileListRow.Category);

               // Headers are set only when a web context exists; Content-Disposition tells the
               // client to save the body under the stored file name, for example "attachment;
               // filename=msg.wav", and the MIME type comes from the voice message record.
               if (context != null)
               {
                  string cd = "attachment; filename=" + fileListRow.Name;
                  context.OutgoingResponse.Headers["Content-Disposition"] = cd;
                  context.OutgoingResponse.ContentType = voiceMessage.MimeType;
               }
               var mem = new MemoryStream(new CFilesFacadeImpl().GetFileChunk(file.FileList[0].FileID, 0, file.FileList[0].FileSize, file.FileList[0].LastModification));
               mem.Position = 0;

               if (file.FileList[0].Compressed)
               {
                  var cmp = new CompressedStream(mem);
                  return cmp;
               }

               return mem;
            }

            // Without a file row the response gets 404 when a context exists, and the body is
            // null.
            context?.OutgoingResponse.SetStatusAsNotFound();

            return null;
         }
         catch (Exception e)
         {
            // Errors are traced under the label GetFile, not the endpoint name.
            ClassTrace.TraceError("GetFile", "Failed with {0}", e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);


            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

        /// <summary>
        /// Read-only pass-through of the fax settings for the resolved user.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public FaxConfiguration GetFaxConfiguration(string userIdString)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetFaxConfiguration");

            CheckAccessRights(userIdString, out int userId);

            return new MobileClientDataAdapter().GetFaxConfiguration(userId);
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("GetFaxConfiguration", "Failed with {0}", e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);


            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

        /// <summary>
        /// Writes the fax settings through the adapter with no notifications; its bool is the
        /// response.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public bool PutFaxConfiguration(FaxConfiguration faxConfiguration, string userIdString)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "PutFaxConfiguration");

            CheckAccessRights(userIdString, out int userId);

            return new MobileClientDataAdapter().PutFaxConfiguration(userId, faxConfiguration);
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("PutFaxConfiguration", "Failed with {0}", e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);


            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }


      /// <summary>
      /// Gets the <see cref="SipRegisterToken"/>
      /// </summary>
      /// <param name="userIdString">The userIdString<see cref="string"/></param>
      /// <param name="type">The type<see cref="LoginIdType"/></param>
      /// <returns>The <see cref="SipRegisterToken"/></returns>
      private SipRegisterToken GetSipToken(string userIdString, LoginIdType type)
        {
            // Shared by the SIP and CSTA token endpoints, which differ only in the LoginIdType
            // passed in; each token request is therefore reported twice, once under the public
            // endpoint name and once as GetSipToken.
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetSipToken");

            CheckAccessRights(userIdString, out int userId);

            SipRegisterToken result = new SipRegisterToken();

            // The login id Guid is formatted with "B", i.e. hyphenated hex digits enclosed in
            // braces.
            result.SipRegisterId = LoginIDManager.GetUserLoginID(userId, type).ToString("B");
            // The pre-shared key is read per user, not per login type, so the SIP and CSTA tokens
            // of one user carry the same key.
            var psk = LoginIDManager.GetUserPSK(userId);
            result.PresharedKey = LoginIDManager.ConvertPskFromEncryptedToAscii(psk); // Check & convert depending on DB Version

            return result;
        }

        /// <summary>
        /// SIP variant of the register token; the access check runs inside GetSipToken within this
        /// try, so a refusal still ends as a fault.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public SipRegisterToken GetSipRegisterToken(string userIdString)
      {
         try
         {
                WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetSipRegisterToken");

                return GetSipToken(userIdString, LoginIdType.Sip);
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("GetSipRegisterToken", "Failed with {0}", e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);


            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

        /// <summary>
        /// CSTA variant of the register token, identical to the SIP one except for
        /// LoginIdType.CstaLogin.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public SipRegisterToken GetCstaRegisterToken(string userIdString)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetCstaRegisterToken");

            return GetSipToken(userIdString, LoginIdType.CstaLogin);
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("GetCstaRegisterToken", "Failed with {0}", e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);


            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

        /// <summary>
        /// Stores a fast dial destination number keyed by the client's MobileId; a missing or empty
        /// MobileId is answered with a 400 fault before anything is stored.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public bool PostFastdialDestination(string userIdString, FastDialDestination destination)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "PostFastdialDestination");

            String userName, userHost;
            WebServices.WCFUtils.SDiagnostics.GetWebMethodInfo(out userName, out userHost);

            CheckAccessRights(userIdString, out int userId);

            if (String.IsNullOrEmpty(destination.MobileId))
            {
               var fault = WebServices.WCFUtils.SDiagnostics.CreateWebApiFault(HttpStatusCode.BadRequest,
                   "MobileId paramteter is missing");
               throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }

            FastDialDestinationNumbers.SetDestinationNumber(destination.MobileId, destination.Number);
            // The whole destination table is written to the trace only when this class's trace
            // switch is at Verbose.
            if (ClassTrace.TraceSwitch.Level == TraceLevel.Verbose)
            {
               FastDialDestinationNumbers.Verbose(ClassTrace);
            }

            return true;
         }
         catch (WebFaultException<WebApiFault>)
         {
            throw; // let WebFaultExceptions go through
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("PostFastdialDestination", "Failed with {0}", e.Message);

            var fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);
            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

        /// <summary>
        /// Administrative endpoint: instead of CheckAccessRights it requires the
        /// LicensingAdministrator role, and the user id must be numeric, so "me" is not accepted;
        /// featureIdString must parse as a Guid.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("UserAdmin")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public bool AssignAddOnFeaturesForUser(string userIdString, string featureIdString)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "AssignAddOnFeaturesForUser");

            String userName, userHost;
            WebServices.WCFUtils.SDiagnostics.GetWebMethodInfo(out userName, out userHost);

            SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.LicensingAdministrator);

            int userId = int.Parse(userIdString);
            Guid featureId = Guid.Parse(featureIdString);
            var changeLog = new UserChangeLog();

            // The first callback forwards the adapter's feature id and flag to
            // CloudLicenseBroker.CanAssignAddOnFeature, so the license broker can veto the
            // assignment; the second collects change records into changeLog.
            var result = new AddOnFeatureDataAdapter().AssignAddOnFeature(userId, featureId,
                    (featureIdCheck, alreadyInUse) => CloudLicenseBroker.Get().CanAssignAddOnFeature(featureIdCheck, alreadyInUse),
                    info => changeLog.Add(info));
            
            // Notify that user has changed add on feature
            if (changeLog.Count > 0)
               ChangeManager.NotifyUserNewAddOnFeatureId(userId, featureId);

            // The change log is written even when it is empty, while the notification above fires
            // only when at least one change was recorded.
            changeLog.WriteChangeLog();

            return result;
         }
         catch (WebFaultException<WebApiFault>)
         {
            throw; // let WebFaultExceptions go through
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("AssignAddOnFeaturesForUser", "Failed with {0}", e.Message);

            var fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);
            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

        /// <summary>
        /// Removal counterpart of AssignAddOnFeaturesForUser with the same role requirement and
        /// parsing rules; the result is true only when at least one row was affected, so 0 means
        /// nothing was deleted.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("UserAdmin")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public bool RetainAddOnFeaturesForUser(string userIdString, string featureIdString)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "RetainAddOnFeaturesForUser");

            String userName, userHost;
            WebServices.WCFUtils.SDiagnostics.GetWebMethodInfo(out userName, out userHost);

            SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.LicensingAdministrator);

            int userId = int.Parse(userIdString);
            Guid featureId = Guid.Parse(featureIdString);
            var changeLog = new UserChangeLog();

            // changeLog.Add is passed as a method group and receives each change the adapter
            // reports.
            int affected = new AddOnFeatureDataAdapter().DeleteAddOnFeatures(userId, new List<Guid> { featureId }, changeLog.Add);

            // Notify that user has changed add on feature
            if (changeLog.Count > 0)
               ChangeManager.NotifyUserRemovedAddOnFeatureId(userId, featureId);

            changeLog.WriteChangeLog();

            return affected > 0;
         }
         catch (WebFaultException<WebApiFault>)
         {
            throw; // let WebFaultExceptions go through
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("RetainAddOnFeaturesForUser", "Failed with {0}", e.Message);

            var fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);
            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public IpPbx.Cloud.RegistrationApi.Model.Model.Federation.FederationConfig GetFederationConfig(string userIdString)
      {
         // The access check runs before the try, so a refused or malformed id leaves as the raw
         // exception instead of a WebApiFault; inside the try the Client role is asserted again
         // and the configuration comes from RemoteStatus without using the user id.
         WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetFederationConfig");

         WebServices.WCFUtils.SDiagnostics.GetWebMethodInfo(out string userName, out string userHost);

         CheckAccessRights(userIdString, out int userId);

         try
         {
            SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.Client);

            return RemoteStatus.FederationConfig();
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("GetFederationConfig", "Failed with " + e.Message);

            var fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);
            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public string GetVelvodexAccessToken(string userIdString)
      {
         // Returns a security token of the default type for the calling principal; with
         // allowAdminAccess false that principal is the resolved user. A null principal yields
         // null. The access check precedes the try, and errors inside it are thrown as
         // FaultException<TException> built by SSoapException rather than as WebApiFault.
         WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetVelvodexAccessToken");
         WebServices.WCFUtils.SDiagnostics.GetWebMethodInfo(out string userName, out string userHost);
         CheckAccessRights(userIdString, out int userId);

         string accessToken = null;

         try
         {
            SPrincipal principal = SWSSecurityManager.GetCurrentPrincipal();
            if (principal != null)
            {
               accessToken = SWSSecurityManager.GetSecurityToken(principal, AccessTokenType.Default);
            }
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("GetVelvodexAccessToken", "Failed with {0}", e.Message);
            throw new FaultException<TException>(SSoapException.CreateTException(e));
         }

         return accessToken;
      }

        /// <summary>
        /// Returns the roles of the calling principal; the userId route value only appears in the
        /// trace label, and no CheckAccessRights call is made.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public ICollection<BuildInRoles> GetUserRoles(string userId)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetUserRoles(" + userId + ")");

            return SWSSecurityManager.GetCurrentPrincipal().Roles;
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("GetUserRoles", "Failed with " + e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

        /// <summary>
        /// Returns the stored widget configuration text as a UTF-8 stream; a missing configuration
        /// becomes an empty string and so an empty stream. The web context check comes before
        /// authorization.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public Stream GetWidgetConfig(string userIdString)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetWidgetConfig");

            if (WebOperationContext.Current == null)
               throw new InvalidOperationException("WebOperationContext is null. This method must be called in a web context.");

            CheckAccessRights(userIdString, out int userId);

            String wc = new Controller.UserDataAdapter().GetWidgetConfig(userId) ?? String.Empty;

            MemoryStream mem = new MemoryStream();
            // UTF8Encoding(false) omits the byte order mark so the body starts with the
            // configuration's first character; Flush pushes the writer's buffer into mem, and the
            // writer is left undisposed because disposing it would also close mem before WCF reads
            // it.
            var streamWriter = new StreamWriter(mem, new UTF8Encoding(false));
            streamWriter.Write(wc);
            streamWriter.Flush();

            // Rewinds after writing; without it the response would start at the end of the data
            // and be empty.
            mem.Position = 0L;

            return mem;
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("GetWidgetConfig", "Failed with {0}", e.Message);

            var fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

        /// <summary>
        /// Reads the whole request body as UTF-8 text and stores it as the user's widget
        /// configuration; an empty body is refused with ArgumentException, which ends as a fault.
        /// The invocation is reported under the label GetWidgetConfig.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public void PostWidgetConfig(string userIdString, Stream streamContent)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetWidgetConfig");

            if (WebOperationContext.Current == null)
               throw new InvalidOperationException("WebOperationContext is null. This method must be called in a web context.");

            CheckAccessRights(userIdString, out int userId);

            // Disposing the reader at the end of the block also closes the request stream.
            using (var reader = new StreamReader(streamContent, new UTF8Encoding(false)))
            {
               var result = reader.ReadToEnd();

               if (String.IsNullOrEmpty(result))
                  throw new ArgumentException("Widget configuration cannot be empty.");

               new Controller.UserDataAdapter().PutWidgetConfig(userId, result);
            }
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("PutWidgetConfig", "Failed with {0}", e.Message);

            var fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }

      }

        #region GenericProfileData
        /// <summary>
        /// The profile endpoints from here on mostly pass allowAdminAccess true, so a web
        /// administrator may read or write another user's lists.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("UserProfile")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public ICollection<CallbackOnBusyRequestWebDto> GetCallbackOnBusyRequests(string userIdString)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetCallbackOnBusyRequests");

            CheckAccessRights(userIdString, out int userId, true);

            ClassTrace.TraceInfo("GetCallbackOnBusyRequests", $"UserID: {userId}");

            return new UserProfileDataAdapter().GetWebCallbackOnBusyRequests(userId);
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("GetCallbackOnBusyRequests", "Failed with " + e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

        [SwaggerWcf.Attributes.SwaggerWcfTag("UserProfile")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public ICollection<CallbackOnBusyRequestWebDto> PutCallbackOnBusyRequests(string userIdString, PutCallbackOnBusyRequestsParameters parameter)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "PutCallbackOnBusyRequests");

            CheckAccessRights(userIdString, out int userId, true);

            ClassTrace.TraceInfo("PutCallbackOnBusyRequests", $"UserID: {userId}");

            List<CallbackOnBusyRequest> callbackOnBusys;
            // The adapter returns the web DTOs for the response and, through the out parameter,
            // the model list used for the client notification.
            var result = new UserProfileDataAdapter().PutWebCallbackOnBusyRequests(userId, parameter.CallbackOnBusyRequests, out callbackOnBusys);

            // This notification is sent whenever the write returns, without checking whether
            // anything changed, and carries the originating subscription id from the request
            // parameters.
            UserNotifyQueue.NotifyUserClientData(new UserClientDataUpdate()
            {
               ListName = "default",
               CallbackOnBusyRequests = callbackOnBusys,
               UserId = userId,
               OriginatingSubscription = parameter.GetOriginatingSubscriptionId(),
               ContainedClientDataUpdateTypes = UserClientDataUpdateType.CallbackOnBusyRequests
            });

            return result;
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("PutCallbackOnBusyRequests", "Failed with " + e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }
      
      /// <summary>
      /// Parses the list name before reading; an unknown name raises InvalidRequestException and
      /// ends as a fault.
      /// </summary>
      [SwaggerWcf.Attributes.SwaggerWcfTag("UserProfile")]
      [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
      public ICollection<LineKey> GetLineKeyList(string userIdString, string listName)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetLineKeyList");

            CheckAccessRights(userIdString, out int userId, true);

            var eListName = ParseListName(listName);

            ClassTrace.TraceInfo("GetLineKeyList", $"UserID: {userId} ListName: {eListName}");

            return new UserProfileDataAdapter().GetLineKeyConfiguration(userId, eListName);
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("GetLineKeyList", "Failed with " + e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

      /// <summary>
      /// Updates a line key list and, when anything changed, informs both the change manager and
      /// the user's clients; the updated keys are returned either way.
      /// </summary>
      [SwaggerWcf.Attributes.SwaggerWcfTag("UserProfile")]
      [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
      public ICollection<INFO.LineKey> PutLineKeyList(string userIdString, string listName, PutLineKeyListParameters parameters)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "PutLineKeyList");

            CheckAccessRights(userIdString, out int userId, true);

            var eListName = ParseListName(listName);

            // Info and error traces of this method use the label GetLineKeyList.
            ClassTrace.TraceInfo("GetLineKeyList", $"UserID: {userId} ListName: {eListName}");

            var userAdapter = new UserProfileDataAdapter();

            // The maximum count is set only when TotalNumberOfLineKeys has a value; &&
            // short-circuits, so with null SetMaxLineKeyCount is not called and updated starts as
            // false.
            bool updated = parameters.TotalNumberOfLineKeys.HasValue && userAdapter.SetMaxLineKeyCount(userId, eListName, parameters.TotalNumberOfLineKeys);

            // A null LineKeys list is treated as empty, so a request may change only the count.
            List<LineKey> updateLineKeys = userAdapter.PutLineKeyConfiguration(userId, eListName, parameters.LineKeys ?? new List<LineKey>(), out var putLineKeyListUpdated);

            // Either change triggers notification: a count change with unchanged keys still
            // notifies.
            updated |= putLineKeyListUpdated;
            if (updated)
            {
               // UserLineKeys subscribers are told through the change manager, and the user's
               // clients receive the new keys for this list through the notify queue.
               ChangeManager.NotifyChanged(SubscriptionType.UserLineKeys, userId);
               UserNotifyQueue.NotifyUserClientData(new UserClientDataUpdate()
               {
                  ListName = eListName.ToString(),
                  LineKeys = updateLineKeys,
                  UserId = userId,
                  OriginatingSubscription = parameters.GetOriginatingSubscriptionId(),
                  ContainedClientDataUpdateTypes = UserClientDataUpdateType.LineKeyConfiguration
               });
            }

            return updateLineKeys;
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("GetLineKeyList", "Failed with " + e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

      /// <summary>
      /// Unlike GetLineKeyList, the list name is parsed after the info trace, so an invalid name is
      /// still logged with the user id before it is refused.
      /// </summary>
      [SwaggerWcf.Attributes.SwaggerWcfTag("UserProfile")]
      [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
      public ICollection<TabInfo> GetTabList(string userIdString, string listName)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetTabList");

            CheckAccessRights(userIdString, out int userId, true);

            ClassTrace.TraceInfo("GetTabList", $"UserID: {userId}");

            var eListName = ParseTabListName(listName);

            return new UserProfileDataAdapter().GetTabConfiguration(userId, eListName);
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("GetTabList", "Failed with " + e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

      [SwaggerWcf.Attributes.SwaggerWcfTag("UserProfile")]
      [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
      public ICollection<TabInfo> PutTabList(string userIdString, string listName, PutTabListParameters parameter)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "PutTabList");

            CheckAccessRights(userIdString, out int userId, true);

            ClassTrace.TraceInfo("PutTabList", $"UserID: {userId}");

            var eListName = ParseTabListName(listName);

            // The adapter receives tabs, total count and list name and reports through the out
            // flag whether anything changed; clients are notified only then, otherwise an info
            // trace records that no tabs changed.
            List<TabInfo> updatedTabInfos = new UserProfileDataAdapter().PutTabConfiguration(userId, parameter.TabInfos, parameter.TotalNumberOfTabs, eListName, out var putTabListUpdated);
            if (putTabListUpdated)
            {
               UserNotifyQueue.NotifyUserClientData(new UserClientDataUpdate()
               {
                  ListName = eListName.ToString(),
                  Tabs = updatedTabInfos,
                  UserId = userId,
                  OriginatingSubscription = parameter.GetOriginatingSubscriptionId(),
                  ContainedClientDataUpdateTypes = UserClientDataUpdateType.TabConfiguration
               });
            }
            else
            {
               ClassTrace.TraceInfo("PutTablList", "No tabs updated");
            }

            return updatedTabInfos;
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("PutTabList", "Failed with " + e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

      /// <summary>
      /// Phone settings use the strict check without admin access, unlike the surrounding profile
      /// endpoints.
      /// </summary>
      [SwaggerWcf.Attributes.SwaggerWcfTag("UserProfile")]
      [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
      public ICollection<PhoneSettingDto> GetPhoneSettings(string userIdString)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetPhoneSettings");

            CheckAccessRights(userIdString, out int userId);

            ClassTrace.TraceInfo("GetPhoneSettings", $"UserID: {userId}");

            return new UserProfileDataAdapter().GetPhoneSettings(userId);
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("GetPhoneSettings", "Failed with " + e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

      [SwaggerWcf.Attributes.SwaggerWcfTag("UserProfile")]
      [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
      public PhoneSettingDto PutPhoneSetting(string userIdString, PhoneSettingDto phoneSetting)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "PutPhoneSetting");

            CheckAccessRights(userIdString, out int userId);

            ClassTrace.TraceInfo("PutPhoneSetting", $"UserID: {userId}, {phoneSetting.PhoneType}");

            // The route's user id overwrites whatever the body carried, so editing the payload
            // cannot target a different user.
            phoneSetting.UserId = userId;

            // The change manager is notified only when hasChanged is set, with isConfirmed passed
            // through from the adapter.
            PhoneSettingDto updatePhoneSetting = new UserProfileDataAdapter().UpdatePhoneSetting(userId, phoneSetting, out bool hasChanged, out bool isConfirmed);
            if (hasChanged)
               ChangeManager.NotifyPhoneSettings(updatePhoneSetting, false, isConfirmed);

            return updatePhoneSetting;
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("PutPhoneSetting", "Failed with " + e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }
      
      /// <summary>
      /// Returns the ringing sound entries the adapter reports for the user; admin access to other
      /// users is allowed.
      /// </summary>
      [SwaggerWcf.Attributes.SwaggerWcfTag("UserProfile")]
      [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
      public ICollection<RingingSoundInfo> GetRingingSounds(string userIdString)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetRingingSounds");

            CheckAccessRights(userIdString, out int userId, true);

            ClassTrace.TraceInfo("GetRingingSounds", $"UserID: {userId}");

            return new UserProfileDataAdapter().GetRingingSoundInfos(userId);
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("GetRingingSounds", "Failed with " + e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

      [SwaggerWcf.Attributes.SwaggerWcfTag("UserProfile")]
      [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
      public ICollection<RingingSoundInfo> PutRingingSoundList(string userIdString, PutRingingSoundListParameters parameter)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "PutRingingSoundList");

            CheckAccessRights(userIdString, out int userId, true);

            ClassTrace.TraceInfo("PutRingingSoundList", $"UserID: {userId}");

            // A null list is answered with an empty list, and nothing is stored or notified.
            if (parameter.RingingSoundInfos == null)
            {
               return new List<RingingSoundInfo>();
            }

            {
               // Every referenced file must exist among the user's music files before anything is
               // written; the first missing name aborts the whole request with ArgumentException,
               // so no sound is stored from a request that names a missing file.
               var platformDataAdpater = new PlatformDataAdatper();
               foreach (var ringingSoundInfo in parameter.RingingSoundInfos)
               {
                  if (!platformDataAdpater.FileExists(userId, ringingSoundInfo.FileName, Controller.Model.FileEntryCategory.Music))
                  {
                     throw new ArgumentException("File not found: " + ringingSoundInfo.FileName);
                  }
               }
            }

            // The update descriptor is created here with list name, user and subscription, then
            // passed into PutRingingSounds; its RingingSound flag, checked afterwards, decides
            // whether clients are notified.
            UserClientDataUpdate updateParameters = new UserClientDataUpdate()
            {
               ListName = "default",
               UserId = userId,
               OriginatingSubscription = parameter.GetOriginatingSubscriptionId()
            };

            List<RingingSoundInfo> updatedRingingSoundInfos = new UserProfileDataAdapter().PutRingingSounds(userId, parameter.RingingSoundInfos, parameter.TotalNumberOfRingingSounds, updateParameters);

            if (updateParameters.ContainedClientDataUpdateTypes.HasFlag(UserClientDataUpdateType.RingingSound))
            {
               UserNotifyQueue.NotifyUserClientData(updateParameters);
            }

            return updatedRingingSoundInfos;
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("PutRingingSoundList", "Failed with " + e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

      /// <summary>
      /// Returns the hot keys of the named list together with the count the adapter reports through
      /// its out parameter. The invocation is reported under the label GetTabList.
      /// </summary>
      [SwaggerWcf.Attributes.SwaggerWcfTag("UserProfile")]
      [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
      public GetHotKeyListResult GetHotKeyList(string userIdString, string listName)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetTabList");

            CheckAccessRights(userIdString, out int userId, true);

            ClassTrace.TraceInfo("GetHotKeyList", $"UserID: {userId}");

            UserProfileDataAdapter.HotKeyListName hotKeyListName = ParseHotKeyListName(listName);

            List<HotKeyInfo> updatedHotKeys = new UserProfileDataAdapter().GetHotKeys(userId, hotKeyListName.ToString(), out var hotKeyCount);

            return new GetHotKeyListResult() { HotKeys = updatedHotKeys, HotKeyCount = hotKeyCount };
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("GetHotKeyList", "Failed with " + e.Message);

            var fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

      [SwaggerWcf.Attributes.SwaggerWcfTag("UserProfile")]
      [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
      public GetHotKeyListResult PutHotKeyList(string userIdString, string listName, PutHotKeyListParameters parameter)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "PutHotKeyList");

            CheckAccessRights(userIdString, out int userId, true);

            ClassTrace.TraceInfo("PutHotKeyList", $"UserID: {userId}");

            // The list name is validated against the hot key list names.
            var eListName = ParseHotKeyListName(listName);

            // The adapter reports through the out flag whether any hot key changed; only then are
            // the user's clients sent the updated list.
            List < HotKeyInfo > updatedHotKeys = new UserProfileDataAdapter().PutHotKeys(userId, eListName.ToString(), parameter.HotKeys, parameter.HotKeyCount, out var hotKeysUpdated);
            if (hotKeysUpdated)
            {
               UserNotifyQueue.NotifyUserClientData(new UserClientDataUpdate()
               {
                  ListName = eListName.ToString(),
                  HotKeys = updatedHotKeys,
                  UserId = userId,
                  OriginatingSubscription = parameter.GetOriginatingSubscriptionId(),
                  ContainedClientDataUpdateTypes = UserClientDataUpdateType.HotKeys
               });
            }

            // The returned count is the one the client sent, not a value read back from storage.
            return new GetHotKeyListResult() { HotKeyCount = parameter.HotKeyCount, HotKeys = updatedHotKeys };
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("PutHotKeyList", "Failed with " + e.Message);

            var fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

      /// <summary>
      /// Entries of the named list are converted with ToDto2 for the response.
      /// </summary>
      [SwaggerWcf.Attributes.SwaggerWcfTag("UserProfile")]
      [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
      public ICollection<NameKeyListEntryDto> GetNameKeyList(string userIdString, string listName)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetNameKeyList");

            CheckAccessRights(userIdString, out int userId, true);

            var eListName = ParseNameKeyListName(listName);

            ClassTrace.TraceInfo("GetNameKeyList", $"UserID: {userId} ListName: {eListName}");

            return new UserProfileDataAdapter().GetNameKeyList(userId, eListName).NameKeyListEntries.Select(x => x.ToDto2()).ToList();
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("GetNameKeyList", "Failed with " + e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

      /// <summary>
      /// Replaces a name key list and returns the resulting entries, either the replaced list or,
      /// when nothing was replaced, the list as stored.
      /// </summary>
      [SwaggerWcf.Attributes.SwaggerWcfTag("UserProfile")]
      [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
      public ICollection<NameKeyListEntryDto> PutNameKeyList(string userIdString, string listName, PutNameKeyParameters parameters)
        {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "PutNameKeyList");

            CheckAccessRights(userIdString, out int userId, true);

            var eListName = ParseNameKeyListName(listName);

            ClassTrace.TraceInfo("PutNameKeyList", $"UserID: {userId} ListName: {eListName}");

            var dataAdapter = new UserProfileDataAdapter();

            // Incoming DTOs are converted to models before the call, so a null NameKeys throws
            // inside Select and ends as a fault. On true, clients receive the new entries as info
            // DTOs and the caller receives them as ToDto2 DTOs.
            if (dataAdapter.ReplaceNameKeys(userId, eListName, parameters.NameKeys.Select(x => x.ToModel()).ToList(), parameters.TotalNumberOfNameKeys, out List<Controller.Model.NameKeyListEntry> updatedList, out var updated))
            {
               UserNotifyQueue.NotifyUserClientData(new UserClientDataUpdate()
               {
                  ListName = eListName.ToString(),
                  NameKeyListEntries = updatedList.Select(x => x.ToDtoInfo()).ToList(),
                  UserId = userId,
                  OriginatingSubscription = parameters.GetOriginatingSubscriptionId(),
                  ContainedClientDataUpdateTypes = UserClientDataUpdateType.NameKeyList
               });
               return updatedList.Select(x => x.ToDto2()).ToList();
            }
            // When nothing was replaced the stored list is read back, so the caller sees the
            // persisted state instead of its own request.
            return dataAdapter.GetNameKeyList(userId, eListName).NameKeyListEntries.Select(x => x.ToDto2()).ToList();
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("PutNameKeyList", "Failed with " + e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

      /// <summary>
      /// Reads the key/value pairs of the named list; admin access to other users is allowed.
      /// </summary>
      [SwaggerWcf.Attributes.SwaggerWcfTag("UserProfile")]
      [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
      public ICollection<KeyValuePairInfo> GetKeyValuePairs(string userIdString, string listName)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetKeyValuePairs");

            CheckAccessRights(userIdString, out int userId, true);

            var eListName = ParseKeyValueListName(listName);

            ClassTrace.TraceInfo("GetKeyValuePairs", $"UserID: {userId} ListName: {eListName}");

            return new UserProfileDataAdapter().GetClientKeyValuePairs(userId, eListName);
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("GetKeyValuePairs", "Failed with " + e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

      [SwaggerWcf.Attributes.SwaggerWcfTag("UserProfile")]
      [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
      public ICollection<KeyValuePairInfo> PutKeyValuePairs(string userIdString, string listName, PutKeyValueListParameters parameters)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "PutKeyValuePairs");

            CheckAccessRights(userIdString, out int userId, true);

            var eListName = ParseKeyValueListName(listName);

            ClassTrace.TraceInfo("PutKeyValuePairs", $"UserID: {userId} ListName: {eListName}");

            var dataAdapter = new UserProfileDataAdapter();

            // changeLog collects the change records the adapter reports through changeLog.Add.
            var changeLog = new RenviLix.ChangeManagement.Logging.ChangeLog();

            List<KeyValuePairInfo> updateList = dataAdapter.PutClientKeyValuePairs(userId, eListName, parameters.KeyValuePairs, changeLog.Add);
            // A non-empty returned list triggers notification; an empty one returns an empty list
            // with no notification. Subscribers to UserProfile and the user's clients receive the
            // returned pairs.
            if (updateList.Count > 0)
            {
               // notify all clients for this user
               ChangeManager.NotifyChanged(SubscriptionType.UserProfile, userId);
               UserNotifyQueue.NotifyUserClientData(new UserClientDataUpdate()
               {
                  ListName = eListName.ToString(),
                  KeyValuePairs = updateList,
                  UserId = userId,
                  OriginatingSubscription = parameters.GetOriginatingSubscriptionId(),
                  ContainedClientDataUpdateTypes = UserClientDataUpdateType.KeyValuePairs
               });
            }

            return updateList;
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("PutKeyValuePairs", "Failed with " + e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }
        #endregion

        /// <summary>
        /// Returns the web extension assignments of the user; admin access to other users is
        /// allowed.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public ICollection<WebExtensionUserAssignment> GetWebExtensionUserAssignments(string userIdString)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetWebExtensionUserAssignments");

            CheckAccessRights(userIdString, out int userId, true);

            ClassTrace.TraceInfo("GetWebExtensionUserAssignments", $"UserID: {userId}");

            var ret = new WebExtensionDataAdapter().GetWebExtensionUserAssignments(userId);

            return ret;
         }
         catch (Exception e)
         {
            ClassTrace.TraceError("GetWebExtensionUserAssignments", "Failed with " + e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

        [SwaggerWcf.Attributes.SwaggerWcfTag("User")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", description: null, example: null, isRegex: false, Required = true, DefaultValue = "bearer ")]
        public Stream GetWebExtensionContent(string userIdString, string webExtensionsIdString)
      {
         try
         {
            WebServices.WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetWebExtensionContent");

            CheckAccessRights(userIdString, out int userId, true);

            // TryParse is used so a non-numeric id becomes an SArgumentException with a readable
            // message instead of a FormatException.
            if (!int.TryParse(webExtensionsIdString, out var webExtensionsId))
            {
               throw new SArgumentException("webExtensionsId has to be numeric");
            }
            ClassTrace.TraceInfo("GetWebExtensionContent", $"UserID: {userId}, webExtensionId: {webExtensionsId}");

            var result = new WebExtensionDataAdapter().GetWebExtensionContent(userId, webExtensionsId);

            // Missing content is reported as UNEXPECTED_ERROR, not as a not-found status.
            if (result == null)
            {
               throw new UserDbException(UserDbException.Err.UNEXPECTED_ERROR, $"No content found for webExtensionId: {webExtensionsId} and userId: {userId}");
            }

            // The content is encoded as UTF-8 into a new MemoryStream, which starts at position 0.
            return new MemoryStream(Encoding.UTF8.GetBytes(result));
         }
         catch (Exception e)
         {
            // Errors are traced under the label GetWebExtensionUserAssignments.
            ClassTrace.TraceError("GetWebExtensionUserAssignments", "Failed with " + e.Message);

            WebApiFault fault = WebServices.WCFUtils.SDiagnostics.HandleException(e);

            throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
         }
      }

      /// <summary>
      /// Ensures that the voice message exists and that the current user may access it
      /// </summary>
      /// <param name="callId">The callId<see cref="int"/></param>
      private void EnsureCallId(int callId)
      {
         // Checks run against the caller's identity, not the route's userId: a missing owner
         // record raises UNEXPECTED_ERROR, a user-owned message must belong to the current user,
         // and a group-owned message requires membership in that group. The two checks are
         // independent, so a record with both ids must satisfy both, and a record with neither
         // passes.
         var voiceMessageOwner = new Controller.VoiceMessageDataAdapter().GetVoiceMessageOwner(callId);
         if (voiceMessageOwner == null)
         {
            throw new UserDbException(UserDbException.Err.UNEXPECTED_ERROR, $"No voice message with callId: {callId} found");
         }

         if (voiceMessageOwner.UserId.HasValue && voiceMessageOwner.UserId.Value != SWSSecurityManager.GetCurrentIpPbxUserID())
         {
            throw new UnauthorizedAccessException($"The current user has no access to VoiceMessage with '{callId}'");
         }

         if (voiceMessageOwner.GroupId.HasValue && !SWSSecurityManager.GetCurrentPrincipal().IsGroupMember(voiceMessageOwner.GroupId.Value))
         {
            throw new UnauthorizedAccessException($"The current user has no access to VoiceMessage with '{callId}'");
         }
      }
   }
}
