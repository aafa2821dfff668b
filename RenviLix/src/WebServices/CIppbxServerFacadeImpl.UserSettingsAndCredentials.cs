/*
 * Exposes web service operations on the partial facade that change a user's no-answer forwarding,
 * voicemail and email settings, set a LAN phone PIN, read and change group membership
 * call-delivery flags, and read certificate thumbprints, SIP credentials and device data. Most
 * operations follow the same shape: count the call for diagnostics, assert the caller's roles,
 * create a fresh data adapter, delegate to it, and turn any exception into a FaultException
 * carrying a TException. The forwarding and voicemail setters hand a UserChangeLog's Add method to
 * the adapter as a callback. They write the log and notify ForwardingChangeDetection only when the
 * adapter recorded at least one entry. The two group flag methods have no try/catch, so their
 * exceptions reach the caller unwrapped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Model.Parameter;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Globalization;
using RenviLix.ChangeManagement;
using RenviLix.ChangeManagement.Detection;
using RenviLix.ChangeManagement.Logging;
using RenviLix.Security;
using RenviLix.WebServices.WCFUtils;
using SWConfigDataSharedLib.Config;
using SWConfigDataLib.Datamanager;
using RenviLix.WebServices.Interfaces;
using IpPbx.Configuration.Model.DataAnnotations;

namespace RenviLix.WebServices {

    public partial class CIppbxServerFacadeImpl : IIppbxServerFacade
    {
        /// <summary>
        /// Turns no-answer forwarding on or off for one user, and needs one of the admin roles. The
        /// adapter reports each field it changes through the changeLog.Add callback. If it reports
        /// nothing, the count stays at 0, so no log entry is written and no change notification is
        /// sent.
        /// </summary>
        public void SetForwardOnNoAnswerEnabled(int userID, bool value)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "SetForwardOnNoAnswerEnabled", SPerformanceCounterManager.CounterName.FacadeCalls);
                var stopWatch = new StopWatch();

                // The role check runs before the parameters are traced. A caller without the role
                // therefore leaves only the warning from the SSecurityAccessException handler, not
                // an info line with the user ID.
                SWSSecurityManager.AssertCallingPrincipalRole(adminRoles);
                ClassTrace.TraceInfo("SetForwardOnNoAnswerEnabled", "( userID: {0}, value: {1})", userID, value);
                // Runs before the change log exists and before the adapter is called, so if it
                // throws, nothing has been written for this user.
                CheckForforwardingEnabled(userID);
                var changeLog = new UserChangeLog(SWSSecurityManager.GetCurrentPrincipalName());
                // The config returned here is the object passed to NotifyChanges below. The
                // adapter fills changeLog through the Add delegate while it applies the value.
                var userForwardingConfig = new UserForwardingDataAdapter().SetForwardOnNoAnswerEnabled(userID, value, changeLog.Add);
                // The log is written before change detection is notified. A call that changed
                // nothing is skipped entirely, so repeated identical requests stay silent.
                if (changeLog.Count > 0)
                {
                    changeLog.WriteChangeLog();
                    ForwardingChangeDetection.NotifyChanges(userForwardingConfig);
                }
                ClassTrace.TraceInfo("SetForwardOnNoAnswerEnabled", "done in {0} ms", stopWatch.Stop().TotalMilliseconds);
            }
            catch (SSecurityAccessException exc)
            {
                ClassTrace.TraceWarning("SetForwardOnNoAnswerEnabled", "Failed with {0}", exc.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(exc));
            }
            catch (Exception exc)
            {
                ClassTrace.TraceError("SetForwardOnNoAnswerEnabled", "Failed with {0}", exc.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(exc));
            }
        }

        /// <summary>
        /// Sets the no-answer forwarding target number, using the same check, change-log and notify
        /// sequence as the enabled flag. The role assertion comes before the stopwatch here, so the
        /// reported time does not include the role check.
        /// </summary>
        public void SetForwardOnNoAnswerNumber(int userID, string number)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "SetForwardOnNoAnswerNumber", SPerformanceCounterManager.CounterName.FacadeCalls);
                SWSSecurityManager.AssertCallingPrincipalRole(adminRoles);
                var stopWatch = new StopWatch();

                ClassTrace.TraceInfo("SetForwardOnNoAnswerNumber", "( userID: {0}, number: {1})", userID, number);
                CheckForforwardingEnabled(userID);

                var changeLog = new UserChangeLog(SWSSecurityManager.GetCurrentPrincipalName());
                // The number is passed through unvalidated. Any format or emptiness rules are left
                // to the adapter, and anything it throws becomes a fault in the general handler.
                var userForwardingConfig = new UserForwardingDataAdapter().SetForwardOnNoAnswerNumber(userID, number, changeLog.Add);
                if (changeLog.Count > 0)
                {
                    changeLog.WriteChangeLog();
                    ForwardingChangeDetection.NotifyChanges(userForwardingConfig);
                }
                ClassTrace.TraceInfo("SetForwardOnNoAnswerEnabled", "done in {0} ms", stopWatch.Stop().TotalMilliseconds);
            }
            catch (SSecurityAccessException exc)
            {
                ClassTrace.TraceWarning("SetForwardOnNoAnswerNumber", "Failed with {0}", exc.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(exc));
            }
            catch (Exception exc)
            {
                ClassTrace.TraceError("SetForwardOnNoAnswerNumber", "Failed with {0}", exc.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(exc));
            }
        }

        /// <summary>
        /// Sets the no-answer timeout through the adapter's SetFwdOnNoAnswerTimeout. No range check
        /// is made here, so zero or negative values reach the adapter as given.
        /// </summary>
        public void SetForwardOnNoAnswerTimeout(int userID, int timeout)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace,"SetForwardOnNoAnswerTimeout", SPerformanceCounterManager.CounterName.FacadeCalls);
                var stopWatch = new StopWatch();

                SWSSecurityManager.AssertCallingPrincipalRole(adminRoles);
                ClassTrace.TraceInfo("SetForwardOnNoAnswerTimeout", "( userID: {0}, timeout: {1})", userID, timeout);
                CheckForforwardingEnabled(userID);
                var changeLog = new UserChangeLog(SWSSecurityManager.GetCurrentPrincipalName());
                var userForwadingConfig = new UserForwardingDataAdapter().SetFwdOnNoAnswerTimeout(userID, timeout, changeLog.Add);
                if (changeLog.Count > 0)
                {
                    changeLog.WriteChangeLog();
                    ForwardingChangeDetection.NotifyChanges(userForwadingConfig);
                }
                ClassTrace.TraceInfo("SetForwardOnNoAnswerEnabled", "done in {0} ms", stopWatch.Stop().TotalMilliseconds);
            }
            catch (SSecurityAccessException exc)
            {
                ClassTrace.TraceWarning("SetForwardOnNoAnswerTimeout", "Failed with {0}", exc.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(exc));
            }
            catch (Exception exc)
            {
                ClassTrace.TraceError("SetForwardOnNoAnswerTimeout", "Failed with {0}", exc.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(exc));
            }
        }

        /// <summary>
        /// Applies a whole ForwardingConfigParameters set in one adapter call. Unlike the
        /// single-field setters, it treats a null result as an unknown user.
        /// </summary>
        public void SetForwardingConfig(int userID, ForwardingConfigParameters parameters)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "SetForwardingConfig", SPerformanceCounterManager.CounterName.FacadeCalls);
                var stopWatch = new StopWatch();
                SWSSecurityManager.AssertCallingPrincipalRole(adminRoles);
                ClassTrace.TraceInfo("SetForwardingConfig", "( userID: {0})", userID);
                CheckForforwardingEnabled(userID);
                var changeLog = new UserChangeLog(SWSSecurityManager.GetCurrentPrincipalName());
                var userForwardingConfig = new UserForwardingDataAdapter().SetForwardingConfig(userID, parameters, changeLog.Add);
                // The null check comes before the change log is written. An unknown user therefore
                // produces no log entry and no notification, and the UserDbException is turned
                // into a fault by the general handler.
                if (userForwardingConfig == null)
                {
                    throw new UserDbException(UserDbException.Err.UserNotFound, "User not found");
                }
                if (changeLog.Count > 0)
                {
                    changeLog.WriteChangeLog();
                    ForwardingChangeDetection.NotifyChanges(userForwardingConfig);
                }
                ClassTrace.TraceInfo("SetForwardingConfig", "done in {0} ms", stopWatch.Stop().TotalMilliseconds);
            }
            catch (SSecurityAccessException exc)
            {
                ClassTrace.TraceWarning("SetForwardingConfig", "Failed with {0}", exc.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(exc));
            }
            catch (Exception exc)
            {
                ClassTrace.TraceError("SetForwardingConfig", "Failed with {0}", exc.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(exc));
            }
        }

        /// <summary>
        /// Stores the voicemail file name. CheckForforwardingEnabled is not called here, so this
        /// works whatever that check would decide. Because there is no separate security handler, a
        /// failed role check is traced as an error and not as a warning.
        /// </summary>
        public void SetVoiceMailFile(int userID, string voiceMailFile)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "SetVoiceMailFile", SPerformanceCounterManager.CounterName.FacadeCalls);
                var stopWatch = new StopWatch();
                SWSSecurityManager.AssertCallingPrincipalRole(adminRoles);
                var changeLog = new UserChangeLog(SWSSecurityManager.GetCurrentPrincipalName());
                // The change-log callback and conditional notification work the same way as for
                // the forwarding setters. A voicemail change is reported through
                // ForwardingChangeDetection as well.
                var userForwadingConfig = new UserForwardingDataAdapter().SetVoiceMailFile(userID, voiceMailFile, changeLog.Add);
                if (changeLog.Count > 0)
                {
                    changeLog.WriteChangeLog();
                    ForwardingChangeDetection.NotifyChanges(userForwadingConfig);
                }
                ClassTrace.TraceInfo("SetVoiceMailFile", "done in {0} ms", stopWatch.Stop().TotalMilliseconds);
            }
            catch (Exception exc)
            {
                ClassTrace.TraceError("SetVoiceMailFile", "Failed with {0}", exc.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(exc));
            }
        }

        /// <summary>
        /// Sets the voicemail recording length with no range check of its own. The value goes to
        /// the adapter unchanged, and only recorded changes are logged and notified.
        /// </summary>
        public void SetVoiceMailRecLen(int userID, int voiceMailRecLen)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "SetVoiceMailRecLen", SPerformanceCounterManager.CounterName.FacadeCalls);
                var stopWatch = new StopWatch();
                SWSSecurityManager.AssertCallingPrincipalRole(adminRoles);
                var changeLog = new UserChangeLog(SWSSecurityManager.GetCurrentPrincipalName());
                var userForwadingConfig = new UserForwardingDataAdapter().SetVoiceMailRecLen(userID, voiceMailRecLen, changeLog.Add);
                if (changeLog.Count > 0)
                {
                    changeLog.WriteChangeLog();
                    ForwardingChangeDetection.NotifyChanges(userForwadingConfig);
                }
                ClassTrace.TraceInfo("SetVoiceMailRecLen", "done in {0} ms", stopWatch.Stop().TotalMilliseconds);
            }
            catch (Exception exc)
            {
                ClassTrace.TraceError("SetVoiceMailRecLen", "Failed with {0}", exc.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(exc));
            }
        }

        /// <summary>
        /// Stores the address through the adapter's SetVoiceMailAddress. This setter has no
        /// stopwatch and no completion trace, so its duration is never logged.
        /// </summary>
        public void SetEmailAddress(int userID, string emailAddress)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "SetEmailAddress", SPerformanceCounterManager.CounterName.FacadeCalls);
                SWSSecurityManager.AssertCallingPrincipalRole(adminRoles);
                var changeLog = new UserChangeLog(SWSSecurityManager.GetCurrentPrincipalName());
                // As in the other setters, the change log and notification happen only when the
                // adapter called changeLog.Add at least once.
                var userForwadingConfig = new UserForwardingDataAdapter().SetVoiceMailAddress(userID, emailAddress, changeLog.Add);
                if (changeLog.Count > 0)
                {
                    changeLog.WriteChangeLog();
                    ForwardingChangeDetection.NotifyChanges(userForwadingConfig);
                }
            }
            catch (Exception exc)
            {
                ClassTrace.TraceError("SetEmailAddress", "Failed with {0}", exc.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(exc));
            }
        }

        /// <summary>
        /// Sets the PIN directly on a UserDataAdapter, with no change log and no change
        /// notification. The PIN value is not written to the trace, and only the exception message
        /// appears if the call fails.
        /// </summary>
        public void SetLanPhonePin(int userID, string pin)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "SetLanPhonePin", SPerformanceCounterManager.CounterName.FacadeCalls);
                SWSSecurityManager.AssertCallingPrincipalRole(adminRoles);
                var dataAdapter = new UserDataAdapter();
                dataAdapter.SetLanPhonePin(userID, pin);
            }
            catch (Exception exc)
            {
                ClassTrace.TraceError("SetLanPhonePin", "Failed with {0}", exc.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(exc));
            }
        }

        /// <summary>
        /// Needs only accessRoles, not the admin roles. It returns the adapter's list unchanged.
        /// </summary>
        public List<GroupEntry> GetAllGroups()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetAllGroups", SPerformanceCounterManager.CounterName.FacadeCalls);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                return new GroupDataAdapter().GetAllGroups();
            }
            catch (Exception exc)
            {
                ClassTrace.TraceError("GetAllGroups", "Failed with {0}", exc.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(exc));
            }
        }
                /// <summary>
                /// Sets the call-delivery-disabled flag on one group membership and returns the
                /// adapter's result. A notification is sent only when the adapter returns true,
                /// carrying a TMembership built from the three arguments. Outside a try block, a
                /// role failure or adapter error reaches the caller as the raw exception, not as a
                /// FaultException&lt;TException&gt;.
                /// </summary>
                public bool SetGroupCallDeliveryDisabledFlag(int groupId, int userId, bool value)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "SetGroupCallDeliveryDisabledFlag", SPerformanceCounterManager.CounterName.FacadeCalls);
            SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
            if (new GroupDataAdapter().SetGroupCallDeliveryDisabledFlag(groupId, userId, value))
            {
                ChangeManager.NotifyGroupMembershipChanged(groupId, new TMembership{GroupID = groupId, UserID = userId, CallDeliveryDisabled = value});
                return true;
            }
            return false;
        }

        /// <summary>
        /// groupId is nullable and goes to the adapter as given; which memberships a null value
        /// covers is up to the adapter. One change notification is sent for each membership in the
        /// returned list, using the adapter's values rather than a fixed flag. An empty list sends
        /// none.
        /// </summary>
        public void ResetGroupCallDeliveryDisabledFlag(int? groupId)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "ResetGroupCallDeliveryDisabledFlag", SPerformanceCounterManager.CounterName.FacadeCalls);
            SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
            // The notifications are sent in the order the adapter returned the memberships. An
            // exception thrown by one stops the remaining ones and is not wrapped into a fault.
            new GroupDataAdapter().ResetGroupCallDeliveryDisabledFlag(groupId).ForEach(
                m => ChangeManager.NotifyGroupMembershipChanged(m.GroupID, new TMembership
                {
                    GroupID = m.GroupID, UserID = m.UserID, CallDeliveryDisabled = m.CallDeliveryDisabled
                }));
        }

        /// <summary>
        /// Collects the thumbprints known for users and appends the remote connector's client
        /// thumbprint when there is one. For example, two user thumbprints plus a client thumbprint
        /// give an array of three with the client's last. An empty or null client thumbprint leaves
        /// the array at two.
        /// </summary>
        public string[] GetThumbprints()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetThumbprints", SPerformanceCounterManager.CounterName.FacadeCalls);
                // Unlike the access-role methods, this one passes the two read roles CanRead and
                // ApiCanRead to the assertion.
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.CanRead, BuildInRoles.ApiCanRead);
                var userDataAdapter = new UserDataAdapter();
                var remoteConnectorDataAdapter = new RemoteConnectorDataAdapter();
                var thumbprints = userDataAdapter.GetThumbprints();
                var clientTumbprint = remoteConnectorDataAdapter.GetClientTumbprint();
                if (!string.IsNullOrEmpty(clientTumbprint))
                {
                    // The list returned by the user adapter is added to directly before it is
                    // copied into the result array.
                    thumbprints.Add(clientTumbprint);
                }
                return thumbprints.ToArray();
            }
            catch (Exception exc)
            {
                ClassTrace.TraceError("GetThumbprints", "Failed with {0}", exc.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(exc));
            }
        }

        /// <summary>
        /// Returns the adapter's success flag and passes the certificate text out through the out
        /// parameter. Needs the NtCanWrite role.
        /// </summary>
        public bool GetRootAndServerCertificate(out string Certificates)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetRootAndServerCertificate", SPerformanceCounterManager.CounterName.FacadeCalls);
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.NtCanWrite);

                bool success = new RemoteConnectorDataAdapter().GetRootAndServerCertificate(out Certificates);
                // A false result is traced as an error but is not thrown. The caller must check
                // the returned bool rather than rely on a fault.
                if (!success)
                {
                    ClassTrace.TraceError("GetRootAndServerCertificate", "Could not get root/server certificate!");
                }

                return success;
            }
            catch (Exception exc)
            {
                ClassTrace.TraceError("GetRootAndServerCertificate", "Failed with {0}", exc.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(exc));
            }
        }

        /// <summary>
        /// Returns SIP credentials for all users. InvokeTestAction runs after the role check and
        /// before the read, and anything it throws is wrapped into a fault like an adapter error.
        /// </summary>
        public ICollection<SipCredentials> GetAllSipCredentials()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetAllSipCredentials", SPerformanceCounterManager.CounterName.FacadeCalls);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                InvokeTestAction();
                return new UserDataAdapter().GetSipCredentials();
            }
            catch (Exception exc)
            {
                ClassTrace.TraceError("GetAllSipCredentials", "Failed with {0}", exc.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(exc));
            }
        }

        /// <summary>
        /// Returns the SIP credentials of one user. The collection comes from the adapter
        /// unchanged, so how an unknown user ID is handled depends on the adapter.
        /// </summary>
        public ICollection<SipCredentials> GetUserSipCredentials(int userId)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetUserSipCredentials", SPerformanceCounterManager.CounterName.FacadeCalls);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                return new UserDataAdapter().GetUserSipCredentials(userId);
            }
            catch (Exception exc)
            {
                ClassTrace.TraceError("GetUserSipCredentials", "Failed with {0}", exc.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(exc));
            }
        }

        /// <summary>
        /// Returns device data through the adapter's GetLorveniaDeviceInfosForIpPbxSrv variant, not
        /// filtered by user.
        /// </summary>
        public ICollection<LorveniaDeviceInfo> GetLorveniaDeviceInfos()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetLorveniaDeviceInfos", SPerformanceCounterManager.CounterName.FacadeCalls);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                return new LorveniaDataAdapter().GetLorveniaDeviceInfosForIpPbxSrv();
            }
            catch (Exception exc)
            {
                ClassTrace.TraceError("GetLorveniaDeviceInfos", "Failed with {0}", exc.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(exc));
            }
        }

        /// <summary>
        /// Returns device data for a single user ID, under the same accessRoles check as the other
        /// readers.
        /// </summary>
        public ICollection<LorveniaDeviceInfo> GetLorveniaDeviceInfosByUserId(int userId)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetLorveniaDeviceInfosByUserId", SPerformanceCounterManager.CounterName.FacadeCalls);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                return new LorveniaDataAdapter().GetLorveniaDeviceInfos(userId);
            }
            catch (Exception exc)
            {
                ClassTrace.TraceError("GetLorveniaDeviceInfosByUserId", "Failed with {0}", exc.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(exc));
            }
        }

        /// <summary>
        /// Builds a phone text screen for a failed registration. If the hardware ID parses as a SIP
        /// user ID carrying a MAC address, it is replaced by that MAC before the lookup. The
        /// device's PhoneID selects the first provisioning entry with a matching DeviceTypeId. If
        /// no entry matches, or the vendor name is not exactly "Yealink" (a case-sensitive
        /// comparison), an empty string is returned instead of XML.
        /// </summary>
        public string GetLorveniaRegisterFailedContent(string hardwareId)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetLorveniaRegisterFailedContent", SPerformanceCounterManager.CounterName.FacadeCalls);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                if (MacAddressAttribute.TryGetMacAddressFromSipUserId(hardwareId, out var macAddress))
                {
                    hardwareId = macAddress;
                }

                var adapter = new LorveniaDataAdapter();
                var userLorveniaDevice = adapter.GetUserLorveniaDevice(hardwareId);
                var vendorDeviceInfo = RenviLix.Server.SystemPhones.Provisioning.GetAllGenericVendorDeviceInfos().FirstOrDefault(x => x.DeviceTypeId == userLorveniaDevice.PhoneID);
                if (vendorDeviceInfo == null || vendorDeviceInfo.VendorName.Equals("Yealink") == false)
                {
                    return string.Empty;
                }

                // The same localized message fills both the screen title and the body text. The
                // single soft key maps to the Exit action.
                var message = SResourceManager.Localize(SStringResources.PleaseWaitUserExistsError);
                // The XML is assembled by plain string concatenation around the localized message.
                // Any change to the element layout must keep every opening tag matched by its
                // closing tag.
                var xmlAsText = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                    "<YealinkIPPhoneTextScreen Beep=\"no\" " +
                    "defaultInfex=\"2\" " +
                    "Timeout=\"90\" " +
                    "LockIn=\"no\">" +
                    "<Title wrap=\"yes\">" +
                    message +
                    "</Title>" +
                    "<Text>" + message + "</Text>" +
                    "<MenuItem>" +
                    "<SoftKey index=\"1\">" +
                    "<URI>SoftKey:Exit</URI>" +
                    "</SoftKey>" +
                    "</MenuItem>" +
                    "</YealinkIPPhoneTextScreen>";
                return xmlAsText;
            }
            catch (Exception exc)
            {
                ClassTrace.TraceError("GetLorveniaDeviceInfosByUserId", "Failed with {0}", exc.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(exc));
            }
        }

        /// <summary>
        /// Here the MAC normalization and the verbose trace run before the try block. An exception
        /// there would not be turned into a FaultException.
        /// </summary>
        public LorveniaDeviceInfo UpdateLorveniaDeviceFromSipUserAgentInfo(string hardwareId, SipUserAgentInfo info)
        {
            var function = "UpdateLorveniaDeviceFromSipUserAgentInfo";
            SDiagnostics.OnCallReceived(ClassTrace, function, SPerformanceCounterManager.CounterName.FacadeCalls);
            if (MacAddressAttribute.TryGetMacAddressFromSipUserId(hardwareId, out var macAddress))
            {
                hardwareId = macAddress;
            }
            ClassTrace.TraceVerbose(function, $"(hardwareId: {hardwareId})");
            try
            {
                // Device updates from SIP user agents need the SysCanReadLorvenia role rather than the
                // admin roles.
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.SysCanReadLorvenia);
                // The adapter has already applied the update when the master-base check below
                // runs. If that check throws, the caller gets a fault, but the device data has
                // still been updated.
                var lorveniaDeviceInfo = new LorveniaDataAdapter().UpdateLorveniaDeviceFromSipUserAgent(hardwareId, info);
                // CheckPromoteMasterBase runs only when the user agent info asks for it. It
                // receives the updated device data that this method then returns.
                if (info.CheckPromoteMasterBase)
                {
                    CheckPromoteMasterBase(lorveniaDeviceInfo);
                }
                return lorveniaDeviceInfo;
            }
            catch (Exception exc)
            {
                ClassTrace.TraceError(function, "Failed with {0}", exc.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(exc));
            }
        }
    }
}
