/*
 * Keeps a setup wizard's step indicator in step with the view shown in the main content region.
 * Each view reports itself through a NavigateToViewEvent. The handler records the previous and the
 * new view and updates the skipped-to-remote-connector flag. It then calls one method that sets
 * every Selected and Completed flag for that step, and SetProperty tells the bindings about each
 * change. The same state gates NavigateCommand, which can only jump to the Welcome or
 * RemoteConnectorAccess view, and only while CanNavigateToRemoteConnector is true.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Beldanix.Desktop.Enums;
using Beldanix.Desktop.PubSub;
using System;

namespace Beldanix.Desktop.ViewModels
{
    using Views = Beldanix.Desktop.Enums.Views;

    public class NavigationViewModel : BindableBase
    {
        private const string title = "Velvodex Connectivity Setup Tool";
        private readonly IRegionManager regionManager;

        public NavigationViewModel(IRegionManager regionManager, IEventAggregator eventAggregator)
        {
            this.regionManager = regionManager;

            NavigateCommand = new DelegateCommand<string>(Navigate);
            // The handler runs on the UI thread, so the property change notifications it raises
            // come from that thread. Passing true keeps a strong reference, so the subscription
            // stays alive for as long as the aggregator does.
            eventAggregator.GetEvent<NavigateToViewEvent>().Subscribe(NavigateToViewEvent, ThreadOption.UIThread, true);

            // The constructor applies the Welcome state directly rather than through the event.
            // This means the skip flag and currentView have to be set by hand here so that the
            // first real event has a correct source view.
            skippedToRemoteConnector = false;
            currentView = Enums.Views.Welcome;
            NavigateToWelcomeView();
        }

        public string Title
        {
            get { return title; }
        }

        public DelegateCommand<string> NavigateCommand { get; }

        public bool ServerNameIsSelected
        {
            get { return serverNameIsSelected; }
            set { SetProperty(ref serverNameIsSelected, value); }
        }

        public bool ServerNameIsCompleted
        {
            get { return servernameIsCompleted; }
            set { SetProperty(ref servernameIsCompleted, value); }
        }

        public bool ProvisioningIsSelected
        {
            get { return provisioningIsSelected; }
            set { SetProperty(ref provisioningIsSelected, value); }
        }

        public bool ProvisioningIsCompleted
        {
            get { return provisioningIsCompleted; }
            set { SetProperty(ref provisioningIsCompleted, value); }
        }

        public bool RemoteConnectorIsSelected
        {
            get { return remoteConnectorIsSelected; }
            set { SetProperty(ref remoteConnectorIsSelected, value); }
        }

        public bool RemoteConnectorIsCompleted
        {
            get { return remoteConnectorIsCompleted; }
            set { SetProperty(ref remoteConnectorIsCompleted, value); }
        }

        public bool SummaryIsSelected
        {
            get { return summaryIsSelected; }
            set { SetProperty(ref summaryIsSelected, value); }
        }

        public bool SummaryIsCompleted
        {
            get { return summaryIsCompleted; }
            set { SetProperty(ref summaryIsCompleted, value); }
        }

        /// <summary>
        /// This is true on Welcome, and on RemoteConnectorAccess only when that step was reached
        /// straight from Welcome. Navigate ignores every request while it is false.
        /// </summary>
        public bool CanNavigateToRemoteConnector
        {
            get { return canNavigateToRemoteConnector; }
            set { SetProperty(ref canNavigateToRemoteConnector, value); }
        }

        #region Privates

        private bool canNavigateToRemoteConnector;
        /// <summary>
        /// Holds the target of the last event handled. The next event reads it as its source view.
        /// </summary>
        private Views currentView;
        private bool provisioningIsCompleted;
        private bool provisioningIsSelected;
        private bool remoteConnectorIsCompleted;
        private bool remoteConnectorIsSelected;
        private bool servernameIsCompleted;
        private bool serverNameIsSelected;
        /// <summary>
        /// Set when the wizard goes from Welcome straight to RemoteConnectorAccess. While it is
        /// set, the server name and provisioning steps show as neither selected nor completed.
        /// </summary>
        private bool skippedToRemoteConnector;
        private bool summaryIsCompleted;
        private bool summaryIsSelected;

        private void NavigateToViewEvent(Views targetView)
        {
            // The old view must be captured before currentView is overwritten, because
            // UpdateSkippedFlag needs both views.
            var sourceView = currentView;
            currentView = targetView;

            UpdateSkippedFlag(sourceView, targetView);

            // There is no default case. A view not listed here still updates currentView and the
            // skip flag, but leaves every indicator flag as it was.
            switch (targetView)
            {
                case Views.Welcome:
                    NavigateToWelcomeView();
                    break;
                case Views.ServerName:
                    NavigateToServerNameView();
                    break;
                case Views.OwnServer:
                    NavigateToOwnServerView();
                    break;
                case Views.VelvodexDNS:
                    NavigateToVelvodexDNSView();
                    break;
                case Views.AutoCertificate:
                    NavigateToAutoCertificateView();
                    break;
                case Views.ManualCertificate:
                    NavigateToManualCertificateView();
                    break;
                case Views.Provisioning:
                    NavigateToProvisioningView();
                    break;
                case Views.RemoteConnectorAccess:
                    NavigateToRemoteConnectorAccessView();
                    break;
                case Views.Summary:
                    NavigateToSummaryView();
                    break;
            }
        }

        /// <summary>
        /// Only two transitions change the flag; every other move keeps it. For example, Welcome to
        /// RemoteConnectorAccess sets it, a later move to Summary keeps it true, and a return to
        /// Welcome clears it.
        /// </summary>
        private void UpdateSkippedFlag(Views sourceView, Views targetView)
        {
            if (targetView == Views.RemoteConnectorAccess && sourceView == Views.Welcome)
            {
                skippedToRemoteConnector = true;
                return;
            }
            if (targetView == Views.Welcome) skippedToRemoteConnector = false;
        }

        /// <summary>
        /// Welcome is the only state where the remote connector step is shown selected and can be
        /// reached, with every other step cleared.
        /// </summary>
        private void NavigateToWelcomeView()
        {
            CanNavigateToRemoteConnector = true;
            RemoteConnectorIsSelected = true;

            ServerNameIsSelected = false;
            ServerNameIsCompleted = false;

            ProvisioningIsSelected = false;
            ProvisioningIsCompleted = false;

            RemoteConnectorIsCompleted = false;
            SummaryIsCompleted = false;
            SummaryIsSelected = false;
        }

        /// <summary>
        /// The ServerName, OwnServer and VelvodexDNS views set identical flags: only the server
        /// name step is selected, nothing is completed, and the jump is disabled.
        /// </summary>
        private void NavigateToServerNameView()
        {
            CanNavigateToRemoteConnector = false;
            RemoteConnectorIsSelected = false;

            ServerNameIsSelected = true;
            ServerNameIsCompleted = false;

            ProvisioningIsSelected = false;
            ProvisioningIsCompleted = false;

            RemoteConnectorIsCompleted = false;
            SummaryIsCompleted = false;
            SummaryIsSelected = false;
        }

        private void NavigateToOwnServerView()
        {
            CanNavigateToRemoteConnector = false;
            RemoteConnectorIsSelected = false;

            ServerNameIsSelected = true;
            ServerNameIsCompleted = false;

            ProvisioningIsSelected = false;
            ProvisioningIsCompleted = false;

            RemoteConnectorIsCompleted = false;
            SummaryIsCompleted = false;
            SummaryIsSelected = false;
        }

        private void NavigateToVelvodexDNSView()
        {
            CanNavigateToRemoteConnector = false;
            RemoteConnectorIsSelected = false;

            ServerNameIsSelected = true;
            ServerNameIsCompleted = false;

            ProvisioningIsSelected = false;
            ProvisioningIsCompleted = false;

            RemoteConnectorIsCompleted = false;
            SummaryIsCompleted = false;
            SummaryIsSelected = false;
        }

        /// <summary>
        /// The two certificate views and the Provisioning view share one state: server name
        /// completed and provisioning selected but not yet completed.
        /// </summary>
        private void NavigateToAutoCertificateView()
        {
            CanNavigateToRemoteConnector = false;
            RemoteConnectorIsSelected = false;

            ServerNameIsSelected = true;
            ServerNameIsCompleted = true;

            ProvisioningIsSelected = true;
            ProvisioningIsCompleted = false;

            RemoteConnectorIsCompleted = false;
            SummaryIsCompleted = false;
            SummaryIsSelected = false;
        }

        private void NavigateToManualCertificateView()
        {
            CanNavigateToRemoteConnector = false;
            RemoteConnectorIsSelected = false;

            ServerNameIsSelected = true;
            ServerNameIsCompleted = true;

            ProvisioningIsSelected = true;
            ProvisioningIsCompleted = false;

            RemoteConnectorIsCompleted = false;
            SummaryIsCompleted = false;
            SummaryIsSelected = false;
        }

        private void NavigateToProvisioningView()
        {
            CanNavigateToRemoteConnector = false;
            RemoteConnectorIsSelected = false;

            ServerNameIsSelected = true;
            ServerNameIsCompleted = true;

            ProvisioningIsSelected = true;
            ProvisioningIsCompleted = false;

            RemoteConnectorIsCompleted = false;
            SummaryIsCompleted = false;
            SummaryIsSelected = false;
        }

        /// <summary>
        /// When the step was skipped to, the earlier steps stay blank and the jump back stays
        /// allowed. On the normal path, server name and provisioning both show as completed and the
        /// jump is turned off.
        /// </summary>
        private void NavigateToRemoteConnectorAccessView()
        {
            CanNavigateToRemoteConnector = skippedToRemoteConnector;

            ServerNameIsSelected = !skippedToRemoteConnector;
            ServerNameIsCompleted = !skippedToRemoteConnector;

            ProvisioningIsSelected = !skippedToRemoteConnector;
            ProvisioningIsCompleted = !skippedToRemoteConnector;

            RemoteConnectorIsSelected = true;
            RemoteConnectorIsCompleted = false;
            SummaryIsCompleted = false;
            SummaryIsSelected = false;
        }

        /// <summary>
        /// Summary marks its own step and the remote connector step as selected and completed. The
        /// two earlier steps are left blank if the wizard skipped them.
        /// </summary>
        private void NavigateToSummaryView()
        {
            CanNavigateToRemoteConnector = false;

            ServerNameIsSelected = !skippedToRemoteConnector;
            ServerNameIsCompleted = !skippedToRemoteConnector;

            ProvisioningIsSelected = !skippedToRemoteConnector;
            ProvisioningIsCompleted = !skippedToRemoteConnector;

            RemoteConnectorIsSelected = true;
            RemoteConnectorIsCompleted = true;
            SummaryIsCompleted = true;
            SummaryIsSelected = true;
        }

        /// <summary>
        /// Handles the navigation bar's command. It only asks the region manager to navigate and
        /// changes no flags itself; the flags change only when a NavigateToViewEvent arrives.
        /// </summary>
        private void Navigate(string navigatePath)
        {
            if (navigatePath == null) return;
            if (!CanNavigateToRemoteConnector) return;
            // The path is compared with the enum names, so any path other than the two allowed
            // views is ignored without notice.
            if (navigatePath != Views.RemoteConnectorAccess.ToString() && navigatePath != Views.Welcome.ToString()) return;
            regionManager.RequestNavigate(Regions.ContentRegion.ToString(), navigatePath);
        }

        #endregion Privates
    }
}
