/*
 * Supplies a fixed principal for callers without a login. It is built on the identity of user id 0
 * and answers every query with constants: 0, "Anonymous", empty strings or an empty array. Refresh
 * and Reset leave it unchanged.
 */
namespace RenviLix.Security
{
    /// <summary>
    /// Inherited permission from SPrincipal for anonymous principals
    /// </summary>
    internal class SAnonymousPrincipal : SPrincipal
    {
        #region " Constructor "

        internal SAnonymousPrincipal() : base(SIpPbxIndentity.FromUserId(0, true))
        { }

        #endregion

        #region " Members "

        public override void Refresh()
        {
        }

        public override int GetIpPbxUserID()
        {
            return 0;
        }

        public override string GetIpPbxUserName()
        {
            return "Anonymous";
        }

        public override string GetUniquePrincipalName()
        {
            return "";
        }

        public override string GetTenantDomain()
        {
            return "";
        }

        public override string GetAdminProfileName()
        {
            return "";
        }

        public override string GetUserEmailAddress()
        {
            return "";
        }

        public override string[] GetPossibleIpPbxUserNames()
        {
            return new string[0];
        }

        /// <summary>
        /// Ignores the requested user name and returns itself, matching GetPossibleIpPbxUserNames,
        /// which offers no other names to select.
        /// </summary>
        public override SPrincipal SelectedPrincipal(string SelectedIpPbxUserName)
        {
            return this;
        }

        public override void Reset()
        {
            //Do nothing
        }

        #endregion
    }
}
