/*
 * Builds a trusted principal from an already established identity on top of the Windows principal
 * logic. It records whether only PBX users are allowed and which PBX user name was chosen, then
 * forces an immediate refresh.
 */
using System.Security.Principal;
using SWConfigDataSharedLib.Security;
using SWConfigDataSharedLib.Tracing;

namespace RenviLix.Security
{
    public class STrustedPrincipal : SWindowsPrincipal
    {
        /// <summary>
        /// Constructs a TrustedPrincipal from an identity.
        /// </summary>
        /// <param name="identity"></param>
        /// <param name="onlyIpPbxUsers"></param>
        /// <param name="selectedIpPbxUserName"></param>
        public STrustedPrincipal(IIdentity identity, bool onlyIpPbxUsers, string selectedIpPbxUserName)
            : base(identity)
        {
            SPrincipal.ClassTrace.TraceInfo($"{nameof(STrustedPrincipal)}({identity.Name})");
            _onlyIpPbxUsers = onlyIpPbxUsers;

            // Null becomes empty. A leading "ippbx:" in any letter case is cut by six characters,
            // so "IPPBX:user1" becomes "user1".
            m_SelectedIpPbxUserName = selectedIpPbxUserName ?? "";
            if (m_SelectedIpPbxUserName.StartsWith("ippbx:", System.StringComparison.InvariantCultureIgnoreCase))
            {
                m_SelectedIpPbxUserName = m_SelectedIpPbxUserName.Substring(6);
            }
            // The fields above are set first, so the Refresh that follows Expire runs with them in
            // place.
            Expire();
            Refresh();
        }
    }
}
