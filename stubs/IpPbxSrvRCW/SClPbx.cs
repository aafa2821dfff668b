// Stand-in for IpPbxSrvRCW.SClPbx, the native PBX server's (IpPbxSrv) COM server object, which is not rebuilt:
// no user or trunk is ever logged on to it and no call is made, its product information is the version of the program
// that runs it, and the calls, logins and active state it is switched to are kept while the program runs.
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace IpPbxSrvRCW
{
    /// <summary>Product information of the PBX server.</summary>
    public class TIpPbxProductInformation3
    {
        public string m_sVersionMajor;
        public string m_sVersionMinor;
    }

    /// <summary>A call the PBX server handles.</summary>
    public class TSClActiveCall
    {
        public uint m_CallID;
        public int m_UserID;
        public int m_PortID;
        public string m_CallingNumber;
        public string m_CallingName;
        public string m_CalledNumber;
        public string m_CalledName;
        public int m_State;
        public DateTime m_StartTime;
    }

    public class SClPbx : IDisposable
    {
        public SClPbx(string sServerAddress)
        {
            ServerAddress = sServerAddress;
        }

        public string ServerAddress { get; }

        /// <summary>Logs a user off all his devices; here no user is logged on, so nothing is to be done.</summary>
        public int ForceLogoffUser(int iUserID)
        {
            return 0;
        }

        /// <summary>The version of the program that hosts this object (major, minor).</summary>
        public int GetProductInformation(ref TIpPbxProductInformation3 info)
        {
            Version version = (Assembly.GetEntryAssembly() ?? typeof(SClPbx).Assembly).GetName().Version;
            info = new TIpPbxProductInformation3
            {
                m_sVersionMajor = version.Major.ToString(),
                m_sVersionMinor = version.Minor.ToString()
            };
            return 0;
        }

        /// <summary>Result code of a call for something the server does not have (a call, a mailbox).</summary>
        public const int NotFound = 1;

        private static readonly object StateLock = new object();
        private static bool callsEnabled = true;
        private static bool loginsAllowed = true;
        private static bool serverActive = true;

        /// <summary>Plays the hold music at the volume; no call is on hold here, so nothing is to be done.</summary>
        public int AdjustHoldMusicVolume(int iVolume)
        {
            return 0;
        }

        /// <summary>Logs a trunk off; here no trunk is logged on, so nothing is to be done.</summary>
        public int ForceLogoffTrunk(int iTrunkID)
        {
            return 0;
        }

        /// <summary>Whether the remote address of a site link resolves: iResult 0 where it does, 1 where not.</summary>
        public int CheckLinkAddress(string sAddress, ref int iResult)
        {
            try
            {
                iResult = Dns.GetHostAddresses(sAddress).Length > 0 ? 0 : 1;
            }
            catch (Exception e) when (e is SocketException || e is ArgumentException)
            {
                iResult = 1;
            }
            return 0;
        }

        /// <summary>Looks for a mailbox of the name; the server has no mail server here, so none is found.</summary>
        public int HasMailbox(string sName, ref string sDisplayName, ref string sMailboxID)
        {
            return NotFound;
        }

        /// <summary>The calls of the server; no call is ever made here.</summary>
        public int GetAllActiveCalls(ref TSClActiveCall[] calls)
        {
            calls = new TSClActiveCall[0];
            return 0;
        }

        /// <summary>Cancels a call; there is none here.</summary>
        public int CancelCall(uint uCallID)
        {
            return NotFound;
        }

        public int CallsLoginsEnabled(ref bool bCallsEnabled, ref bool bLoginsAllowed)
        {
            lock (StateLock)
            {
                bCallsEnabled = callsEnabled;
                bLoginsAllowed = loginsAllowed;
            }
            return 0;
        }

        public int EnableCallsLogins(bool bEnableCalls, bool bEnableLogins)
        {
            lock (StateLock)
            {
                callsEnabled = bEnableCalls;
                loginsAllowed = bEnableLogins;
            }
            return 0;
        }

        /// <summary>Whether a firmware update for the server's devices is waiting; none is here.</summary>
        public int FirmwareUpdateAvailable(ref bool bAvailable)
        {
            bAvailable = false;
            return 0;
        }

        /// <summary>The keep-alive states of a master/standby pair; this server runs alone.</summary>
        public int GetStandByStates(ref TSClKeepAliveStates states)
        {
            states = new TSClKeepAliveStates();
            return 0;
        }

        /// <summary>The server runs alone (type 1, standalone) and connected to no standby server.</summary>
        public int GetServerStateAndType(ref bool bIsActive, ref ushort eType, ref bool bConnected)
        {
            lock (StateLock)
            {
                bIsActive = serverActive;
            }
            eType = 1;
            bConnected = false;
            return 0;
        }

        public int SetServerState(bool bActive)
        {
            lock (StateLock)
            {
                serverActive = bActive;
            }
            return 0;
        }

        public void Dispose()
        {
        }
    }
}
