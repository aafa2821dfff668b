/*
 * Serves the REST endpoints that provisioned phones call: provisioning-file download, device
 * status reports, and reading, marking and deleting call-journal entries. Every public operation
 * traces itself, relies on the current principal being a MAC-address principal, and turns any
 * failure into a WebFaultException that carries a WebApiFault. The call-journal operations first
 * pass through Validate, which resolves the calling device and the target device and returns the
 * user id whose journal may be touched. Journal changes are handed to CallEntryManager as action
 * objects rather than written here. The service is one shared instance serving concurrent
 * requests, and its only state is the static trace source.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model.Entities;
using IpPbx.LORVENIA.Provisioning.Model;
using IpPbx.Web.Model;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Tracing;
using RenviLix.Async;
using RenviLix.Caching;
using RenviLix.RestServices.Interfaces;
using RenviLix.Security;
using RenviLix.Server.SystemPhones;
using WCFUtils = RenviLix.WebServices.WCFUtils;
using SwaggerWcf.Attributes;

namespace RenviLix.RestServices
{
    /// <summary>
    /// A single instance with Multiple concurrency means every request runs on the same object in
    /// parallel, so any instance field added here would be shared across concurrent calls.
    /// </summary>
    [System.ServiceModel.ServiceBehavior(
         IncludeExceptionDetailInFaults = false,
         MaxItemsInObjectGraph = 2147483647,
         InstanceContextMode = System.ServiceModel.InstanceContextMode.Single,
         ConcurrencyMode = System.ServiceModel.ConcurrencyMode.Multiple)]
    [SwaggerWcfAttribute("/ippbx/client/v1.0/device")]
    public class ProvisioningService : IProvisioningService, IProvisioningServiceDeprecated
    {
        /// <summary>
        /// Shared trace source for all operations and helpers; GetVendorDeviceContext also wraps it
        /// in a VendorLogger for the vendor lookup.
        /// </summary>
        private static readonly STraceInfo ClassTrace =
            new STraceInfo(TraceModules.tmWebservices, typeof(ProvisioningService));

        [System.ServiceModel.OperationBehavior(Impersonation = System.ServiceModel.ImpersonationOption.NotAllowed)]
        [SwaggerWcfTag("LORVENIA Provisioning")]
        [SwaggerWcfHeader("X-User-Agent", DefaultValue = "Yealink SIP-T41S 66.84.133.1 00:15:65:c0:db:6e", Required = true)]
        public Stream GetProvisioningFileNoExtension(string filename)
        {
            // Null becomes empty because Path.GetExtension(null) returns null, and ext.Length
            // below would then throw.
            filename = filename ?? string.Empty;
            string ext = Path.GetExtension(filename);
            // Cuts the extension off the name, e.g. "a.b.cfg" gives ext ".cfg" and filename "a.b";
            // with no extension ext is empty and the name is left whole.
            filename = filename.Substring(0, filename.Length - ext.Length);
            // Removes the leading dot, so ".cfg" is passed on as "cfg", the same form
            // GetProvisioningFile receives when the route supplies the extension separately.
            ext = ext.Trim(new[] { '.' });

            return GetProvisioningFile(filename, ext);
        }

        [System.ServiceModel.OperationBehavior(Impersonation = System.ServiceModel.ImpersonationOption.NotAllowed)]
        [SwaggerWcfTag("LORVENIA Provisioning")]
        [SwaggerWcfHeader("X-User-Agent", DefaultValue = "Yealink SIP-T41S 66.84.133.1 00:15:65:c0:db:6e", Required = true)]
        public Stream GetProvisioningFile(string filename, string ext)
        {
            // From here the order is fixed: context check, query parameters, principal (401 if
            // absent), certificate request, vendor lookup by user agent, then file generation.
            filename = filename ?? string.Empty;

            try
            {
                WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetProvisioningFile");
                ClassTrace.TraceVerbose("GetProvisioningFile", string.Concat("filename: ", filename, ", ext: ", ext));

                // WebOperationContext.Current is null outside an HTTP web request, and the rest of
                // the method needs its request headers and query string.
                var context = System.ServiceModel.Web.WebOperationContext.Current;
                if (context == null)
                {
                    ClassTrace.TraceWarning("GetProvisioningFile", "No web operation context found!");
                    var webApiFault = WCFUtils.SDiagnostics.CreateWebApiFault(HttpStatusCode.NotFound,
                                                                              "GetProvisioningFile: No web operation context found!");
                    throw new System.ServiceModel.Web.WebFaultException<WebApiFault>(webApiFault, webApiFault.HttpStatusCode);
                }

                // All query-string values are collected once and passed both to the certificate
                // lookup and to the vendor lookup.
                var parameters = GetRequestParameters(context);

                // Throws a 401 fault before any file content is looked up when the caller is not a
                // MAC-address principal.
                var lorveniaPrincipal = GetLorveniaPrincipal();
                // A non-null stream means the request was answered as a certificate, and it is
                // returned without any vendor lookup.
                var certificateStream = ProvisioningCertificates.GetRequestedCertificate(filename, ext, lorveniaPrincipal, parameters);
                if (certificateStream != null)
                {
                    return certificateStream;
                }

                // The User-Agent header is what lets the vendor packages recognise the device
                // model, so the same filename can produce different content per vendor.
                var userAgent = context.IncomingRequest.UserAgent;
                var deviceContext = GetVendorDeviceContext(userAgent, filename, ext, parameters);

                if (deviceContext == null)
                {
                    ClassTrace.TraceWarning("GetProvisioningFile", "No device context found!");
                    var webApiFault = WCFUtils.SDiagnostics.CreateWebApiFault(HttpStatusCode.NotFound,
                                                                              "GetProvisioningFile: No device context found!");
                    throw new System.ServiceModel.Web.WebFaultException<WebApiFault>(webApiFault, webApiFault.HttpStatusCode);
                }

                // ProvisioningBase receives both the matched device context and the principal, and
                // it writes its file using the live web context.
                IProvisioningBase provisioning = new ProvisioningBase(deviceContext, lorveniaPrincipal);
                var result = provisioning.GetProvisioningFile(context);

                return result;
            }
            catch (System.ServiceModel.Web.WebFaultException<WebApiFault>)
            {
                // Faults that were already built are rethrown untouched so that their specific
                // status code (404, 401 and so on) reaches the client instead of being remapped
                // below.
                throw;
            }
            catch (Exception e)
            {
                // Any other exception is logged and mapped to a fault and HTTP status by
                // HandleException.
                ClassTrace.TraceError("GetProvisioningFile", "Failed with {0}", e.Message);
                var webApiFault = WCFUtils.SDiagnostics.HandleException(e);
                throw new System.ServiceModel.Web.WebFaultException<WebApiFault>(webApiFault, webApiFault.HttpStatusCode);
            }
        }

        [System.ServiceModel.OperationBehavior(Impersonation = System.ServiceModel.ImpersonationOption.NotAllowed)]
        [SwaggerWcfTag("LORVENIA StatusInfo")]
        [SwaggerWcfHeader("X-User-Agent", DefaultValue = "Ascom-IPBS2/1.0.0 (00-15-65-c0-db-6e)", Required = true)]
        public void SetStatus(string deviceId, LorveniaDeviceStatus statusInfos)
        {
            try
            {
                if (statusInfos == null)
                {
                    var webApiFault = WCFUtils.SDiagnostics.CreateWebApiFault(HttpStatusCode.MethodNotAllowed,
                                                                              "SetStatus: StatusInfo not defined!");
                    throw new System.ServiceModel.Web.WebFaultException<WebApiFault>(webApiFault, webApiFault.HttpStatusCode);
                }

                if (string.IsNullOrWhiteSpace(statusInfos.VendorName)
                    || string.IsNullOrWhiteSpace(statusInfos.ModelName)
                    || string.IsNullOrWhiteSpace(statusInfos.FirmwareVersion))
                {
                    var webApiFault = WCFUtils.SDiagnostics.CreateWebApiFault(HttpStatusCode.MethodNotAllowed,
                                                                              "SetStatus: Parameter missing!");
                    throw new System.ServiceModel.Web.WebFaultException<WebApiFault>(webApiFault, webApiFault.HttpStatusCode);
                }

                // Matching uses string.Equals, so ModelName must equal DeviceTypeId exactly
                // (case-sensitive, ordinal), and VendorName must equal VendorId in the same way.
                var vendorInfo = Provisioning.GetAllGenericVendorDeviceInfos().FirstOrDefault(x => x.DeviceTypeId.Equals(statusInfos.ModelName) && x.VendorId.Equals(statusInfos.VendorName));
                if (vendorInfo == null)
                {
                    var webApiFault = WCFUtils.SDiagnostics.CreateWebApiFault(HttpStatusCode.Forbidden,
                                                                              "SetStatus: Device not found in any vendor package!");
                    throw new System.ServiceModel.Web.WebFaultException<WebApiFault>(webApiFault, webApiFault.HttpStatusCode);
                }

                int userId;
                // Called for its checks; it throws unless the authenticated device may act for
                // deviceId.
                Validate(deviceId, out userId);

                var lorveniaDataAdapter = new LorveniaDataAdapter();
                // Uses the same deviceId lookup as Validate, so a device that passed validation is
                // found here too.
                var phoneDevice = lorveniaDataAdapter.GetUserLorveniaDevice(deviceId);
                if (phoneDevice == null || phoneDevice.DectSystemId == null)
                {
                    var webApiFault = WCFUtils.SDiagnostics.CreateWebApiFault(HttpStatusCode.Forbidden,
                                                                              "SetStatus: Device not part of a DECT system!");
                    throw new System.ServiceModel.Web.WebFaultException<WebApiFault>(webApiFault, webApiFault.HttpStatusCode);
                }

                //Update firmware information
                phoneDevice.CurrentFirmwareVersion = statusInfos.FirmwareVersion;
                // An empty PhoneID marks a device that has never reported, so the model and
                // vendor-package defaults are copied only on the first report; later reports
                // change only the firmware version.
                if (string.IsNullOrWhiteSpace(phoneDevice.PhoneID))
                {
                    phoneDevice.PhoneID = statusInfos.ModelName;
                    //Update device information

                    phoneDevice.CheckFirmwareOnRegister = vendorInfo.CheckFirmwareOnRegister;
                    phoneDevice.ProvisioningEvent = vendorInfo.ProvisioningEvent;
                    phoneDevice.MaxNumberOfKeyModules = vendorInfo.MaxKeyModuleCount;
                    phoneDevice.SupportedKeyModules = vendorInfo.SupportedKeyModules;
                }

                // The firmware update is saved on every successful call, whether or not the
                // first-report block ran.
                lorveniaDataAdapter.PutPhoneDevice(phoneDevice);
            }
            catch (System.ServiceModel.Web.WebFaultException<WebApiFault>)
            {
                throw;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("SetStatus", "Failed with {0}", e.Message);
                var webApiFault = WCFUtils.SDiagnostics.HandleException(e);
                throw new System.ServiceModel.Web.WebFaultException<WebApiFault>(webApiFault, webApiFault.HttpStatusCode);
            }
        }

        [System.ServiceModel.OperationBehavior(Impersonation = System.ServiceModel.ImpersonationOption.NotAllowed)]
        [SwaggerWcfTag("LORVENIA CallJournal")]
        [SwaggerWcfHeader("X-User-Agent", DefaultValue = "Yealink SIP-T41S 66.84.133.1 00:15:65:c0:db:6e", Required = true)]
        public Stream GetAllCalls(string deviceId, string setAllViewed, string mostRecent)
        {
            try
            {
                WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetCalls");

                int userId;
                // The resolved userId may belong to a handset rather than to the calling device
                // when a master base asks on its behalf (see Validate).
                Validate(deviceId, out userId);

                var manager = new DMPhoneCalls();
                var dataset = new DataSetPhoneCalls();
                manager.fillDataSetPhoneCallsByUserID(dataset, userId);

                var redial = new DMUser();
                var redialDataSet = new DataSetUser();
                // Redial items are a separate source from the call list and become the outgoing
                // entries of the journal.
                redial.fillDataSetWithRedialItems(ref redialDataSet, userId);

                ClassTrace.TraceVerbose("GetAllCalls", "loaded");

                var userInfo = new UserDataAdapter().GetUserInfoByUserId(userId);
                // The location's time zone id is used for all displayed start times.
                var location = new LocationDataAdapter().GetLocation(userInfo.LocationId);

                // UTC is kept if the location's zone id is unknown to the system; the error is
                // traced and the request carries on rather than failing.
                var timeZoneInfo = TimeZoneInfo.Utc;
                try
                {
                    timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(location.SystemTimeZoneID);
                }
                catch (Exception e)
                {
                    ClassTrace.TraceError("GetAllCalls", "Timezone on location is invalid: {0}", location.SystemTimeZoneID);
                    ClassTrace.TraceException(e, true);
                }

                // Capacity covers only the phone-call rows; the redial rows just make the list
                // grow.
                var mappedCalls = new List<Call>(dataset.UserPhoneCallList.Count);
                foreach (DataSetPhoneCalls.UserPhoneCallsRow row in dataset.UserPhoneCalls)
                {
                    mappedCalls.Add(MapPhoneCallRowToCall(row, timeZoneInfo));
                }
                foreach (DataSetUser.RedialItemsRow row in redialDataSet.RedialItems)
                {
                    mappedCalls.Add(MapPhoneCallRowToCall(row, timeZoneInfo));
                }

                bool all;
                // bool.TryParse accepts "true" in any letter case; null, empty or any other text
                // leaves the journal untouched. The list above was built before this, so this
                // response still shows the earlier viewed state.
                if (bool.TryParse(setAllViewed, out all) && all)
                {
                    CallEntryManager.AddAction(new CallEntryListSetViewdAction(userId, DateTime.Now, true));
                }

                int mostRecentNumberOfCalls;
                // An unparsable, zero or negative mostRecent leaves the full list; e.g. "5" sorts
                // by StartTime newest first and keeps five entries.
                int.TryParse(mostRecent, out mostRecentNumberOfCalls);
                if (mostRecentNumberOfCalls > 0)
                {
                    mappedCalls = mappedCalls.OrderByDescending(e => e.StartTime).Take(mostRecentNumberOfCalls).ToList();
                }

                ClassTrace.TraceVerbose("GetCalls", "Call count is {0}", mappedCalls.Count);

                // The web context is checked only after the data is loaded, because it is needed
                // only for the vendor lookup and the response content type.
                var context = System.ServiceModel.Web.WebOperationContext.Current;
                if (context == null)
                {
                    ClassTrace.TraceWarning("GetDeviceContext", "No web operation context found!");
                    var webApiFault = WCFUtils.SDiagnostics.CreateWebApiFault(HttpStatusCode.NotFound, "No web operation context found!");
                    throw new System.ServiceModel.Web.WebFaultException<WebApiFault>(webApiFault, webApiFault.HttpStatusCode);
                }

                var parameters = GetRequestParameters(context);
                var userAgent = context.IncomingRequest.UserAgent;
                // The fixed name "CallJournal" with an empty extension asks the vendor package for
                // its journal format, chosen by user agent.
                var deviceContext = GetVendorDeviceContext(userAgent, "CallJournal", string.Empty, parameters);

                if (deviceContext == null)
                {
                    // Reported through the general catch below, where HandleException maps it to a
                    // fault.
                    throw new UserDbException(UserDbException.Err.eDbNoRecordFound, "No vendor package found for device.");
                }

                // Each vendor chooses the response content type for its journal format.
                context.OutgoingResponse.ContentType = deviceContext.WebContentType;

                var result = deviceContext.Builder.FormatCallJournal(mappedCalls);
                // Rewinds the stream so the response is sent from its beginning, wherever the
                // builder left the position.
                result.Position = 0;

                return result;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetCalls", "Failed with {0}", e.Message);
                var webApiFault = WCFUtils.SDiagnostics.HandleException(e);
                throw new System.ServiceModel.Web.WebFaultException<WebApiFault>(webApiFault, webApiFault.HttpStatusCode);
            }
        }

        [System.ServiceModel.OperationBehavior(Impersonation = System.ServiceModel.ImpersonationOption.NotAllowed)]
        [SwaggerWcfTag("LORVENIA CallJournal")]
        [SwaggerWcfHeader("X-User-Agent", DefaultValue = "Yealink SIP-T41S 66.84.133.1 00:15:65:c0:db:6e", Required = true)]
        public void SetCallViewed(string deviceId, string callId, bool viewed)
        {
            try
            {
                WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "SetCallViewed");

                int userId;
                Validate(deviceId, out userId);

                int callIdAsInt32;
                int.TryParse(callId, out callIdAsInt32);

                // The viewed flag for this single id is passed to CallEntryManager as an action
                // object rather than being written here.
                CallEntryManager.AddAction(new CallEntryListSetViewdbyCallIDListAction(userId, new[] { callIdAsInt32 }, viewed));
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("SetCallViewed", "Failed with {0}", e.Message);
                var webApiFault = WCFUtils.SDiagnostics.HandleException(e);
                throw new System.ServiceModel.Web.WebFaultException<WebApiFault>(webApiFault, webApiFault.HttpStatusCode);
            }
        }

        [System.ServiceModel.OperationBehavior(Impersonation = System.ServiceModel.ImpersonationOption.NotAllowed)]
        [SwaggerWcfTag("LORVENIA CallJournal")]
        [SwaggerWcfHeader("X-User-Agent", DefaultValue = "Yealink SIP-T41S 66.84.133.1 00:15:65:c0:db:6e", Required = true)]
        public void SetAllCallsViewed(string deviceId, bool viewed)
        {
            try
            {
                WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "SetAllCallsViewed");

                int userId;
                Validate(deviceId, out userId);

                // Covers the user's whole list, with the current local time passed as the action's
                // time value.
                CallEntryManager.AddAction(new CallEntryListSetViewdAction(userId, DateTime.Now, viewed));
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("SetAllCallsViewed", "Failed with {0}", e.Message);
                var webApiFault = WCFUtils.SDiagnostics.HandleException(e);
                throw new System.ServiceModel.Web.WebFaultException<WebApiFault>(webApiFault, webApiFault.HttpStatusCode);
            }
        }

        [System.ServiceModel.OperationBehavior(Impersonation = System.ServiceModel.ImpersonationOption.NotAllowed)]
        [SwaggerWcfTag("LORVENIA CallJournal")]
        [SwaggerWcfHeader("X-User-Agent", DefaultValue = "Yealink SIP-T41S 66.84.133.1 00:15:65:c0:db:6e", Required = true)]
        public void DeleteCall(string deviceId, string callId)
        {
            try
            {
                WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "DeleteCall");

                int userId;
                Validate(deviceId, out userId);

                int id;
                // Unlike SetCallViewed, a callId that will not parse is rejected; the
                // ArgumentException is mapped to a fault by the catch below.
                var success = int.TryParse(callId, out id);
                if (!success)
                {
                    ClassTrace.TraceWarning("DeleteCall", string.Format("Invalid call id: {0}", callId));
                    throw new ArgumentException("Invalid call id");
                }

                // The same id is deleted from both call entries and redial entries, because the
                // journal merges both sources and the id alone does not tell which one it came
                // from.
                CallEntryManager.AddAction(new CallEntryDeleteAction(userId, new List<int> { id }));
                CallEntryManager.AddAction(new RedialEntryDeleteAction(userId, new List<int> { id }));
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("DeleteCall", "Failed with {0}", e.Message);
                var webApiFault = WCFUtils.SDiagnostics.HandleException(e);
                throw new System.ServiceModel.Web.WebFaultException<WebApiFault>(webApiFault, webApiFault.HttpStatusCode);
            }
        }

        [System.ServiceModel.OperationBehavior(Impersonation = System.ServiceModel.ImpersonationOption.NotAllowed)]
        [SwaggerWcfTag("LORVENIA CallJournal")]
        [SwaggerWcfHeader("X-User-Agent", DefaultValue = "Yealink SIP-T41S 66.84.133.1 00:15:65:c0:db:6e", Required = true)]
        public void DeleteCalls(string deviceId)
        {
            try
            {
                WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, "DeleteCalls");

                int userId;
                Validate(deviceId, out userId);

                // Both sources of the journal are cleared for the user, mirroring the two sources
                // GetAllCalls reads.
                CallEntryManager.AddAction(new CallEntryDeleteListAction(userId));
                CallEntryManager.AddAction(new RedialEntryDeleteListAction(userId));
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("DeleteCalls", "Failed with {0}", e.Message);
                var webApiFault = WCFUtils.SDiagnostics.HandleException(e);
                throw new System.ServiceModel.Web.WebFaultException<WebApiFault>(webApiFault, webApiFault.HttpStatusCode);
            }
        }

        #region Helper

        /// <summary>
        /// Builds an incoming call entry. StartTime starts as the row's DateTime marked as UTC
        /// without conversion and is replaced by StartTime converted to the location's zone when
        /// that column is set. Duration is set only when both start and end exist.
        /// </summary>
        private static Call MapPhoneCallRowToCall(DataSetPhoneCalls.UserPhoneCallsRow callRow, TimeZoneInfo timeZoneInfo)
        {
            var call = new Call
            {
                CallId = callRow.IpPbxPhoneCallID,
                UserId = callRow.UserID,
                CalledName = callRow.CalledName,
                CalledNumber = callRow.CalledNumber,
                CallingName = callRow.CallingName,
                CallingNumber = callRow.CallingNumber,
                StartTime = DateTime.SpecifyKind(callRow.DateTime, DateTimeKind.Utc),
                Type = CallType.Phone,
                Direction = CallDirection.Incoming
            };

            if (!callRow.IsStartTimeNull())
            {
                call.StartTime = TimeZoneInfo.ConvertTimeFromUtc(callRow.StartTime, timeZoneInfo);
            }

            if (!callRow.IsEndTimeNull() && !callRow.IsStartTimeNull())
            {
                call.Duration = callRow.EndTime.Subtract(callRow.StartTime);
            }

            // The connected name and number are copied only when present and non-empty, so empty
            // database values stay unset on the Call.
            if (!callRow.IsConnectedNameNull() && !string.IsNullOrEmpty(callRow.ConnectedName))
            {
                call.ConnectedName = callRow.ConnectedName;
            }

            if (!callRow.IsConnectedNumberNull() && !string.IsNullOrEmpty(callRow.ConnectedNumber))
            {
                call.ConnectedNumber = callRow.ConnectedNumber;
            }

            // MissedNotified and OGLocalClear also map to Missed, CallForwarded maps to Aborted,
            // and CallForwardedNotified maps to Successful. Any state not listed leaves State at
            // its default value.
            switch ((SPCState)callRow.State)
            {
                case SPCState.Missed:
                    call.State = CallState.Missed;
                    break;
                case SPCState.MissedNotified:
                    call.State = CallState.Missed;
                    break;
                case SPCState.OGRemoteClear:
                    call.State = CallState.Aborted;
                    break;
                case SPCState.OGLocalClear:
                    call.State = CallState.Missed;
                    break;
                case SPCState.Success:
                    call.State = CallState.Successful;
                    break;
                case SPCState.CallForwarded:
                    call.State = CallState.Aborted;
                    break;
                case SPCState.CallForwardedNotified:
                    call.State = CallState.Successful;
                    break;
            }

            // The row carries only a viewed flag, so ViewedBy is a fixed "unknown" and ViewedAt is
            // the mapping time, not the time the call was actually viewed.
            if (callRow.Viewed)
            {
                call.ViewedBy = "unknown";
                call.ViewedAt = DateTime.Now;
            }

            return call;
        }

        /// <summary>
        /// Builds an outgoing entry from a redial row. It is always reported with State Missed and
        /// as viewed now. An empty name becomes null, and the times follow the same rules as the
        /// phone-call overload.
        /// </summary>
        private static Call MapPhoneCallRowToCall(DataSetUser.RedialItemsRow callRow, TimeZoneInfo timeZoneInfo)
        {
            var call = new Call
            {
                CallId = callRow.Id,
                UserId = callRow.UserID,
                StartTime = DateTime.SpecifyKind(callRow.DateTime, DateTimeKind.Utc),
                Type = CallType.Phone,
                Direction = CallDirection.Outgoing,
                CalledNumber = callRow.Number,
                CalledName = !string.IsNullOrEmpty(callRow.Name) ? callRow.Name : null,
                State = CallState.Missed,
                ViewedBy = "unknown",
                ViewedAt = DateTime.Now
            };

            if (!callRow.IsStartTimeNull())
            {
                call.StartTime = TimeZoneInfo.ConvertTimeFromUtc(callRow.StartTime, timeZoneInfo);
            }

            if (!callRow.IsEndTimeNull() && !callRow.IsStartTimeNull())
            {
                call.Duration = callRow.EndTime.Subtract(callRow.StartTime);
            }

            return call;
        }

        /// <summary>
        /// Copies the query string into a dictionary. An empty dictionary is returned when there
        /// are no named keys. A key that appears more than once yields its values joined with
        /// commas, as NameValueCollection returns them.
        /// </summary>
        private Dictionary<string, string> GetRequestParameters(System.ServiceModel.Web.WebOperationContext webOperationContext)
        {
            ClassTrace.TraceVerbose("GetRequestParameters", "()", string.Empty);

            var parameters = new Dictionary<string, string>();
            if (!webOperationContext.IncomingRequest.UriTemplateMatch.QueryParameters.HasKeys())
            {
                return parameters;
            }

            foreach (string key in webOperationContext.IncomingRequest.UriTemplateMatch.QueryParameters.AllKeys)
            {
                parameters[key] = webOperationContext.IncomingRequest.UriTemplateMatch.QueryParameters[key];
            }

            return parameters;
        }

        /// <summary>
        /// Only a principal of type SLorveniaPrincipalMacAddress is accepted. No principal, or any
        /// other principal type, ends the request with a 401 fault.
        /// </summary>
        private static SLorveniaPrincipalMacAddress GetLorveniaPrincipal()
        {
            ClassTrace.TraceVerbose("GetLorveniaPrincipal", "()", string.Empty);

            var currentPrincipal = SWSSecurityManager.GetCurrentPrincipal() as SLorveniaPrincipalMacAddress;
            if (currentPrincipal == null)
            {
                var webApiFault = WCFUtils.SDiagnostics.CreateWebApiFault(HttpStatusCode.Unauthorized,
                                                                          "GetLorveniaPrincipal: Not authorized");
                throw new System.ServiceModel.Web.WebFaultException<WebApiFault>(webApiFault, webApiFault.HttpStatusCode);
            }
            ClassTrace.Trace("GetLorveniaPrincipal",
                             "Principal: {0}, Type: {1}", currentPrincipal.Identity.Name, currentPrincipal.GetType().Name);
            return currentPrincipal;
        }

        /// <summary>
        /// Delegates to the vendor packages and turns both failure forms into faults: no matching
        /// vendor gives 404, and a reported ProvisioningError gives its own status code and
        /// message. A returned context therefore always carries no provisioning error.
        /// </summary>
        private DeviceContext GetVendorDeviceContext(string userAgent, string filename, string ext, IDictionary<string, string> parameters)
        {
            ClassTrace.TraceVerbose("GetVendorDeviceContext", "()", string.Empty);

            var context = Provisioning.GetVendorDeviceContext(new VendorLogger(ClassTrace), userAgent, filename, ext, parameters);
            if (context == null)
            {
                ClassTrace.TraceWarning("GetVendorDeviceContext", "GetVendorDeviceContext: No suitable vendor found!");
                var webApiFault = WCFUtils.SDiagnostics.CreateWebApiFault(HttpStatusCode.NotFound,
                                                                          "GetVendorDeviceContext: No suitable vendor found!");
                throw new System.ServiceModel.Web.WebFaultException<WebApiFault>(webApiFault, webApiFault.HttpStatusCode);
            }

            if (context.ProvisioningError != null)
            {
                ClassTrace.TraceWarning("GetVendorDeviceContext",
                                        "GetVendorDeviceContext failed with: {0}", context.ProvisioningError.ErrorMessge);
                var webApiFault = WCFUtils.SDiagnostics.CreateWebApiFault(context.ProvisioningError.HttpStatusCode,
                                                                          context.ProvisioningError.ErrorMessge);
                throw new System.ServiceModel.Web.WebFaultException<WebApiFault>(webApiFault, webApiFault.HttpStatusCode);
            }

            return context;
        }

        /// <summary>
        /// The caller is the device behind the principal's MAC address; the target is deviceId.
        /// Missing records throw eDbNoRecordFound. With the same HardwareId, the target must belong
        /// to the authenticated user. With different hardware, both must be in one DECT system,
        /// with the caller as its master base.
        /// </summary>
        private static void Validate(string deviceId, out int userId)
        {
            ClassTrace.TraceVerbose("Validate", "({0})", deviceId);

            var principal = GetLorveniaPrincipal();
            if (principal == null)
            {
                throw new SSecurityException("Invalid principal");
            }

            var lorveniaDataAdapter = new LorveniaDataAdapter();
            // The calling device is looked up by the principal's MAC address, while the target
            // below is looked up by the deviceId from the request.
            var requestingDevice = lorveniaDataAdapter.GetUserLorveniaDevice(principal.MacAddress);
            if (requestingDevice == null)
            {
                throw new UserDbException(UserDbException.Err.eDbNoRecordFound, "Requesting device not found: " + principal.MacAddress);
            }

            var device = lorveniaDataAdapter.GetUserLorveniaDevice(deviceId);
            if (device == null)
            {
                throw new UserDbException(UserDbException.Err.eDbNoRecordFound, "Requested device not found: " + deviceId);
            }

            // HardwareId is compared ordinally and ignoring case; e.g. a handset asking for its
            // own journal matches itself here.
            if (requestingDevice.HardwareId.Equals(device.HardwareId, StringComparison.OrdinalIgnoreCase))
            {
                // Even for the device itself, the record's UserID must equal the authenticated
                // user's id, otherwise a 403 fault is thrown.
                if (device.UserID == principal.GetIpPbxUserID())
                {
                    userId = device.UserID;
                }
                else
                {
                    ClassTrace.TraceWarning("Validate", 
                                            "Authenticated user '{0}' is not owning addresses device '{1}",
                                            principal.GetIpPbxUserName(), device.MacAddress);
                    var webApiFault = WCFUtils.SDiagnostics.CreateWebApiFault(HttpStatusCode.Forbidden,
                                                                              "Validation: Authenticated user is not owning addresses device.");
                    throw new System.ServiceModel.Web.WebFaultException<WebApiFault>(webApiFault, webApiFault.HttpStatusCode);
                }
            }
            else
            {
                // Both DectSystemIds must be set and equal; e.g. a base and a handset both in
                // system 7 pass, but a handset with no system is refused with 403.
                if (requestingDevice.DectSystemId == null || device.DectSystemId == null || requestingDevice.DectSystemId.Value != device.DectSystemId.Value)
                {
                    var webApiFault = WCFUtils.SDiagnostics.CreateWebApiFault(HttpStatusCode.Forbidden,
                                                                              "Validation: Devices not part of the same DECT system.");
                    throw new System.ServiceModel.Web.WebFaultException<WebApiFault>(webApiFault, webApiFault.HttpStatusCode);
                }
                var dectSystem = lorveniaDataAdapter.GetDectSystem(requestingDevice.DectSystemId.Value);
                // The system's MasterBaseMacAddress must equal the caller's MacAddress exactly
                // (case-sensitive), unlike the HardwareId comparison above.
                if (dectSystem == null || dectSystem.MasterBaseMacAddress == null || !dectSystem.MasterBaseMacAddress.Equals(requestingDevice.MacAddress))
                {
                    var webApiFault = WCFUtils.SDiagnostics.CreateWebApiFault(HttpStatusCode.Forbidden,
                                                                              "Validation: Requesting device is not a master base.");
                    throw new System.ServiceModel.Web.WebFaultException<WebApiFault>(webApiFault, webApiFault.HttpStatusCode);
                }

                // The base acts for the handset, so the returned id is the handset owner's, not
                // the base owner's.
                userId = device.UserID;
            }
        }

        #endregion
    }
}
