/*
 * Holds the static state shared by every instance of the server facade: a trace descriptor, a
 * settable hook, a nullable cached number, a clock-seeded random generator and role lists. It also
 * declares a private enum of port lookup criteria and two serializable types, where a site context
 * carries a realm and a list of presence contexts. A presence context can be copied with a prefix
 * put in front of each of its numbers.
 */
using System;
using System.Data.SqlClient;
using System.Net.Mail;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Xml.Serialization;
using Authentication;
using BoxOperation;
using BoxOperation.API;
using BoxOperation.API.Facilities;
using BoxOperation.API.Interfaces;
using ExcelLibrary.SpreadSheet;
using IALPluginWrapper;
using IpPbx.Cloud.RegistrationApi.Model;
using IpPbx.Configuration.Model.Config;
using IpPbx.Configuration.Model.Info;
using IpPbx.Logger;
using Pelleto.Common.Authentication;
using Pelleto.Common.DirectoryServices;
using Pelleto.Common.DirectoryServices.ExchangeWebServices;
using Pelleto.Common.Graph.Services;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using SWConfigDataLib;
using SWConfigDataLib.Datamanager;
using SWConfigDataLib.Datamanager.WebModel;
using SWConfigDataLib.TableConfig;
using SWConfigDataSharedLib;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Network;
using SWConfigDataSharedLib.Security;
using SWConfigDataSharedLib.Tracing;
using SWConfigDataSharedLib.Type;
using SWConfigDataSharedLib.Type.Info;
using SWConfigDataSharedLib.Update;
using SWConfigDataSharedLib.Util;
using SWConfigDataSharedLib.Web.Model;
using RenviLix.ChangeManagement;
using RenviLix.ChangeManagement.Logging;
using RenviLix.ChangeManagement.Logging.CompareLogs;
using SWConfigDataLib.Datamanager;
using SWConfigDataLib.Datamanager.Administration;
using RenviLix.DFIPPBX;
using RenviLix.DFIPPBX.Calllog;
using RenviLix.DFIPPBX.Conferencing;
using RenviLix.DFIPPBX.Security;
using RenviLix.DFSECURITY;
using RenviLix.DistributedIO;
using RenviLix.FileManagement;
using RenviLix.Integration.SpaceManager;
using SWConfigDataSharedServiceLib.Services.Models;
using RenviLix.LDAPProvider;
using RenviLix.Reporting;
using RenviLix.Security;
using RenviLix.Stub;
using RenviLix.SWForceWS;
using RenviLix.WebServices.Interfaces;
using IpPbx.LORVENIA.Provisioning.Model;
using RenviLix.WParser;
using X509 = IpPbx.X509Certificate.X509;

namespace RenviLix.WebServices {
    public partial class CIppbxServerFacadeImpl : IIppbxServerFacade {
        /// <summary>
        /// Static, so a single trace descriptor for the web service module serves all facade
        /// instances.
        /// </summary>
        private static STraceInfo ClassTrace = new STraceInfo(TraceModules.IPPBX_WEB_SERVICE, typeof(CIppbxServerFacadeImpl));

        /// <summary>
        /// Starts as null; being static, a value set once is seen by every instance and thread.
        /// </summary>
        private static Action TestAction { get; set; } = null;

        /// <summary>
        /// Starts as null, so readers must treat "not yet set" apart from zero.
        /// </summary>
        private static Int32? cachedNumber = null;

        /// <summary>
        /// Seeded from the hash of the current UTC tick count, so each process start normally gets
        /// a different sequence; one static instance serves all callers.
        /// </summary>
        private static readonly Random m_Random = new Random(DateTime.UtcNow.Ticks.GetHashCode());

        //these roles can execute this commands
        private static BuildInRoles[] accessRoles = { BuildInRoles.BuildInHelpdesk, BuildInRoles.BuildInAdministrator };

        //these roles can execute this commands
        private static BuildInRoles[] adminRoles = { BuildInRoles.BuildInAdministrator };

        /// <summary>
        /// Private, so only this class selects lookups with it; All is the first member and thus
        /// the default value 0.
        /// </summary>
        private enum PortRequestType {
            All,
            Name,
            SIPUserID,
            SIPUsername,
            PublicNumber,
            PortId,
            LoginId
        }
    }

    /// <summary>
    /// Only fields marked DataMember are serialized, under their field names.
    /// </summary>
    [DataContract]
    public class TPresenceContext {
        [DataMember]
        public String Name;
        [DataMember]
        public Int32 UserID;
        [DataMember]
        public String[] Numbers;

        /// <summary>
        /// Name and UserID are copied, and a new array replaces Numbers so the original stays
        /// unchanged; prefix "0" turns {"123","456"} into {"0123","0456"}, and a null prefix
        /// interpolates as empty. A null Numbers throws.
        /// </summary>
        internal TPresenceContext CloneWithPrefix(String prefix)
        {
            var clone = new TPresenceContext();
            clone.UserID = this.UserID;
            clone.Name = this.Name;
            clone.Numbers = this.Numbers;
            clone.Numbers = new String[Numbers.Length];
            for(var index = 0; index < Numbers.Length; ++index)
            {
                clone.Numbers[index] = $"{prefix}{Numbers[index]}";
            }
            return clone;
        }
    }

    /// <summary>
    /// Without an explicit Name, the member appears as "contextList" in the serialized contract.
    /// </summary>
    [DataContract]
    public class TSiteContext {
        [DataMember]
        public Guid SiteID;
        [DataMember]
        public String SipRealm;
        [DataMember]
        public TPresenceContext[] contextList;
    }
}
