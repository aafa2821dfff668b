/*
 * Serves the instance-level REST operations as one WCF service object. Every method follows the
 * same steps: it records the invocation with SDiagnostics, checks the caller's roles, validates
 * its input, then passes the work to a data adapter, facade, broker or static manager. Any
 * exception, including a failed role check, is traced with its message and turned by
 * SDiagnostics.HandleException into a WebApiFault, which is thrown with that fault's HTTP status.
 * No per-call state is kept here: the fields are a trace source and static read-only role lists.
 * Static helpers parse the call detail record query strings and set the response content type as
 * they go; another converts stored credentials for the federation and presence sync reads.
 */
namespace RenviLix.RestServices
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.ServiceModel;
    using System.ServiceModel.Web;
    using IpPbx.Cloud.Configuration.Controller;
    using IpPbx.Cloud.RegistrationApi.Model.Licensing;
    using IpPbx.Cloud.RegistrationApi.Model.Model.Federation;
    using IpPbx.Configuration.Controller;
    using IpPbx.Configuration.Controller.Adapter;
    using IpPbx.Configuration.Controller.Info;
    using IpPbx.Configuration.Controller.Model;
    using IpPbx.Configuration.Model.Entities;
    using IpPbx.Configuration.Model.Info;
    using IpPbx.Configuration.Model.Parameters;
    using IpPbx.Web.Model;
    using IpPbx.Web.Model.Events;
    using IpPbxCDSSharedServiceLib.Interfaces.PresMgr.DataContracts;
    using RenviLix.ChangeManagement;
    using RenviLix.ChangeManagement.Logging;
    using RenviLix.RestServices.Interfaces;
    using RenviLix.Security;
    using RenviLix.Server;
    using RenviLix.Server.FileDataLocations;
    using RenviLix.Server.Licensing;
    using RenviLix.Server.Monitoring;
    using RenviLix.Server.PowerCloud;
    using RenviLix.Server.ProvisioningTasks;
    using RenviLix.Server.SyncManager;
    using RenviLix.Server.SystemPhones;
    using RenviLix.Server.UserSync;
    using RenviLix.Server.UserSync.Parameters;
    using RenviLix.WebServices;
    using RenviLix.WebServices.WCFUtils;
    using SWConfigDataLib.Datamanager;
    using SWConfigDataSharedLib.Exceptions;
    using SWConfigDataSharedLib.Tracing;
    using ProvisioningTasks = RenviLix.Server.ProvisioningTasks.ProvisioningTasks;

    /// <summary>
    /// The instance (platform) operations of the server: events of other instances, traces, call
    /// detail records, licence, cloud federation, presence publications and telemetry of the local
    /// services, identity federation, storage, trunk recordings and the service settings the local
    /// services read. One instance serves all calls concurrently.
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults = false, ConcurrencyMode = ConcurrencyMode.Multiple, InstanceContextMode = InstanceContextMode.Single, MaxItemsInObjectGraph = Int32.MaxValue)]
    [SwaggerWcf.Attributes.SwaggerWcf("/ippbx/client/v1.0/instance")]
    public class InstanceService : IInstanceService
    {
        /// <summary>
        /// Shared trace source of every operation. It is passed to SDiagnostics.OnWebMethodInvoked
        /// on entry and used for the error line in each catch block, so all entries of this service
        /// carry the same module and type.
        /// </summary>
        static STraceInfo ClassTrace = new STraceInfo(TraceModules.WSRESTService, typeof(InstanceService));

        /// <summary>Service credentials: the accounts of the services of the platform and of this server.</summary>
        private static readonly BuildInRoles[] ServiceRoles = { BuildInRoles.IpPbxServiceAccount };

        /// <summary>The roles of the call detail record operations of the server facade.</summary>
        private static readonly BuildInRoles[] CallDetailRecordRoles = { BuildInRoles.BuildInHelpdesk, BuildInRoles.BuildInAdministrator };

        /// <summary>The roles of the licence views of the admin facade.</summary>
        private static readonly BuildInRoles[] LicenseRoles = { BuildInRoles.NetPhone, BuildInRoles.ConferenceManager };

        /// <summary>The roles of the identity federation configuration of the admin facade.</summary>
        private static readonly BuildInRoles[] FederationRoles = { BuildInRoles.SuperAdmin, BuildInRoles.ConfigAdmin };

        /// <summary>The roles of the trunk recordings of the admin facade.</summary>
        private static readonly BuildInRoles[] TrunkRecordingRoles = { BuildInRoles.IPPBX_REST_TRUNK_RECORDING_FILE_ADMIN, BuildInRoles.Administrators };

        /// <summary>The service whose telemetry the presence sync configuration shows.</summary>
        private const string PresenceSyncServiceName = "MsTeamsPresenceSync";

        #region instance

        /// <summary>
        /// Accepts an event raised by another instance and passes it on with the caller's principal
        /// name. The role check runs before the null check, so a caller without the role gets the
        /// role failure even when the body is empty.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Instance")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public void PushEvent(InstanceEvent instanceEvent)
        {
            // The role check sits inside the try, so a failed check is mapped to a fault by the
            // same catch block as any other error.
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "PushEvent");
                // ServiceRoles lists only IpPbxServiceAccount. The same array guards every
                // operation in this class that is meant for the local services.
                SWSSecurityManager.AssertCallingPrincipalRole(ServiceRoles);

                if (instanceEvent == null)
                {
                    throw new ArgumentException("No instance event");
                }

                // The principal name is the second argument. It is read from the current call
                // context, not from the event body.
                Instance.PushInstanceEvent(instanceEvent, SWSSecurityManager.GetCurrentPrincipalName());
            }
            catch (Exception e)
            {
                // Only the exception's message is traced, not its stack. HandleException chooses
                // the fault and its HTTP status, and the WebFaultException carries that fault to
                // the client; these three steps end every operation of this class.
                ClassTrace.TraceError("PushEvent", "Failed with {0}", e.Message);
                WebApiFault fault = SDiagnostics.HandleException(e);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        /// <summary>
        /// Queues a removal for every device the data adapter lists as registered at the redirect
        /// service. The method returns once the actions are queued, not when the removals have run.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Instance")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public void OnDeleteInstance()
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "OnDeleteInstance");
                SWSSecurityManager.AssertCallingPrincipalRole(ServiceRoles);

                // Every device registered at the redirect service is removed there; the queue runs the removals.
                var adapter = new LorveniaDataAdapter();
                // Each MAC address is looked up again for its device record, and an address
                // without a record (null) is skipped rather than queued. If a lookup throws
                // midway, the actions already queued stay queued and the rest of the list is not
                // reached.
                foreach (string macAddress in adapter.GetDeviceMacAddressListOfVelvodexRpsRegisteredDevices())
                {
                    var device = adapter.GetUserLorveniaDevice(macAddress);
                    if (device != null)
                    {
                        OpnVpnProvisioning.EnqueueAction(new RemoveDeviceFromVelvodexRps(device));
                    }
                }
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("OnDeleteInstance", "Failed with {0}", e.Message);
                WebApiFault fault = SDiagnostics.HandleException(e);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        #endregion

        #region trace

        /// <summary>
        /// Lists the files of the trace folder for system or reseller administrators, optionally
        /// filtered by a file-name pattern. A null or empty pattern becomes "*", so every file is
        /// listed. Names are sorted ordinally and without regard to case, so "B.log" follows
        /// "a.log". GetFiles with a pattern alone searches only the folder itself, not its
        /// subfolders.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Instance")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public ICollection<TraceFileInfo> GetTraceFolderEntries(string searchPattern)
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetTraceFolderEntries");
                // Unlike the other operations, the trace operations check the principal through
                // ApiRoles instead of a role list.
                AssertSystemOrResellerAdmin();

                // GetTraceFolder throws EntryNotFound when no file listener exists, so the listing
                // then fails as a fault instead of returning an empty list. Each entry keeps only
                // the name, the length in bytes and the UTC time of the last write.
                return new DirectoryInfo(GetTraceFolder())
                    .GetFiles(string.IsNullOrEmpty(searchPattern) ? "*" : searchPattern)
                    .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(x => new TraceFileInfo { FileName = x.Name, Size = x.Length, LastWriteTimeUtc = x.LastWriteTimeUtc })
                    .ToList();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetTraceFolderEntries", "Failed with {0}", e.Message);
                WebApiFault fault = SDiagnostics.HandleException(e);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        /// <summary>
        /// Streams one trace file as a plain-text download. The headers are set before the stream
        /// is returned, because the body is written from the stream after this method ends, so the
        /// stream is not disposed here. Opening with FileShare.ReadWrite and Delete lets the trace
        /// writer keep writing while the download runs, and lets the file be deleted meanwhile.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Instance")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public Stream GetTraceFile(string filename)
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetTraceFile");
                AssertSystemOrResellerAdmin();

                // Only a file of the trace folder itself: no path parts.
                if (string.IsNullOrEmpty(filename) || Path.GetFileName(filename) != filename)
                {
                    // Path.GetFileName keeps only the last part of a path, so "logs\a.txt" becomes
                    // "a.txt", differs from the input and is rejected. A null or empty name is
                    // rejected by the same test.
                    throw new ArgumentException("Invalid trace file name");
                }

                // The name is joined to the folder found through the trace listener. A missing
                // file is reported as EntryNotFound instead of the FileNotFoundException that
                // opening it with FileMode.Open would raise.
                string path = Path.Combine(GetTraceFolder(), filename);
                if (!File.Exists(path))
                {
                    throw new UserDbException(UserDbException.Err.EntryNotFound, "Trace file not found");
                }

                // WebOperationContext.Current is null when the method runs outside a web
                // operation, as in a direct call. The stream is then returned without these
                // headers.
                var context = WebOperationContext.Current;
                if (context != null)
                {
                    context.OutgoingResponse.Headers["Content-Disposition"] = "attachment; filename=" + filename;
                    context.OutgoingResponse.ContentType = "text/plain";
                }

                // The current trace file is still being written.
                return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetTraceFile", "Failed with {0}", e.Message);
                WebApiFault fault = SDiagnostics.HandleException(e);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        /// <summary>
        /// Accepts the current principal if ApiRoles counts it as a server administrator or as a
        /// reseller administrator; either one is enough. Otherwise UnauthorizedAccessException is
        /// thrown, and the calling operation's catch block turns it into a fault. Only the two
        /// trace operations use this check.
        /// </summary>
        private static void AssertSystemOrResellerAdmin()
        {
            SPrincipal principal = SWSSecurityManager.GetCurrentPrincipal();
            if (!ApiRoles.IsServerAdmin(principal) && !ApiRoles.IsResellerAdmin(principal))
            {
                throw new UnauthorizedAccessException("System or reseller administration access rights required.");
            }
        }

        /// <summary>The folder of the file the trace is written to (the trace file listener).</summary>
        private static string GetTraceFolder()
        {
            // Walks the registered listeners in order and takes the first text writer listener
            // whose writer is a StreamWriter over a FileStream. Listeners that write to the
            // console or to other kinds of stream are passed over. FileStream.Name is the full
            // path, so its directory is the trace folder.
            foreach (TraceListener listener in Trace.Listeners)
            {
                if (listener is TextWriterTraceListener textListener && textListener.Writer is StreamWriter writer && writer.BaseStream is FileStream file)
                {
                    return Path.GetDirectoryName(file.Name);
                }
            }

            // No listener writes to a file: both trace operations pass this EntryNotFound on as
            // their fault.
            throw new UserDbException(UserDbException.Err.EntryNotFound, "No trace file is written");
        }

        #endregion

        #region CallDetailRecords

        /// <summary>
        /// Deletes the call detail records of one month for helpdesk or administrator callers and
        /// returns how many were deleted. The month arrives as year and month strings. GetMonth
        /// gives the first day of that month, and AddMonths(1) gives the first day of the next
        /// month as the other bound.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Instance")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public int DeleteCallDetailRecords(string year, string month)
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "DeleteCallDetailRecords");
                SWSSecurityManager.AssertCallingPrincipalRole(CallDetailRecordRoles);

                // GetMonth throws ArgumentException for a bad year or month before any data
                // adapter is created.
                DateTime start = GetMonth(year, month);
                int deleted = new CdrDataAdapter().DeleteCallDetailRecords(start.AddMonths(1), start);
                // The month is traced with the strings as received, next to the deleted count,
                // which is also the return value.
                ClassTrace.TraceInfo("DeleteCallDetailRecords", "{0}/{1}: {2} records deleted", year, month, deleted);
                return deleted;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("DeleteCallDetailRecords", "Failed with {0}", e.Message);
                WebApiFault fault = SDiagnostics.HandleException(e);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        /// <summary>
        /// Returns the call detail records of one month as a CSV or JSON stream. The month is
        /// parsed first, then the response type, and only then is the query run, so bad input never
        /// reaches the data adapter. GetResponseType also sets the content type of the response.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Instance")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public Stream QueryCallDetailRecords(string year, string month, string responseType = "csv", string formatVersion = "1")
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "QueryCallDetailRecords");
                SWSSecurityManager.AssertCallingPrincipalRole(CallDetailRecordRoles);

                DateTime start = GetMonth(year, month);
                ResponseType type = GetResponseType(responseType);
                // The callback lets the adapter report how many records it wrote, and the count is
                // traced with the month. The adapter calls it, not this method, so the trace line
                // appears whenever the adapter reports.
                return new CdrDataAdapter().GetCallDetailRecords(start, start.AddMonths(1), type, GetFormatVersion(formatVersion),
                    count => ClassTrace.TraceInfo("QueryCallDetailRecords", "{0}/{1}: {2} records downloaded", year, month, count));
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("QueryCallDetailRecords", "Failed with {0}", e.Message);
                WebApiFault fault = SDiagnostics.HandleException(e);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        /// <summary>
        /// Returns the records that follow a given call id, in the same formats as the monthly
        /// query. callId must be an integer string: null, text or a value beyond int range makes
        /// int.Parse throw, and the catch block turns that into a fault.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Instance")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public Stream QueryCallDetailRecordsSince(string callId, string responseType = "csv", string formatVersion = "1")
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "QueryCallDetailRecordsSince");
                SWSSecurityManager.AssertCallingPrincipalRole(CallDetailRecordRoles);

                ResponseType type = GetResponseType(responseType);
                return new CdrDataAdapter().GetCallDetailRecords(int.Parse(callId), type, GetFormatVersion(formatVersion),
                    count => ClassTrace.TraceInfo("QueryCallDetailRecordsSince", "since {0}: {1} records downloaded", callId, count));
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("QueryCallDetailRecordsSince", "Failed with {0}", e.Message);
                WebApiFault fault = SDiagnostics.HandleException(e);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        /// <summary>The first day of the month (local time, as the records' EntryDate).</summary>
        internal static DateTime GetMonth(string year, string month)
        {
            // Both parts must parse as integers, with the year from 1 to 9998 and the month from 1
            // to 12. The year cap keeps the callers' AddMonths(1) within DateTime's range: year
            // "9998" with month "12" plus one month lands in January of year 9999, which is still
            // valid. A year of "0" or a month of "13" is rejected here instead of failing inside
            // the DateTime constructor.
            if (!int.TryParse(year, out int y) || !int.TryParse(month, out int m) || y < 1 || y > 9998 || m < 1 || m > 12)
            {
                throw new ArgumentException($"Invalid month {year}/{month}");
            }

            return new DateTime(y, m, 1);
        }

        /// <summary>csv (the default when empty) or json; the file's content type follows it.</summary>
        internal static ResponseType GetResponseType(string responseType)
        {
            // Parsing ignores case, so "JSON" and "json" both match. Enum.TryParse also accepts
            // numeric strings such as "7" even when no member has that value; the IsDefined test
            // rejects those. A null or empty value falls back to Csv without parsing.
            ResponseType type;
            if (string.IsNullOrEmpty(responseType))
            {
                type = ResponseType.Csv;
            }
            else if (!Enum.TryParse(responseType, true, out type) || !Enum.IsDefined(typeof(ResponseType), type))
            {
                throw new ArgumentException("Invalid response type " + responseType);
            }

            // Setting the content type here is a side effect both query operations rely on, and
            // anything other than Json gets text/csv. It needs a current web operation; without
            // one, the type is returned and nothing is set.
            var context = WebOperationContext.Current;
            if (context != null)
            {
                context.OutgoingResponse.ContentType = type == ResponseType.Json ? "application/json" : "text/csv";
            }

            return type;
        }

        /// <summary>
        /// Null or empty gives format version 1, the same as the operations' default. Any other
        /// value must be an integer string: "2" gives 2, while "v2" makes int.Parse throw
        /// FormatException, which ends as a fault in the caller.
        /// </summary>
        private static int GetFormatVersion(string formatVersion)
        {
            return string.IsNullOrEmpty(formatVersion) ? 1 : int.Parse(formatVersion);
        }

        #endregion

        #region license

        /// <summary>
        /// Returns the licence usage list from the cloud licence broker to callers holding one of
        /// the LicenseRoles. Nothing is filtered here.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Instance")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public ICollection<Usage> GetLicenseUsageList()
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetLicenseUsageList");
                SWSSecurityManager.AssertCallingPrincipalRole(LicenseRoles);

                return CloudLicenseBroker.Get().GetUsageList();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetLicenseUsageList", "Failed with {0}", e.Message);
                WebApiFault fault = SDiagnostics.HandleException(e);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        /// <summary>
        /// Returns the licence information, optionally after reloading the licence document.
        /// updateLicense goes through bool.TryParse, so "true" in any letter case triggers the
        /// reload, while null, "1" or "yes" leave the loaded document as it is. The reload runs
        /// before the broker is asked, so the answer reflects the reloaded document.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Instance")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public LicenseInfoCollections GetLicenseInfo(string updateLicense)
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetLicenseInfo");
                SWSSecurityManager.AssertCallingPrincipalRole(LicenseRoles);

                // updateLicense=true fetches the licence document from the licence service first.
                if (bool.TryParse(updateLicense, out bool update) && update)
                {
                    LicenseManager.ReloadLicenseDocument();
                }

                return CloudLicenseBroker.Get().GetLicenseInfo();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetLicenseInfo", "Failed with {0}", e.Message);
                WebApiFault fault = SDiagnostics.HandleException(e);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        /// <summary>
        /// Returns the licence alerts from the same broker as the other licence reads, under the
        /// same role list.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Instance")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public List<LicenseAlertInfo> GetLicenseAlerts()
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetLicenseAlerts");
                SWSSecurityManager.AssertCallingPrincipalRole(LicenseRoles);

                return CloudLicenseBroker.Get().GetLicenseAlerts();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetLicenseAlerts", "Failed with {0}", e.Message);
                WebApiFault fault = SDiagnostics.HandleException(e);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        #endregion

        #region federation

        /// <summary>
        /// Reads the cloud federation configuration from RemoteStatus. Only SystemAdmin may call
        /// it, unlike the identity federation operations further down, which use FederationRoles.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Instance")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public FederationConfig GetFederationConfig()
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetFederationConfig");
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.SystemAdmin);

                return RemoteStatus.FederationConfig();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetFederationConfig", "Failed with {0}", e.Message);
                WebApiFault fault = SDiagnostics.HandleException(e);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        /// <summary>
        /// Stores a cloud federation configuration through the admin facade and returns what the
        /// facade returns. Only SystemAdmin may call it.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Instance")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public FederationConfig PutFederationConfig(FederationConfig config, bool useDevEnvironment = true)
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "PutFederationConfig");
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.SystemAdmin);
                ClassTrace.TraceInfo("PutFederationConfig", "dev: {0}", useDevEnvironment);

                // The admin facade activates the server (trusted relation) when needed and sends the
                // configuration to the licence service.
                return new CAdminFacadeImpl().PutFederationConfig(config);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("PutFederationConfig", "Failed with {0}", e.Message);
                WebApiFault fault = SDiagnostics.HandleException(e);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        #endregion

        #region presence

        /// <summary>
        /// Accepts a batch of presence publications from a service account and queues them for the
        /// sync manager, returning once they are queued. Each one becomes a registration-less
        /// publication whose IP address is the calling host.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Instance")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public void PostManyPresencePublications(LocalUserPresencePublication[] publications)
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "PostManyPresencePublications");
                // The caller's user name and host come from the current call. The host is stamped
                // on every publication below, so all publications of a batch share the poster's
                // address.
                SDiagnostics.GetWebMethodInfo(out string userName, out string userHost);
                SWSSecurityManager.AssertCallingPrincipalRole(ServiceRoles);

                // A null body becomes an empty batch. SystemHealth still counts it as zero
                // publications, and an action with an empty array is still queued.
                publications = publications ?? new LocalUserPresencePublication[0];
                // ToArray converts and copies the publications before queuing, so the queued
                // action holds its own objects rather than a lazy query over the request.
                // DeviceName is "PresenceSync" for publications that cannot modify the login
                // status and "RegLessDevice" otherwise. A PeriodInSeconds of 300 becomes a
                // validity of five minutes.
                SystemHealth.OnPostManyPresencePublications(publications.Length);

                // Queued for the sync manager, which hands them to the presence manager in one call.
                SyncManager.AddAction(new SyncManager.AddManyRegLessPresencePublicationsAction(publications.Select(publication => new TRegLessPublication
                {
                    UserId = publication.UserId,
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
                }).ToArray()));
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("PostManyPresencePublications", "Failed with {0}", e.Message);
                WebApiFault fault = SDiagnostics.HandleException(e);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        #endregion

        #region telemetry

        /// <summary>
        /// Records the telemetry a local service posts about itself, which
        /// SystemHealth.GetServiceTelemetry later looks up by service name. A null body and an
        /// empty name are both rejected, because ?. yields null for a null body and null fails the
        /// same test. GetIdentityFederationEndpointConfiguration looks up PresenceSyncServiceName,
        /// so that service must post under exactly that name to appear there.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Instance")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public void PostServiceTelemetry(ServiceTelemetry telemetry)
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "PostServiceTelemetry");
                SWSSecurityManager.AssertCallingPrincipalRole(ServiceRoles);

                if (string.IsNullOrEmpty(telemetry?.ServiceName))
                {
                    throw new ArgumentException("No service name");
                }

                SystemHealth.OnServiceTelemetryReceived(telemetry);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("PostServiceTelemetry", "Failed with {0}", e.Message);
                WebApiFault fault = SDiagnostics.HandleException(e);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        #endregion

        #region FederationIdentity

        /// <summary>
        /// Stores an identity federation endpoint configuration for callers holding a
        /// FederationRoles role. All the work happens in the admin facade.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Instance")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public void PutIdentityFederationEndpointConfiguration(FederationEndpointConfiguration config)
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "PutIdentityFederationEndpointConfiguration");
                SWSSecurityManager.AssertCallingPrincipalRole(FederationRoles);

                // The admin facade stores it, restarts the import and tells the presence sync service.
                new CAdminFacadeImpl().PutIdentityFederationEndpointConfiguration(config);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("PutIdentityFederationEndpointConfiguration", "Failed with {0}", e.Message);
                WebApiFault fault = SDiagnostics.HandleException(e);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        /// <summary>
        /// Builds the view of one federation endpoint from three sources read at call time. They
        /// are the stored configuration, the combined credentials status of the identity importer,
        /// and the telemetry SystemHealth holds for the presence sync service.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Instance")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public FederationEndpointConfiguration GetIdentityFederationEndpointConfiguration(FederationEndpointType type)
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetIdentityFederationEndpointConfiguration");
                SWSSecurityManager.AssertCallingPrincipalRole(FederationRoles);

                return new FederationDataAdapter().GetFederationConfiguration(type, FederatedIdentityImporter.GetCombinedCredentialsStatus(), SystemHealth.GetServiceTelemetry(PresenceSyncServiceName));
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetIdentityFederationEndpointConfiguration", "Failed with {0}", e.Message);
                WebApiFault fault = SDiagnostics.HandleException(e);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        /// <summary>
        /// Gives a service account the stored endpoint together with its service credentials, with
        /// the password decrypted by ToCredentialsConfiguration. A missing endpoint is reported as
        /// EntryNotFound. An endpoint without stored credentials is returned with
        /// ServiceCredentials null.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Instance")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public CredentialsConfigurationEndpointInfo GetIdentityFederationEndpointCredentials(FederationEndpointType type)
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetIdentityFederationEndpointCredentials");
                SWSSecurityManager.AssertCallingPrincipalRole(ServiceRoles);

                var endpoint = new FederationDataAdapter().GetFederationEndpoint(type, out var credentials, out _);
                if (endpoint == null)
                {
                    throw new UserDbException(UserDbException.Err.EntryNotFound, $"No federation endpoint {type}");
                }

                return new CredentialsConfigurationEndpointInfo
                {
                    EndpointType = endpoint.EndpointType,
                    ApplicationId = endpoint.ApplicationId,
                    DomainId = endpoint.DomainId,
                    ServiceCredentials = ToCredentialsConfiguration(credentials)
                };
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetIdentityFederationEndpointCredentials", "Failed with {0}", e.Message);
                WebApiFault fault = SDiagnostics.HandleException(e);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        /// <summary>
        /// Resets the federated identity importer and then starts a new import, recording both
        /// steps under the caller's name. Reset runs to completion before StartImport is called.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Instance")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public void PostReset(ResetParameters resetParameters)
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "PostReset");
                SWSSecurityManager.AssertCallingPrincipalRole(FederationRoles);

                string actor = SWSSecurityManager.GetCurrentPrincipalName();
                // A missing body or a null Clear passes false.
                FederatedIdentityImporter.Reset(actor, resetParameters?.Clear ?? false, false);
                FederatedIdentityImporter.StartImport(actor);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("PostReset", "Failed with {0}", e.Message);
                WebApiFault fault = SDiagnostics.HandleException(e);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        /// <summary>
        /// Returns the identities the federated identity importer currently holds.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Instance")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public UserListFromFederationIdProvider GetUserListFromFederationIdProvider(UserFromFederationIdProviderQueryParameters parameters)
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetUserListFromFederationIdProvider");
                SWSSecurityManager.AssertCallingPrincipalRole(FederationRoles);

                return FederatedIdentityImporter.GetFederationIdentities();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetUserListFromFederationIdProvider", "Failed with {0}", e.Message);
                WebApiFault fault = SDiagnostics.HandleException(e);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        /// <summary>
        /// Removes the user linked to the federated identity given by its oid. Returns false when
        /// the importer maps the oid to no user (id 0), and true after OnDeleteUser has run for the
        /// mapped user.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Instance")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public bool DeleteFederatedIdentity(string oid)
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "DeleteFederatedIdentity");
                SWSSecurityManager.AssertCallingPrincipalRole(FederationRoles);

                // An identity assigned to no user has nothing to remove.
                int userId = FederatedIdentityImporter.GetUserId(oid);
                if (userId == 0)
                {
                    return false;
                }

                FederatedIdentityImporter.OnDeleteUser(userId);
                return true;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("DeleteFederatedIdentity", "Failed with {0}", e.Message);
                WebApiFault fault = SDiagnostics.HandleException(e);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        [SwaggerWcf.Attributes.SwaggerWcfTag("Instance")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public bool StartSyncFederatedUsers()
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "StartSyncFederatedUsers");
                SWSSecurityManager.AssertCallingPrincipalRole(FederationRoles);

                // Only an enabled endpoint with service credentials has a directory to read.
                if (FederatedIdentityImporter.MsGraphApi == null)
                {
                    return false;
                }

                // Returning true means only that StartImport, called under the caller's name,
                // returned without throwing.
                FederatedIdentityImporter.StartImport(SWSSecurityManager.GetCurrentPrincipalName());
                return true;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("StartSyncFederatedUsers", "Failed with {0}", e.Message);
                WebApiFault fault = SDiagnostics.HandleException(e);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        /// <summary>
        /// Reads the S3 configuration through the admin facade. Read scope is enough here, whereas
        /// PutS3Configuration needs the write scope.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Instance")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public S3ConfigurationInfo GetS3Configuration()
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetS3Configuration");
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IpPbxAdminScopeReadAccess);

                return new CAdminFacadeImpl().GetS3Configuration();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetS3Configuration", "Failed with {0}", e.Message);
                WebApiFault fault = SDiagnostics.HandleException(e);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        /// <summary>
        /// Stores an S3 configuration for write-scope callers and returns the configuration info
        /// the facade hands back.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Instance")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public S3ConfigurationInfo PutS3Configuration(S3Configuration configuration)
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "PutS3Configuration");
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IpPbxAdminScopeWriteAccess);

                // The admin facade stores it and makes the storages read their configuration again.
                return new CAdminFacadeImpl().PutS3Configuration(configuration);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("PutS3Configuration", "Failed with {0}", e.Message);
                WebApiFault fault = SDiagnostics.HandleException(e);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        /// <summary>
        /// Stores the file data location configuration and returns the working configuration built
        /// afterwards. The write comes first, so the Get that follows Reset builds from the newly
        /// stored values. The returned mapping is the working one, which can differ from the one
        /// that was sent.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Instance")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public FileDataLocationConfiguration PutFileDataLocationConfiguration(FileDataLocationConfiguration configuration)
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "PutFileDataLocationConfiguration");
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IpPbxAdminScopeWriteAccess);

                // As the PutFileDataLocationConfiguration instance event does: stored, then the
                // category mapping and the movement interval start anew.
                new FileDataAdapter().WriteFileDataLocationConfiguration(configuration);
                FileDataLocationFactory.Reset();
                FileUploadManager.ResetMovementInterval();

                return FileDataLocationFactory.Get().GetWorkingConfiguration();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("PutFileDataLocationConfiguration", "Failed with {0}", e.Message);
                WebApiFault fault = SDiagnostics.HandleException(e);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        /// <summary>
        /// Read-scope counterpart of the put above; it returns the same working configuration
        /// without storing anything.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Instance")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public FileDataLocationConfiguration GetFileDataLocationConfiguration()
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetFileDataLocationConfiguration");
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IpPbxAdminScopeReadAccess);

                // The mapping in use, which differs from the stored one while S3 is unreachable.
                return FileDataLocationFactory.Get().GetWorkingConfiguration();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetFileDataLocationConfiguration", "Failed with {0}", e.Message);
                WebApiFault fault = SDiagnostics.HandleException(e);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        /// <summary>
        /// Returns the trunk recordings matching the query, passed to the adapter unchanged,
        /// together with the total count the adapter reports through its out parameter.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Instance")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public TrunkRecordingsViewResponse GetTrunkRecordingView(TrunkRecordingQueryParameters parameters)
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetTrunkRecordingView");
                SWSSecurityManager.AssertCallingPrincipalRole(TrunkRecordingRoles);

                var entries = new TrunkRecordingDataAdapter().GetTrunkRecordingView(parameters, out int totalCount);
                return new TrunkRecordingsViewResponse { Entries = entries, TotalCount = totalCount };
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetTrunkRecordingView", "Failed with {0}", e.Message);
                WebApiFault fault = SDiagnostics.HandleException(e);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        /// <summary>
        /// Lists the trunk names the recording adapter knows, for the same roles as the recording
        /// view.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Instance")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public ICollection<string> GetTrunkNames()
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetTrunkNames");
                SWSSecurityManager.AssertCallingPrincipalRole(TrunkRecordingRoles);

                return new TrunkRecordingDataAdapter().GetTrunkNames();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetTrunkNames", "Failed with {0}", e.Message);
                WebApiFault fault = SDiagnostics.HandleException(e);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        /// <summary>
        /// Sets the password of the generic service user on behalf of a service account. An empty
        /// password is rejected. When no user has the short name, false is returned and nothing
        /// changes. Otherwise the credentials are written, then the collected change log, and then
        /// the user's token references are deleted, in that order.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Instance")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public bool SetGenericServiceUserPassword(string password)
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "SetGenericServiceUserPassword");
                SWSSecurityManager.AssertCallingPrincipalRole(ServiceRoles);

                if (string.IsNullOrEmpty(password))
                {
                    throw new ArgumentException("No password");
                }

                // The generic service user (short name genSrv) logs in with its name.
                var userDa = new UserDataAdapter();
                // GetUserIdByShortname yields 0 when no user has that short name; the check below
                // then returns false instead of throwing.
                int userId = userDa.GetUserIdByShortname("genSrv");
                if (userId == 0)
                {
                    return false;
                }

                // The user's current name is passed as the login alongside the new password.
                string login = userDa.GetUserName(userId);
                // The callback collects each change the credential update reports into this log,
                // which is written only after SetUserCredentials returns. If the update throws,
                // the log is not written and the tokens are not deleted.
                var log = new ChangeLog();
                // As for the other service users: no forced change or expiry, and the tokens issued
                // with the old password are dropped.
                new LoginDataAdapter().SetUserCredentials(userId, login, password, false, info => log.Add(info));
                log.WriteChangeLog();
                new SecurityDataAdapter().DeleteUserTokenReference(userId);
                return true;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("SetGenericServiceUserPassword", "Failed with {0}", e.Message);
                WebApiFault fault = SDiagnostics.HandleException(e);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        /// <summary>
        /// Starts the change management housekeeping for a service account. Returns true whenever
        /// StartHouseKeeping returns without throwing.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Instance")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public bool ChangeManagementHouseKeeping()
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "ChangeManagementHouseKeeping");
                SWSSecurityManager.AssertCallingPrincipalRole(ServiceRoles);

                ChangeManager.StartHouseKeeping();
                return true;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("ChangeManagementHouseKeeping", "Failed with {0}", e.Message);
                WebApiFault fault = SDiagnostics.HandleException(e);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        /// <summary>
        /// Gives the presence sync service its configuration. That is the stored PresenceSyncApi
        /// endpoint with decrypted credentials, or a disabled default when none is stored.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Instance")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public PresenceSyncServiceConfiguration GetPresenceSyncServiceConfiguration()
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetPresenceSyncServiceConfiguration");
                SWSSecurityManager.AssertCallingPrincipalRole(ServiceRoles);

                var config = new FederationDataAdapter().GetFederationEndpoint(FederationEndpointType.PresenceSyncApi, out var credentials, out _);
                // In the default only EndpointType, Enabled and PresenceSyncMode are set.
                // ApplicationId, DomainId, MetadataDocument, GraphApiUrl and the credentials keep
                // their default values.
                if (config == null)
                {
                    // Not configured: the service stays off.
                    return new PresenceSyncServiceConfiguration { EndpointType = FederationEndpointType.PresenceSyncApi, Enabled = false, PresenceSyncMode = PresenceStatusSyncMode.Disabled };
                }

                // The same configuration the endpoint's change pushes, with the stored credentials.
                return new PresenceSyncServiceConfiguration
                {
                    ApplicationId = config.ApplicationId,
                    DomainId = config.DomainId,
                    MetadataDocument = config.MetadataDocument,
                    GraphApiUrl = config.GraphApiUrl,
                    PresenceSyncMode = config.PresenceSyncMode,
                    ServiceCredentials = ToCredentialsConfiguration(credentials),
                    EndpointType = config.EndpointType,
                    Enabled = config.Enabled
                };
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetPresenceSyncServiceConfiguration", "Failed with {0}", e.Message);
                WebApiFault fault = SDiagnostics.HandleException(e);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        /// <summary>Stored service credentials with the password decrypted; null when none are stored.</summary>
        private static CredentialsConfiguration ToCredentialsConfiguration(IpPbx.Configuration.Controller.Model.Credentials credentials)
        {
            // Used by both the endpoint credentials read and the presence sync read. The password
            // is decrypted with the default encryption certificate, and the other fields are
            // copied as stored.
            if (credentials == null)
            {
                return null;
            }

            return new CredentialsConfiguration
            {
                CredentialType = credentials.CredentialType,
                CertificateData = credentials.AuthenticationCertificateData,
                Password = credentials.GetPassword(EncryptionCertificateProvider.GetDefault()),
                Username = credentials.UserName
            };
        }

        /// <summary>
        /// The appointments of a user (as the calendar sync stored them), the caller's own or, for a
        /// web administrator, any user's.
        /// </summary>
        public List<UserAppointment> GetUserAppointments(string userId)
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetUserAppointments");
                // CheckAccessRights checks the caller against the requested user and yields the
                // numeric id that the query uses.
                UserService.CheckAccessRights(userId, out int id, true);

                // Only the first of the values the adapter returns is used. A null result or a
                // result with no values gives an empty list, never null.
                return new UserPresenceDataAdapter().GetUserAppointments(id)?.Values.FirstOrDefault() ?? new List<UserAppointment>();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetUserAppointments", "Failed with {0}", e.Message);
                WebApiFault fault = SDiagnostics.HandleException(e);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        /// <summary>
        /// Tells an application super user whether the redirect service can be used, as the phone
        /// facade answers.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Instance")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public bool CheckVelvodexRps()
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "CheckVelvodexRps");
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ApplicationSuperUser);

                // The redirect service is for the server types the phone facade allows it for.
                return new CLorveniaFacadeImpl().CanUseRps();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("CheckVelvodexRps", "Failed with {0}", e.Message);
                WebApiFault fault = SDiagnostics.HandleException(e);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        /// <summary>
        /// Returns the mail server settings to a service account. ToMailSettings decrypts the
        /// password with the default encryption certificate. A missing mail server is reported as
        /// EntryNotFound, not as an empty result.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Instance")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public MailSettings GetMailSettings()
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetMailSettings");
                SWSSecurityManager.AssertCallingPrincipalRole(ServiceRoles);

                var mailServer = new PlatformDataAdatper().GetMailServer();
                if (mailServer == null)
                {
                    throw new UserDbException(UserDbException.Err.EntryNotFound, "No mail server configuration");
                }

                // The settings the mail service gets with the mail settings push, password included.
                return CAdminFacadeImpl.ToMailSettings(mailServer, EncryptionCertificateProvider.GetDefault());
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetMailSettings", "Failed with {0}", e.Message);
                WebApiFault fault = SDiagnostics.HandleException(e);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        /// <summary>
        /// Stores a persistent script variable and returns what the scripting adapter returns. Only
        /// ServerApp callers are accepted.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Instance")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public PersistentScriptVariable PutPersistentScriptVariable(PersistentScriptVariable variable)
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "PutPersistentScriptVariable");
                // The same role as the script variables of the server facade.
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ServerApp);

                return new ScriptingDataAdapter().PutPersistentScriptVariable(variable);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("PutPersistentScriptVariable", "Failed with {0}", e.Message);
                WebApiFault fault = SDiagnostics.HandleException(e);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        /// <summary>
        /// Reads one persistent script variable by the given query parameters, under the same
        /// ServerApp role as the put.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Instance")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public PersistentScriptVariable QueryPersistentScriptVariable(PersistentScriptVariableQueryParameters variable)
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "QueryPersistentScriptVariable");
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ServerApp);

                return new ScriptingDataAdapter().GetPersistentScriptVariable(variable);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("QueryPersistentScriptVariable", "Failed with {0}", e.Message);
                WebApiFault fault = SDiagnostics.HandleException(e);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        #region ests

        /// <summary>
        /// Triggers one provisioning task cycle for a service account. Returns true once
        /// ProcessTasks has returned.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Instance")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public bool CircleProvTasks()
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "CircleProvTasks");
                SWSSecurityManager.AssertCallingPrincipalRole(ServiceRoles);

                // One run of the provisioning task cycle now, in the background.
                ProvisioningTasks.Instance.ProcessTasks();
                return true;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("CircleProvTasks", "Failed with {0}", e.Message);
                WebApiFault fault = SDiagnostics.HandleException(e);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        /// <summary>
        /// Adds, for a service account, the task that a changed day one configuration adds. Returns
        /// true once that call returns.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Instance")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public bool PostDayOneTask()
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "PostDayOneTask");
                SWSSecurityManager.AssertCallingPrincipalRole(ServiceRoles);

                // The task a changed day one configuration adds (creation of the MS Teams trunk).
                PortProvisioningTasks.OnAudioCodesDayOneConfigChanged();
                return true;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("PostDayOneTask", "Failed with {0}", e.Message);
                WebApiFault fault = SDiagnostics.HandleException(e);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        /// <summary>
        /// Adds, for a service account, the task that a removed day one configuration adds. Returns
        /// true once that call returns.
        /// </summary>
        [SwaggerWcf.Attributes.SwaggerWcfTag("Instance")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public bool DeleteTeamsTrunk()
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "DeleteTeamsTrunk");
                SWSSecurityManager.AssertCallingPrincipalRole(ServiceRoles);

                // The task a removed day one configuration adds (removal of the customer and the trunk).
                PortProvisioningTasks.OnAudioCodesDayOneConfigRemoved();
                return true;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("DeleteTeamsTrunk", "Failed with {0}", e.Message);
                WebApiFault fault = SDiagnostics.HandleException(e);
                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        #endregion

        #endregion
    }
}
