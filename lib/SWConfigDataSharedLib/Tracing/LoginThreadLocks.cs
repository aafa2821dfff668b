using System;
using System.Collections.Concurrent;
using System.Security.Principal;

namespace SWConfigDataSharedLib.Tracing
{
    /// <summary>One lock object per login name, so concurrent logins of the same user run one after the other.</summary>
    public static class LoginThreadLocks
    {
        private static readonly ConcurrentDictionary<string, object> locks = new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public static object GetLock(string userName) => locks.GetOrAdd(userName ?? string.Empty, _ => new object());

        public static object GetLock(IIdentity identity) => GetLock(identity?.Name);
    }
}
