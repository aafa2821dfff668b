using System;
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using System.Text;
using IpPbx.Model.Info;
using SWConfigDataSharedLib.Security;
using SWConfigDataSharedLib.Tracing;

namespace RenviLix.Server
{
    /// <summary>
    /// The dynamic login ids and pre-shared keys of users and trunk ports: a login id identifies a user (per
    /// kind of login) or a port to the PBX server without its credentials; a user's login id is valid once.
    /// The values live while the service runs and are created on first use.
    /// </summary>
    public static class LoginIDManager
    {
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.WebServices, typeof(LoginIDManager));
        private const int PskLength = 32;

        private static readonly ConcurrentDictionary<Tuple<int, LoginIdType>, Guid> UserLoginIds = new ConcurrentDictionary<Tuple<int, LoginIdType>, Guid>();
        private static readonly ConcurrentDictionary<Guid, Tuple<int, LoginIdType>> UsersByLoginId = new ConcurrentDictionary<Guid, Tuple<int, LoginIdType>>();
        private static readonly ConcurrentDictionary<int, Guid> PortLoginIds = new ConcurrentDictionary<int, Guid>();
        private static readonly ConcurrentDictionary<Guid, int> PortsByLoginId = new ConcurrentDictionary<Guid, int>();
        private static readonly ConcurrentDictionary<int, byte[]> UserPsks = new ConcurrentDictionary<int, byte[]>();
        private static readonly ConcurrentDictionary<int, byte[]> PortPsks = new ConcurrentDictionary<int, byte[]>();
        private static readonly object Lock = new object();

        public static Guid GetUserLoginID(int userId, LoginIdType type = LoginIdType.Sip)
        {
            lock (Lock)
            {
                var key = Tuple.Create(userId, type);
                if (!UserLoginIds.TryGetValue(key, out Guid loginId))
                {
                    loginId = Guid.NewGuid();
                    UserLoginIds[key] = loginId;
                    UsersByLoginId[loginId] = key;
                }
                return loginId;
            }
        }

        /// <summary>The user of the login id (0 when unknown or of another kind); the id is used up.</summary>
        public static int GetUserIDAndInvalidateLoginID(Guid loginId, LoginIdType type = LoginIdType.Sip)
        {
            lock (Lock)
            {
                if (!UsersByLoginId.TryGetValue(loginId, out Tuple<int, LoginIdType> key) || key.Item2 != type)
                {
                    ClassTrace.TraceInfo("GetUserIDAndInvalidateLoginID", "Unknown login id {0}", loginId);
                    return 0;
                }
                UsersByLoginId.TryRemove(loginId, out _);
                UserLoginIds.TryRemove(key, out _);
                return key.Item1;
            }
        }

        public static Guid GetPortLoginID(int portId)
        {
            lock (Lock)
            {
                if (!PortLoginIds.TryGetValue(portId, out Guid loginId))
                {
                    loginId = NewPortLoginId(portId);
                }
                return loginId;
            }
        }

        /// <summary>The port of the login id, 0 when unknown.</summary>
        public static int GetPortID(Guid loginId)
        {
            return PortsByLoginId.TryGetValue(loginId, out int portId) ? portId : 0;
        }

        public static Guid ReplacePortLoginID(int portId)
        {
            lock (Lock)
            {
                if (PortLoginIds.TryGetValue(portId, out Guid old))
                {
                    PortsByLoginId.TryRemove(old, out _);
                }
                return NewPortLoginId(portId);
            }
        }

        public static byte[] GetUserPSK(int userId) => UserPsks.GetOrAdd(userId, _ => NewPsk());

        public static byte[] ReplaceUserPSK(int userId) => UserPsks[userId] = NewPsk();

        public static byte[] GetPortPSK(int portId) => PortPsks.GetOrAdd(portId, _ => NewPsk());

        public static byte[] ReplacePortPSK(int portId) => PortPsks[portId] = NewPsk();

        /// <summary>The key as text: printable keys as they are, others as hexadecimal digits.</summary>
        public static string ConvertPskFromEncryptedToAscii(byte[] psk)
        {
            if (psk == null)
            {
                return null;
            }
            return psk.All(b => b >= 0x21 && b < 0x7F) ? Encoding.ASCII.GetString(psk) : BitConverter.ToString(psk).Replace("-", string.Empty);
        }

        /// <summary>
        /// Fills the dynamic columns of the rows of users and ports: LoginID (the current login id) and PSK
        /// (the current pre-shared key), where a table has them beside UserID or PortID.
        /// </summary>
        public static void SetDynamicValuesToDataSet(DataSet ds)
        {
            foreach (DataTable table in ds.Tables)
            {
                bool user = table.Columns.Contains("UserID");
                bool port = !user && table.Columns.Contains("PortID");
                if (!user && !port)
                {
                    continue;
                }
                DataColumn loginIdColumn = table.Columns.Contains("LoginID") ? table.Columns["LoginID"] : null;
                DataColumn pskColumn = table.Columns.Contains("PSK") ? table.Columns["PSK"] : null;
                if (loginIdColumn == null && pskColumn == null)
                {
                    continue;
                }
                foreach (DataRow row in table.Rows)
                {
                    if (row.RowState == DataRowState.Deleted || row[user ? "UserID" : "PortID"] == DBNull.Value)
                    {
                        continue;
                    }
                    int id = Convert.ToInt32(row[user ? "UserID" : "PortID"]);
                    bool unchanged = row.RowState == DataRowState.Unchanged;
                    if (loginIdColumn != null && loginIdColumn.DataType == typeof(Guid))
                    {
                        row[loginIdColumn] = user ? GetUserLoginID(id) : GetPortLoginID(id);
                    }
                    if (pskColumn != null && pskColumn.DataType == typeof(byte[]))
                    {
                        row[pskColumn] = user ? GetUserPSK(id) : GetPortPSK(id);
                    }
                    if (unchanged)
                    {
                        // The dynamic values are no change to be written back.
                        row.AcceptChanges();
                    }
                }
            }
        }

        private static Guid NewPortLoginId(int portId)
        {
            Guid loginId = Guid.NewGuid();
            PortLoginIds[portId] = loginId;
            PortsByLoginId[loginId] = portId;
            return loginId;
        }

        private static byte[] NewPsk()
        {
            return Encoding.ASCII.GetBytes(SRandomPassword.RandomAlphaNumericString(PskLength));
        }
    }
}
