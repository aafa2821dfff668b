/*
 * Base for notification actions. Subclasses push their payload in ProcessAction, and enqueueTime
 * starts timing when the action is created.
 */
using System.Diagnostics;

namespace RenviLix.WebSockets.NotifyActions
{
    internal abstract class PushbackNotifyAction
    {
        internal abstract void ProcessAction(PushNotificationEndpoint endpoint);
        internal Stopwatch enqueueTime;

        internal PushbackNotifyAction()
        {
            enqueueTime = new Stopwatch();
            enqueueTime.Start();
        }
    }
}
