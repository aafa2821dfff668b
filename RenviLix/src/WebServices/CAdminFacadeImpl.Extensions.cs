/*
 * Serves admin requests for web extensions, admin notes, the reseller's product rating settings
 * and the transcription service state. Every request follows the same path: report the call to
 * SDiagnostics, assert the caller's roles, call a newly created data adapter and return its
 * answer. Reads need AdminViewRoles. Changes need AdminWriteRoles, except the rating settings,
 * which need BuildInRoles.ResellerWrite. A change collects ChangeInfo entries through a callback
 * into a ChangeLog, which is written only after the adapter call returns, so a failed change
 * leaves no log entry. Any exception, including a failed role check, is traced with its message
 * and rethrown as a FaultException<TException>.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Export.Database.Model;
using IpPbx.Cloud.RegistrationApi.Model;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using RenviLix.ChangeManagement.Logging;
using RenviLix.Security;
using RenviLix.Server.Licensing;
using RenviLix.Server.VoiceTranscriptions;
using RenviLix.WebServices.WCFUtils;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.WebServices
{
    /// <summary>
    /// The admin facade's web extensions (pages the clients show to the users and groups they are
    /// assigned to), the admins' notes, the reseller's product rating settings and the state of the
    /// voice message transcription service.
    /// </summary>
    public partial class CAdminFacadeImpl
    {
        #region web extensions

        public ICollection<WebExtensionDto> GetWebExtensions()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetWebExtensions");
            try
            {
                // The role check comes before any adapter is built, so a caller without a view
                // role gets a fault and no data is read.
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                // Each request builds its own WebExtensionDataAdapter, so no adapter state carries
                // over from one request to the next.
                return new WebExtensionDataAdapter().GetWebExtensions();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetWebExtensions", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public WebExtensionFullDto GetWebExtension(int webExtensionId)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetWebExtension");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                // The ID goes to the adapter unchecked; an unknown ID leads to whatever the
                // adapter returns or throws, and a throw reaches the caller as a fault.
                return new WebExtensionDataAdapter().GetWebExtension(webExtensionId);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetWebExtension", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public WebExtensionDto AddWebExtension(WebExtensionDto webExtensionDto)
        {
            // The lambdas only bind the arguments, and ChangeWebExtension supplies the adapter and
            // the change callback. Role check, change logging and fault handling are therefore the
            // same for adding, deleting and replacing an extension and for its assignments.
            return ChangeWebExtension("AddWebExtension", (adapter, onChange) => adapter.AddWebExtension(webExtensionDto, onChange));
        }

        public WebExtensionDto DeleteWebExtension(int webExtensionId)
        {
            return ChangeWebExtension("DeleteWebExtension", (adapter, onChange) => adapter.RemoveWebExtension(webExtensionId, onChange));
        }

        public WebExtensionDto PutWebExtension(WebExtensionDto webExtensionDto)
        {
            return ChangeWebExtension("PutWebExtension", (adapter, onChange) => adapter.PutWebExtension(webExtensionDto, onChange));
        }

        public WebExtensionAssignmentsDto PutWebExtensionAssignments(WebExtensionAssignmentsDto webExtensionDto)
        {
            return ChangeWebExtension("PutWebExtensionAssignments", (adapter, onChange) => adapter.PutWebExtensionAssignments(webExtensionDto, onChange));
        }

        /// <summary>The assignments of all users.</summary>
        public ICollection<WebExtensionUserAssignment> GetWebExtensionUserAssignments()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetWebExtensionUserAssignments");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                return new WebExtensionDataAdapter().GetWebExtensionUserAssignments(null);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetWebExtensionUserAssignments", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public bool PutWebExtensionContent(int webExtensionId, string content)
        {
            // The content goes through the same write path as the other changes, so it needs
            // AdminWriteRoles and its changes are logged, while GetWebExtensionContent below reads
            // it with a view role only.
            return ChangeWebExtension("PutWebExtensionContent", (adapter, onChange) => adapter.PutWebExtensionContent(webExtensionId, content, onChange));
        }

        public string GetWebExtensionContent(int webExtensionId)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetWebExtensionContent");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                return new WebExtensionDataAdapter().GetWebExtensionContent(webExtensionId);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetWebExtensionContent", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>A change through the adapter, written to the change log once it is done.</summary>
        private T ChangeWebExtension<T>(string operation, Func<WebExtensionDataAdapter, Action<ChangeInfo>, T> change)
        {
            // The operation name serves both the diagnostics and the error trace, so each public
            // caller passes its own name and a failure is traced under it.
            SDiagnostics.OnCallReceived(ClassTrace, operation);
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminWriteRoles);

                // There is one log per request: the adapter reports each change through the
                // callback, which appends it here, and nothing is stored yet.
                var changeLog = new ChangeLog();
                T result = change(new WebExtensionDataAdapter(), info => changeLog.Add(info));
                // Written only after the change returned; if the adapter throws, the collected
                // entries are dropped with the log and the caller gets a fault instead.
                changeLog.WriteChangeLog();
                return result;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError(operation, "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        #endregion

        #region admin notes

        public ICollection<AdminNote> GetAdminNotes()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetAdminNotes");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                // All notes the adapter returns are passed on; this method does no filtering or
                // paging.
                return new PlatformDataAdatper().GetAdminNotes();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetAdminNotes", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>Stores a new note (id 0) or changes the text of one; the author and the times are the server's.</summary>
        public AdminNote AddOrUpdateAdminNote(AdminNote adminNote)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "AddOrUpdateAdminNote");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminWriteRoles);
                // Checked after the role check, so a caller without write roles gets the role
                // fault even when sending a null note.
                if (adminNote == null)
                {
                    throw new SArgumentException("No note");
                }

                string author = SWSSecurityManager.GetCurrentPrincipalName();
                // An ID of zero or below counts as new. For ID 0 all four author and time fields
                // are set; for ID 7 only LastModifiedBy and LastModifiedAt are, and the created
                // fields stay as the caller sent them.
                if (adminNote.Id <= 0)
                {
                    adminNote.CreatedBy = author;
                    adminNote.CreatedAt = DateTimeOffset.UtcNow;
                }
                adminNote.LastModifiedBy = author;
                adminNote.LastModifiedAt = DateTimeOffset.UtcNow;

                var changeLog = new ChangeLog();
                // The note is filled in before this call, so the adapter receives the server's
                // author name and times rather than the caller's.
                AdminNote result = new PlatformDataAdatper().AddOrUpdateAdminNote(adminNote, info => changeLog.Add(info));
                changeLog.WriteChangeLog();
                return result;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("AddOrUpdateAdminNote", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public AdminNote DeleteAdminNote(int id)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "DeleteAdminNote");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminWriteRoles);

                var changeLog = new ChangeLog();
                // The adapter's answer is returned as it is; if the delete throws, the log is not
                // written.
                AdminNote result = new PlatformDataAdatper().DeleteAdminNote(id, info => changeLog.Add(info));
                changeLog.WriteChangeLog();
                return result;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("DeleteAdminNote", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        #endregion

        #region net promoter score

        /// <summary>Whether the reseller lets the clients ask for a product rating and for ideas.</summary>
        public ProductNetPromoterScoreConfiguration GetNetPromoterScoreConfiguration()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetNetPromoterScoreConfiguration");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                // CachedInstance is static and is filled by CacheValues on the reseller info
                // document. Only a call that finds nothing cached reads the document; later calls
                // return the cached settings.
                if (ProductNetPromoterScoreConfiguration.CachedInstance == null)
                {
                    new LicenseDataAdapter().GetResellerInfoDocument().CacheValues();
                }
                return ProductNetPromoterScoreConfiguration.CachedInstance;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetNetPromoterScoreConfiguration", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>Stores the reseller's settings with its reseller info, which the licence service replaces on its next download.</summary>
        public void PutNetPromoterScoreConfiguration(ProductNetPromoterScoreConfiguration config)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "PutNetPromoterScoreConfiguration");
            try
            {
                // This needs the reseller's write role instead of AdminWriteRoles, unlike every
                // other change in this file.
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ResellerWrite);

                var adapter = new LicenseDataAdapter();
                // Without a stored document a new one is started, so the old values logged below
                // are that new object's defaults.
                TenantPbxInstanceResellerInfo info = adapter.GetResellerInfoDocument() ?? new TenantPbxInstanceResellerInfo();
                var changeLog = new ChangeLog();
                // Both entries are built before the fields are overwritten because they read the
                // old values from info. Placed below the assignments, a change of rating from
                // False to True would be logged as True to True.
                changeLog.Add(new ChangeInfo { Type = KindOfChange.Change, ItemName = "NetPromoterScore", ItemAttributeName = "AllowProductRating", ParentName = string.Empty, OldValue = info.AllowProductRating.ToString(), NewValue = config.ResellerAllowsProductRating.ToString() });
                changeLog.Add(new ChangeInfo { Type = KindOfChange.Change, ItemName = "NetPromoterScore", ItemAttributeName = "AllowIdeas", ParentName = string.Empty, OldValue = info.AllowIdeas.ToString(), NewValue = config.ResellersAllowsIdeas.ToString() });
                info.AllowProductRating = config.ResellerAllowsProductRating;
                info.AllowIdeas = config.ResellersAllowsIdeas;
                adapter.SetResellerInfoDocument(info);
                // Refreshing the cache after storing keeps GetNetPromoterScoreConfiguration in
                // step without it reading the document again.
                info.CacheValues();
                // Written last, so a failure while storing or caching leaves no log entry.
                changeLog.WriteChangeLog();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("PutNetPromoterScoreConfiguration", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        #endregion

        #region transcription service

        public TranscriptionServiceInfo GetTranscriptionServiceInfo()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetTranscriptionServiceInfo");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                // Answers from the shared VoiceTranscriptions instance, the only object in this
                // file that is not created per request.
                return VoiceTranscriptions.Instance.GetTranscriptionServiceInfo();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetTranscriptionServiceInfo", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        #endregion
    }
}
