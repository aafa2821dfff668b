/*
 * Shows the name, expiry and per-service installation states of a certificate passed in through
 * navigation, and keeps those states current from UpdateInstallationStatesEvent.
 */
using Prism.Events;
using Prism.Regions;
using Beldanix.Contracts.Models;
using System;
using System.Collections.Generic;

namespace Beldanix.Desktop.ViewModels
{
    public class CertificateDisplayViewModel : CertificateInstallationStateViewModel
    {
        private DateTimeOffset expiresOn;
        private string name;

        public CertificateDisplayViewModel(IRegionManager regionManager,
            IEventAggregator eventAggregator) : base(regionManager, eventAggregator)
        {
            // Handlers run on the UI thread, and the true flag makes the aggregator hold a strong
            // reference, so this instance stays subscribed even if nothing else references it.
            eventAggregator.GetEvent<PubSub.UpdateInstallationStatesEvent>()
                .Subscribe(this.UpdateInstallationStates,
                    ThreadOption.UIThread, true);
        }

        public string Name
        {
            get => this.name;
            set => this.SetProperty(ref this.name, value);
        }

        public DateTimeOffset ExpirationOn
        {
            get => this.expiresOn;
            set => this.SetProperty(ref this.expiresOn, value);
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            base.OnNavigatedTo(navigationContext);
            CertificateInfo certificateInfo =
                navigationContext.Parameters.GetValue<CertificateInfo>("CertificateInfo");
            // Without a certificate parameter, the name, expiry and states keep their earlier or
            // default values.
            if (certificateInfo == null)
                return;

            this.Name = certificateInfo.Name;
            this.ExpirationOn = certificateInfo.ValidUntil;
            Dictionary<string, InstallationState> installationStates =
                certificateInfo.InstallationStates;
            this.UpdateInstallationStates(installationStates);
        }
    }
}
