/*
 * Authenticates every request by passing it unchanged to the ServiceAuthenticationManager base, so
 * it adds no checks and sets no principal of its own.
 */
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Tracing;
using System;
using System.Collections.ObjectModel;
using System.IdentityModel.Policy;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;

namespace RenviLix.Security.WCF
{
	public class AnonymousAuthenticationManager : ServiceAuthenticationManager
	{
		public override ReadOnlyCollection<IAuthorizationPolicy> Authenticate(ReadOnlyCollection<IAuthorizationPolicy> authPolicy, Uri listenUri, ref Message message)
        {
            return  base.Authenticate(authPolicy, listenUri, ref message);
        }
	}
}
