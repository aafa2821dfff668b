namespace RenviLix.RestServices
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ServiceModel;
    using System.ServiceModel.Web;
    using IpPbx.Web.Model;
    using IpPbxCDSSharedServiceLib.CommonModules;
    using RenviLix.RestServices.Interfaces;
    using RenviLix.Security;
    using RenviLix.Server.PhonebookManager;
    using RenviLix.Server.SyncManager;
    using RenviLix.WebServices;
    using RenviLix.WebServices.WCFUtils;
    using SWConfigDataLib.Datamanager;
    using SWConfigDataSharedLib.Exceptions;
    using SWConfigDataSharedLib.Tracing;

    /// <summary>
    /// The phonebook as the clients read it, from the phonebook manager's cache: the public phonebook
    /// changes since a timestamp (?clientTimestamp=) and the users of the phonebook, the employees
    /// (employees/...), with the presence the caller may see. Its routes sit at the client API's root,
    /// so the phonebook and the employees share this one service.
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults = false, ConcurrencyMode = ConcurrencyMode.Multiple, InstanceContextMode = InstanceContextMode.Single, MaxItemsInObjectGraph = Int32.MaxValue)]
    [SwaggerWcf.Attributes.SwaggerWcf("/ippbx/client/v1.0")]
    public class PhonebookService : IPhonebookService
    {
        static STraceInfo ClassTrace = new STraceInfo(TraceModules.PhonebookManager, typeof(PhonebookService));

        /// <summary>
        /// The client role of the REST clients, or a role that reads the phonebook through the SOAP
        /// phonebook service.
        /// </summary>
        private static readonly BuildInRoles[] PhonebookRoles =
        {
            BuildInRoles.Client, BuildInRoles.WebServiceUsers, BuildInRoles.UserPhoneBookReadOnly, BuildInRoles.UserPhoneBookWriteable
        };

        [SwaggerWcf.Attributes.SwaggerWcfTag("Phonebook")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public Phonebook GetPhonebook(long clientTimestamp = 0)
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetPhonebook");

                SWSSecurityManager.AssertCallingPrincipalRole(PhonebookRoles);

                // Hidden entries are left out; a deleted entry is reported by its reference.
                var entries = new List<PhonebookEntry>();
                PhonebookManager.GetPublicPhonebook(false, clientTimestamp, out long timestamp, entries, out long[] deletedReferences, true);

                return new Phonebook
                {
                    Timestamp = timestamp,
                    ServerProcessRef = CUserPhoneBookEnumImpl.ms_lServerProcessRef,
                    Entries = entries,
                    DeletedEntryReferences = deletedReferences
                };
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetPhonebook", "Failed with {0}", e.Message);

                WebApiFault fault = SDiagnostics.HandleException(e);

                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        [SwaggerWcf.Attributes.SwaggerWcfTag("Phonebook")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public ICollection<Employee> GetEmployees(int paginationIndex, int paginationCount, string search)
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetEmployees");

                SWSSecurityManager.AssertCallingPrincipalRole(PhonebookRoles);

                return PhonebookManager.GetWebPhonebook(GetCallerEntityId(), paginationIndex, paginationCount, search, true)
                    .Select(x => x.Employee)
                    .ToList();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetEmployees", "Failed with {0}", e.Message);

                WebApiFault fault = SDiagnostics.HandleException(e);

                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        [SwaggerWcf.Attributes.SwaggerWcfTag("Phonebook")]
        [SwaggerWcf.Attributes.SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public Employee GetEmployee(string siteId, string employeeId)
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "GetEmployee");

                SWSSecurityManager.AssertCallingPrincipalRole(PhonebookRoles);

                var entryId = new QualilifiedEntityID
                {
                    m_eQualifiedEntityType = QualilifiedEntityType.User,
                    m_iEntityID = int.Parse(employeeId),
                    m_iSiteID = int.Parse(siteId)
                };

                // A hidden or unknown user is not found.
                var entry = PhonebookManager.GetWebPhonebookEntry(GetCallerEntityId(), entryId, true);
                if (entry == null)
                {
                    throw new UserDbException(UserDbException.Err.EntryNotFound, "Employee not found");
                }

                return entry.Employee;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetEmployee", "Failed with {0}", e.Message);

                WebApiFault fault = SDiagnostics.HandleException(e);

                throw new WebFaultException<WebApiFault>(fault, fault.HttpStatusCode);
            }
        }

        /// <summary>
        /// The presence shown is what the authenticated caller may see (signal relations).
        /// </summary>
        private static QualilifiedEntityID GetCallerEntityId()
        {
            return new QualilifiedEntityID
            {
                m_eQualifiedEntityType = QualilifiedEntityType.User,
                m_iEntityID = SWSSecurityManager.GetCurrentIpPbxUserID(),
                m_iSiteID = SyncManager.iSideID
            };
        }
    }
}
