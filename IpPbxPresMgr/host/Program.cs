using System;
using System.ServiceModel;
using IpPbxCDSSharedServiceLib.CDS;
using IpPbxCDSSharedServiceLib.CommonModules;
using IpPbxCDSSharedServiceLib.Services;
using IpPbxPresMgrSubs;

namespace IpPbxPresMgr.Host
{
    /// <summary>
    /// Does the native PBX server's part for the presence manager: creates PresenceManagerImpl,
    /// calls Init with the intersite subscription manager and activates it (it then reads the
    /// configuration from the data store, here the stand-in in CdsStandIn.cs on 127.0.0.1), lets
    /// bob's phone register and subscribes bob to alice's state, then feeds alice's device and call
    /// states and, as the data store does over the CDS facade, a do-not-disturb state. Each state
    /// alice takes is printed as bob's subscription receives it.
    /// </summary>
    internal static class Program
    {
        private static int Main()
        {
            WCFHosting cds = new WCFHosting(new[] { new WCFHosting.ServiceBindConfig(typeof(WCFPresenceManagerFacadeImpl), typeof(IWCFPresenceManagerFacade), true, true, false, WCFHosting.tTcpReceiveTimeout) },
                "ConfigDatastore", 9094, 8094);
            cds.Start(false);
            PresenceManagerImpl presenceManager = new PresenceManagerImpl();
            try
            {
                presenceManager.Init(new IntersiteSubscriptionManagerRecorder(), true);
                presenceManager.SetActiveState(true);
                // The presence manager first computes the initial states of the configured users;
                // until then a user counts as having no devices, which ends his subscriptions.
                System.Threading.Thread.Sleep(1000);
                long lNow = DateTime.UtcNow.ToFileTimeUtc();

                presenceManager.RegisterUserDevice(2, "bob-phone", "bob's phone", "", "", 8, "1.0", "", false, lNow, "en", "", "", "", false);
                presenceManager.GetSiteSubscriptionManager(out object siteSubscriptionManager);
                SubscriptionRecorder bobWatchesAlice = new SubscriptionRecorder();
                ((ISiteSubscriptionManager)siteSubscriptionManager).SubscribeByNameOrNumber(2, "201", bobWatchesAlice, 3600, false, out int iAlice);
                Expect(bobWatchesAlice, "bob subscribed to alice (user " + iAlice + ")");

                presenceManager.RegisterUserDevice(1, "alice-phone", "alice's phone", "", "", 8, "1.0", "", false, lNow, "en", "", "", "", false);
                Expect(bobWatchesAlice, "alice's phone registered");

                presenceManager.SetSpeakingState2(1, "alice-phone", (int)SimpleUserCallState.SUCS_ActiceExternalPartner);
                Expect(bobWatchesAlice, "alice talks to an external partner");

                presenceManager.SetSpeakingState2(1, "alice-phone", (int)SimpleUserCallState.SUCS_UserHasNoCall);
                Expect(bobWatchesAlice, "alice hung up");

                // The data store's client, addressed as the data store addresses it: the named pipe,
                // which under Mono it reaches over net.tcp at WCFHostingMachineName, port 9093.
                RenviLix.WCFPresMgrCDSFacade.WCFCDSFacadeClient facade = new RenviLix.WCFPresMgrCDSFacade.WCFCDSFacadeClient(new NetNamedPipeBinding(), new EndpointAddress("net.pipe://localhost/IpPbxSrv/WCFCDSFacadeImpl"));
                facade.SetRichStatus(1, false, true, "in a meeting", DateTime.MaxValue, "", DateTime.MinValue, true, true);
                facade.Close();
                Expect(bobWatchesAlice, "the data store set alice to do-not-disturb over the CDS facade");

                Console.WriteLine("GetSimpleUserState(\"alice\") = {0}", (RichUserState)presenceManager.GetSimpleUserState("alice"));
                System.Threading.Thread.Sleep(1000);
                Console.WriteLine("The data store stand-in received:");
                lock (WCFPresenceManagerFacadeImpl.Calls)
                {
                    WCFPresenceManagerFacadeImpl.Calls.ForEach(x => Console.WriteLine("  " + x));
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed: " + e);
                return 1;
            }
            finally
            {
                presenceManager.Stop();
                cds.Stop();
            }
        }

        private static void Expect(SubscriptionRecorder subscription, string sWhat)
        {
            if (!subscription.WaitForNext(TimeSpan.FromSeconds(10)))
                throw new TimeoutException("No state arrived after: " + sWhat);
            if (subscription.UnsubscribeReason.HasValue)
                throw new InvalidOperationException("The subscription ended with reason " + subscription.UnsubscribeReason + " after: " + sWhat);
            int[] values = subscription.Values;
            int iState = values[values.Length - 1];
            Console.WriteLine("{0,-75} -> bob receives alice's state {1} ({2})", sWhat, iState, iState == 3 ? "Offline" : ((RichUserState)iState).ToString());
        }
    }
}
