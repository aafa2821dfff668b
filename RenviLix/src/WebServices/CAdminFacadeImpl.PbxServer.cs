/*
 * Every public method here follows one path: trace the call, check the caller's role, open an
 * SClPbx client on the configured server address for just that call, and hand back the server's
 * code, with any exception traced and rethrown as a FaultException<TException>. Most methods go
 * through CallPbx, where a nonzero code is logged as a warning but still returned. The hold music
 * and active call methods repeat the same path inline because they need more than a result code.
 * Wrappers with ref or out parameters copy them through locals, since a lambda cannot capture ref
 * or out parameters.
 */
using System;
using System.Linq;
using System.ServiceModel;
using IpPbxSrvRCW;
using RenviLix.ChangeManagement.Detection;
using RenviLix.Security;
using RenviLix.Transport.Admin;
using RenviLix.WebServices.WCFUtils;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.WebServices
{
    /// <summary>
    /// The admin facade's control of the PBX server: hold music, logoffs, active calls, calls and
    /// logins, standby and server state. The server is reached through its COM object (SClPbx); the
    /// int each call returns is the server's result code (0: success).
    /// </summary>
    public partial class CAdminFacadeImpl
    {
        /// <summary>The hold music volume stored in the global configuration (0 where none is stored).</summary>
        public int GetHoldMusicVolume(out int iVolume)
        {
            // Everything from the role check on sits inside the try, so anything the check or the
            // data layer throws is traced and reaches the caller as a fault.
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetHoldMusicVolume");
                // Reading the volume needs only a view role; AdjustHoldMusicVolume asks for a
                // write role.
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                var ds = new DataSetGlobalConfig();
                new DMGlobalConfig().fillDataSet(ref ds);
                // Only the first global configuration row is used; an empty table ends in
                // SSystemException, which the catch turns into a fault.
                var row = ds.GlobalConfig.FirstOrDefault() ?? throw new SSystemException("No global configuration found.");
                // A null column is reported as 0, and this path always returns code 0.
                iVolume = row.IsHoldmusicVolumeNull() ? 0 : row.HoldmusicVolume;
                return 0;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetHoldMusicVolume", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// The server plays the hold music at the volume; with bCommit the volume is stored in the
        /// global configuration (logged, and the services learn of it).
        /// </summary>
        public int AdjustHoldMusicVolume(int iVolume, bool bCommit)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "AdjustHoldMusicVolume");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminWriteRoles);

                int result;
                // The client is disposed before the configuration is written, so the server
                // connection is not held during the database work.
                using (var pbx = new SClPbx(SWConfigDataSharedLib.Config.Config.IpPbxServerAddress))
                {
                    result = pbx.AdjustHoldMusicVolume(iVolume);
                }
                // The volume is stored only when the server accepted it (code 0) and bCommit is
                // set; a failure code is returned with the configuration untouched, and with
                // bCommit false only the server is told.
                if (result == 0 && bCommit)
                {
                    var dm = new DMGlobalConfig();
                    var ds = new DataSetGlobalConfig();
                    dm.fillDataSet(ref ds);
                    var row = ds.GlobalConfig.FirstOrDefault() ?? throw new SSystemException("No global configuration found.");
                    // The detector is built from the row before the assignment and given the row
                    // again after the update, so it sees the row both before and after the change.
                    var detector = new GlobalConfigEnumChangeDetector(row);
                    // The column holds a short, so iVolume is narrowed by the cast.
                    row.HoldmusicVolume = (short)iVolume;
                    dm.updateDataSet(ds);
                    detector.DetectChanges(row);
                }
                return result;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("AdjustHoldMusicVolume", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public int ForceLogoffUser(int UserID)
        {
            return CallPbx("ForceLogoffUser", AdminWriteRoles, pbx => pbx.ForceLogoffUser(UserID));
        }

        public int ForceLogoffTrunk(int TrunkID)
        {
            return CallPbx("ForceLogoffTrunk", AdminWriteRoles, pbx => pbx.ForceLogoffTrunk(TrunkID));
        }

        /// <summary>Whether the server reaches the remote address of a site link; iResult gets the server's answer.</summary>
        public int CheckLinkAddress(string LinkRemoteAddress, ref int iResult)
        {
            // The ref value goes into a local for the lambda and is copied back after the call,
            // also when the code is nonzero; if CallPbx throws, iResult keeps its old value.
            int result = iResult;
            int code = CallPbx("CheckLinkAddress", AdminViewRoles, pbx => pbx.CheckLinkAddress(LinkRemoteAddress, ref result));
            iResult = result;
            return code;
        }

        /// <summary>Whether the server finds a mailbox of the name; DisplayName and MailBoxID get the mailbox found.</summary>
        public int HasMailbox(string Name, ref string DisplayName, ref string MailBoxID)
        {
            string displayName = DisplayName;
            string mailBoxId = MailBoxID;
            int code = CallPbx("HasMailbox", AdminViewRoles, pbx => pbx.HasMailbox(Name, ref displayName, ref mailBoxId));
            DisplayName = displayName;
            MailBoxID = mailBoxId;
            return code;
        }

        /// <summary>The calls the server handles now.</summary>
        public TActiveCallEnum GetAllActiveCalls()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetAllActiveCalls");
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                // Stays null if the server fills in nothing; the null is replaced by an empty
                // array below, so the result always carries an array.
                TSClActiveCall[] calls = null;
                using (var pbx = new SClPbx(SWConfigDataSharedLib.Config.Config.IpPbxServerAddress))
                {
                    int result = pbx.GetAllActiveCalls(ref calls);
                    // Unlike CallPbx, a nonzero code is thrown here, because this method returns
                    // calls rather than a code; {0:X} prints it in hex, so 255 appears as "FF".
                    if (result != 0)
                    {
                        throw new SSystemException(string.Format("The PBX server cannot list its calls ({0:X}).", result));
                    }
                }
                // Each server entry is copied field by field into the transport type.
                return new TActiveCallEnum
                {
                    ActiveCallEntries = (calls ?? new TSClActiveCall[0]).Select(c => new TActiveCallEnum.TActiveCallEntry
                    {
                        m_CallID = c.m_CallID,
                        m_UserID = c.m_UserID,
                        m_PortID = c.m_PortID,
                        m_CallingNumber = c.m_CallingNumber,
                        m_CallingName = c.m_CallingName,
                        m_CalledNumber = c.m_CalledNumber,
                        m_CalledName = c.m_CalledName,
                        m_State = c.m_State,
                        m_StartTime = c.m_StartTime
                    }).ToArray()
                };
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetAllActiveCalls", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public int CancelCall(uint CallID)
        {
            return CallPbx("CancelCall", AdminWriteRoles, pbx => pbx.CancelCall(CallID));
        }

        public int CallsLoginsEnabled(out bool bCallsEnabled, out bool bLoginsAllowed)
        {
            // The out parameters must be assigned, so the locals start false and stay false
            // wherever the server sets nothing.
            bool calls = false, logins = false;
            int code = CallPbx("CallsLoginsEnabled", AdminViewRoles, pbx => pbx.CallsLoginsEnabled(ref calls, ref logins));
            bCallsEnabled = calls;
            bLoginsAllowed = logins;
            return code;
        }

        public int EnableCallsLogins(bool bEnableCalls, bool bEnableLogins)
        {
            return CallPbx("EnableCallsLogins", AdminWriteRoles, pbx => pbx.EnableCallsLogins(bEnableCalls, bEnableLogins));
        }

        public int FirmwareUpdateAvaiable(ref bool avaiable)
        {
            // The method keeps its name as it stands and calls the server's
            // FirmwareUpdateAvailable.
            bool available = avaiable;
            int code = CallPbx("FirmwareUpdateAvaiable", AdminViewRoles, pbx => pbx.FirmwareUpdateAvailable(ref available));
            avaiable = available;
            return code;
        }

        /// <summary>The keep-alive states of the master and standby server.</summary>
        public int GetStandByStates(out TSClKeepAliveStates states)
        {
            TSClKeepAliveStates result = null;
            int code = CallPbx("GetStandByStates", AdminViewRoles, pbx => pbx.GetStandByStates(ref result));
            states = result;
            return code;
        }

        public int GetServerStateAndType(out bool bIsActive, out ushort eType, out bool bConnected)
        {
            bool active = false, connected = false;
            // eType is 0 unless the server sets it.
            ushort type = 0;
            int code = CallPbx("GetServerStateAndType", AdminViewRoles, pbx => pbx.GetServerStateAndType(ref active, ref type, ref connected));
            bIsActive = active;
            eType = type;
            bConnected = connected;
            return code;
        }

        public int SetServerState(bool bActive)
        {
            return CallPbx("SetServerState", AdminWriteRoles, pbx => pbx.SetServerState(bActive));
        }

        /// <summary>Checks the roles, calls the PBX server and returns its result code; a failure reaches the caller as a fault.</summary>
        private static int CallPbx(string operation, BuildInRoles[] roles, Func<SClPbx, int> call)
        {
            // The operation name serves both as the trace source and in the warning and error
            // messages.
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, operation);
                SWSSecurityManager.AssertCallingPrincipalRole(roles);

                // A new client per call, disposed when the result is returned.
                using (var pbx = new SClPbx(SWConfigDataSharedLib.Config.Config.IpPbxServerAddress))
                {
                    int result = call(pbx);
                    // A nonzero code is not treated as an error: it is logged in hex (16 appears
                    // as "10") and returned for the caller to interpret.
                    if (result != 0)
                    {
                        ClassTrace.TraceWarning(operation, "PBX server answered {0:X}", result);
                    }
                    return result;
                }
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(operation, "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }
    }
}
