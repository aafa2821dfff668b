using System;
using System.Security.Principal;
using System.ServiceModel;

using IpPbx.Configuration.Model;

using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Tracing;

using IpPbxLib.Security.Native;
using IpPbxLib.Users;
using IpPbxLib.Services.Share;

using IpPbx.Configuration.Model.Info;

using RenviLix.WebServices.Interfaces;
using RenviLix.WebServices.WCFUtils;
using RenviLix.Security;

namespace RenviLix.WebServices
{
    /// <summary>
    /// A new instance serves each call, so no per-instance state is shared between requests. The
    /// static trace object is shared across all calls.
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults = true, 
        ConcurrencyMode = ConcurrencyMode.Multiple, InstanceContextMode = InstanceContextMode.PerCall, MaxItemsInObjectGraph = int.MaxValue)]
    public class CLoginWindowsImpl : ILoginWindows
    {
        #region Static Attributes
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.MOD_LWS, typeof(CLoginWindowsImpl));
        #endregion

        #region ILoginWindows methods
        #region Metodos de sessão
        /// <summary>
        /// Login para utilizadores com autenticação Windows
        /// </summary>
        [OperationBehavior(Impersonation = ImpersonationOption.NotAllowed)]
        public WindowsAuthenticationResult Login(IpPbx.Web.Model.WindowsLoginCredentials credentials)
        {
            try
            {
                // Regista a chamada na tabela de PerformanceCounters
                SDiagnostics.OnCallReceived(ClassTrace, "Login", SPerformanceCounterManager.CounterName.LoginWindowsHit);

                // Tenta logar o usuário
                string ipPbxUserName = credentials != null ? credentials.UserName : string.Empty;
                // A missing credentials object falls back to an empty user name and to matching
                // phone-system users only (true).
                bool onlyIpBxUsers = credentials?.OnlyIpPbxUsers ?? true;

                ClassTrace.TraceVerbose(nameof(Login), $"IpPbxUserName:'{ipPbxUserName}' onlyIpBxUsers: {onlyIpBxUsers}");

                // Only Windows-authenticated callers can proceed. Any other primary identity type
                // is cast to null and gets a plain Failed result, not a fault.
                WindowsIdentity windowsIdentity = ServiceSecurityContext.Current.PrimaryIdentity as WindowsIdentity;
                if (windowsIdentity == null)
                {
                    return new WindowsAuthenticationResult { ResultType = WindowsAuthenticationResultType.Failed };
                }

                SWindowsPrincipal iedPrincipal;
                // The lock is taken per caller identity, so concurrent logins by the same Windows
                // account build and check their principal one at a time, while logins by different
                // accounts are not held up. ConcurrencyMode.Multiple with PerCall instances gives
                // no such ordering by itself.
                lock (LoginThreadLocks.GetLock(ServiceSecurityContext.Current.PrimaryIdentity))
                {
                    ClassTrace.TraceVerbose(nameof(Login), "EnterLock");

                    // The principal is built inside the lock with the requested user name, which
                    // may be null when no credentials were sent.
                    iedPrincipal = new STrustedPrincipal(ServiceSecurityContext.Current.PrimaryIdentity, onlyIpBxUsers, credentials?.UserName);

                    /// Verifica se o mapeamento é permitido e efectuado com sucesso.
                    /// As verificações ao Login Windows (se existe, se não aparece mapeado para mais que um utilizador, 
                    /// se o utilizador não aparece bloqueado) são efectuadas construtor do SWindowsPrincipal
                    /// (A verificação se aparece mais que uma vez é feita pela instrução: bool ambiguous 
                    /// DataWebWCFRefLib.DataWeb.PrincipalIPbx.WindowsUser.CheckDWUserIsValid(windowsPrincipal, out ambiguous);)

                    if (!iedPrincipal.CheckIsAuthenticated())
                    {
                        return new WindowsAuthenticationResult { ResultType = WindowsAuthenticationResultType.Failed };
                    }
                }

                ClassTrace.TraceVerbose(nameof(Login), "ExitLock");

                // Refresh runs outside the lock, after authentication has succeeded. The ambiguity
                // and lock checks below read the state it leaves.
                iedPrincipal.Refresh();

                // Ambiguity is checked before the locked state, so an identity mapped to several
                // phone-system users reports the mapping problem even if one of them is locked.
                // Both replies return candidate user names and no tokens.
                if (iedPrincipal.IsWindowsUserAmbiguous == true)
                {
                    return new WindowsAuthenticationResult
                    {
                        ResultType = WindowsAuthenticationResultType.WindowsUserIdentityMappedMoreThanOnce,
                        PossibleIpPbxUsernames = iedPrincipal.GetPossibleIpPbxUserNames()
                    };
                }

                if (iedPrincipal.Locked == true)
                {
                    return new WindowsAuthenticationResult
                    {
                        ResultType = WindowsAuthenticationResultType.UserIsLocked,
                        PossibleIpPbxUsernames = iedPrincipal.GetPossibleIpPbxUserNames()
                    };
                }

                return new WindowsAuthenticationResult
                {
                    ResultType = WindowsAuthenticationResultType.Succeeded,
                    AccessToken = SWSSecurityManager.GetSecurityToken(iedPrincipal), /// <= Security manager mantem relação directa com Token
                    UserId = iedPrincipal.GetIpPbxUserID(),
                    RefreshToken = SWSSecurityManager.GetSecurityRefreshToken(iedPrincipal),
                    Username = iedPrincipal.GetIpPbxUserName()
                };
            }
            catch (SSecurityAccessException securityInvalidCredentialsException)
            {
                ClassTrace.Trace(nameof(Login), "Failed with {0}", securityInvalidCredentialsException.Message);

                return new WindowsAuthenticationResult { ResultType = WindowsAuthenticationResultType.Failed };
            }
            catch (Exception exc)
            {
                ClassTrace.TraceError(nameof(Login), "Failed with {0}", exc.Message);
                ClassTrace.TraceException(exc);

                // Together with IncludeExceptionDetailInFaults on the service, the fault carries
                // exception details back to the client.
                throw new FaultException<TException>(SSoapException.CreateTException(exc));
            }

        }

        /// <summary>
        /// Serviço para aferir se a comunicação cliente servidor está operacional. 
        /// Passando credenciais inválidas, a verificação de que as credenciais estão inválidas tem de ser efectuada
        /// no cliente, uma vez que o Ping simplesmente verifica a operacionalidade do serviço.
        /// </summary>
        [OperationBehavior(Impersonation = ImpersonationOption.NotAllowed)]
        public void Ping()
        {
            try
            {
                // Regista a chamada na tabela de PerformanceCounters
                SDiagnostics.OnCallReceived(ClassTrace, "Ping", SPerformanceCounterManager.CounterName.LoginWindowsHit);
                ClassTrace.TraceVerbose("Ping", "()");
            }
            catch (Exception exc)
            {
                ClassTrace.TraceError("Ping", "Failed with {0}", exc.Message);
                ClassTrace.TraceException(exc);

                throw new FaultException<TException>(SSoapException.CreateTException(exc));
            }
        } 
        #endregion WebService methods
        #endregion
    }
}
