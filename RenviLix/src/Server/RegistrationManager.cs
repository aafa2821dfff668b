using System;
using IpPbxSrvRCW;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Tracing;

namespace RenviLix.Server
{
    /// <summary>
    /// Registration of the client servers at this reporting server: a client is only registered and
    /// accounted while this server holds its reporting licence (a licence with a server serial number from
    /// the PBX server's licence object) and while the client is neither expired nor deactivated.
    /// </summary>
    public static class RegistrationManager
    {
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.ConfigService, typeof(RegistrationManager));

        /// <summary>The serial number of this server's licence; empty without licence.</summary>
        public static string ServerSerialNumber
        {
            get
            {
                string serial = string.Empty;
                uint errorCode = 0;
                new SClLicense(SWConfigDataSharedLib.Config.Config.IpPbxServerAddress).GetServerSerialNumber(ref serial, ref errorCode);
                return errorCode == 0 ? serial ?? string.Empty : string.Empty;
            }
        }

        /// <summary>Whether the reporting licence of this server exists.</summary>
        public static bool AlbinoniLicenseExists => !string.IsNullOrEmpty(ServerSerialNumber);

        /// <summary>A client gets access while the licence exists and it is neither expired nor deactivated.</summary>
        public static bool CheckClientRegistration(DataSetReportLicensing.ClientRow client)
        {
            DateTime now = DateTime.UtcNow;
            bool active = (client.IsDeactivationDateNull() || client.DeactivationDate > now) && client.ExpirationDate > now;
            ClassTrace.TraceInfo("CheckClientRegistration", "({0}) active: {1}", client.ClientID, active);
            return AlbinoniLicenseExists && active;
        }

        /// <summary>Starts the accounting of a client with its first access entry.</summary>
        public static void StartAccounting(Guid clientId)
        {
            ClassTrace.TraceInfo("StartAccounting", "({0})", clientId);
            new DMReportLicensing().AddClientAccessAccounting(clientId);
        }

        /// <summary>Accounts the access of every client that was active on the day.</summary>
        public static void GenerateAccountings(DateTime day)
        {
            ClassTrace.TraceInfo("GenerateAccountings", "({0:d})", day);
            var dm = new DMReportLicensing();
            var ds = new DataSetReportLicensing();
            dm.fillDataSetWithAllClients(ds);
            foreach (DataSetReportLicensing.ClientRow client in ds.Client)
            {
                if (client.FirstClientAccess.Date <= day.Date && (client.IsDeactivationDateNull() || client.DeactivationDate.Date > day.Date))
                {
                    dm.AddClientAccessAccounting(client.ClientID);
                }
            }
        }
    }
}
