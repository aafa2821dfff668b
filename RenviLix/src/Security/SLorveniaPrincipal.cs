/*
 * Abstract base for phone-device principals whose subclasses load Pin and UserInfo during Refresh
 * and set m_InitTime on success. This class answers the SPrincipal identity queries from that
 * UserInfo. Tenant domain, admin profile and email address come back as empty strings,
 * SelectedPrincipal hands back the same instance, and Reset does nothing. IsExpired compares the
 * age of m_InitTime with SLoginManager.LorveniaExpireTimeSpan.
 */
using System;
using System.Security.Principal;
using IpPbx.Configuration.Model.Info;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.Security
{
    public abstract class SLorveniaPrincipal : SPrincipal
    {
        /// <summary>
        /// IP-Phone's Unprotected Pin
        /// </summary>
        public string Pin { get; protected set; }

        /// <summary>
        /// IpPbx user information
        /// </summary>
        public UserInfo UserInfo { get; protected set; }

        protected SLorveniaPrincipal(IIdentity identity)
            : base(identity)
        {
        }

        public override int GetIpPbxUserID()
        {
            // Reads UserInfo as last loaded by a subclass Refresh; it is null until such a load
            // has assigned it.
            return UserInfo.UserId;
        }

        public override string GetIpPbxUserName()
        {
            return UserInfo.Name;
        }

        public override string GetUniquePrincipalName()
        {
            return UserInfo.Name;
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
            // The single name of the loaded user is the only possible choice, which matches
            // SelectedPrincipal returning this.
            return new string[] { UserInfo.Name };
        }

        public override SPrincipal SelectedPrincipal(string SelectedIpPbxUserName)
        {
            return this;
        }

        public override void Reset()
        {
        }

        public override bool IsExpired
        {
            get
            {
                // Uses local time, the same clock subclasses use for m_InitTime; e.g. with a 10
                // minute span and m_InitTime set 11 minutes ago this returns true.
                if (DateTime.Now - m_InitTime > SLoginManager.LorveniaExpireTimeSpan)
                {
                    return true;
                }
                return false;
            }
        }
    }
}
