using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace TraceTool.Classes
{
    /// <summary>
    /// Keeps a machine-wide named mutex so that only one copy of the tool runs across all sessions
    /// on the machine. The instance must stay referenced for the process lifetime, because the
    /// finalizer releases the mutex.
    /// </summary>
    class SingleApplicationInstance
    {
        public SingleApplicationInstance()
        {
            // Don't restrict the usage of mutex during design time
            if (LicenseManager.UsageMode != LicenseUsageMode.Designtime)
            {
                // use a guid to create a system singleton for the scope of the entire operating system session
                // (use Global)
                string guidString = ((GuidAttribute)(Assembly.GetExecutingAssembly().GetCustomAttributes(
                                                         typeof(GuidAttribute), false).GetValue(0))).Value.ToString();

                // The doubled braces put literal braces around the assembly GUID. The Global\
                // prefix makes the name visible across terminal-server sessions, not just the
                // current one.
                string mutexName = string.Format(@"Global\{{{0}}}", guidString);
                bool mutexFlag = false;

                try
                {
                    globalMutex = new Mutex(false, mutexName);
                    // Grants full control to Everyone so that a copy started under another account
                    // can open the same mutex instead of failing with an access error.
                    globalMutex.SetAccessControl(GetAllowAllRule());

                    // try to acquire mutex
                    mutexFlag = globalMutex.WaitOne(500, false);

                }
                catch (AbandonedMutexException)
                {
                    // something went really bad with the mutex
                    // should never happen!
                    // this means that possibly something went wrong
                    // while managing the mutex and we nevertheless
                    // got ownership of the mutex
                    // signal ownership of mutex even through it might
                    // be a "hollow" ownership
                    mutexFlag = true;
                }
                finally
                {
                    // The finally block runs on both the timeout path and the abandoned path. Only
                    // a failed wait drops the handle, which makes IsSingleApplicationInstance
                    // report false.
                    if (!mutexFlag)
                    {
                        // this means that we couldn't acquire the mutex
                        // which means that indeed there exists another
                        // running application instance


                        // set the mutex object to 'null' if we've
                        // not been able to acquire the mutex
                        if (globalMutex != null)
                        {
                            globalMutex.Dispose();
                            globalMutex = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// ReleaseMutex throws if the finalizer thread does not own the mutex, which is usually the
        /// case since it differs from the acquiring thread. The empty catch swallows that so
        /// finalization never throws.
        /// </summary>
        ~SingleApplicationInstance()
        {
            if (globalMutex != null)
            {
                try
                {
                    globalMutex.ReleaseMutex();
                    globalMutex.Dispose();
                }
                catch
                {
                }

                globalMutex = null;
            }
        }

        public bool IsSingleApplicationInstance
        {
            // True only if the wait in the constructor succeeded or found the mutex abandoned.
            get { return globalMutex != null; }
        }

        static MutexSecurity GetAllowAllRule()
        {
            var rule = new MutexAccessRule(
                new SecurityIdentifier(
                    WellKnownSidType.WorldSid, null),
                MutexRights.FullControl,
                AccessControlType.Allow);

            var mutexSecurity = new MutexSecurity();
            mutexSecurity.AddAccessRule(rule);

            return mutexSecurity;
        }

        Mutex globalMutex;
    }
}
