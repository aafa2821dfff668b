/*
 * Shows a read-only summary of the saved setup. When the view loads, it fetches the configuration,
 * then the certificate info, then the remote connector info, in that order, and fills its bindable
 * properties from each. It then publishes a help-link category chosen from the stored certificate
 * mode. Entering the view marks the configuration as completed on the validation command, and
 * leaving it clears that flag. Each fetch stops at the first failure and shows an error alert, so
 * properties belonging to later fetches keep whatever values they had before.
 */
using System;
using System.Threading.Tasks;
using Prism.Events;
using Prism.Regions;
using Beldanix.Contracts.Interfaces;
using Beldanix.Contracts.Models;
using Beldanix.Desktop.Enums;
using Beldanix.Desktop.PubSub;
using Beldanix.Utility;

namespace Beldanix.Desktop.ViewModels
{
    using Views = Beldanix.Desktop.Enums.Views;

    public class SummaryViewModel : CertificateInstallationStateViewModel
    {
        private readonly IBeldanixEngineValidationCommand beldanixEngineValidationCommand;
        private readonly IBeldanixEngineGetConfigurationCommand engineGetConfigurationCommand;
        private bool isSelfSignedMode;
        private string publicIpAddress;
        private bool remoteConnectorAccess;
        private string serverName;
        private CertificateMode tlsCertificateMode;
        private string tlsCertificateName;
        private DateTimeOffset tlsCertificateValidUntil;
        /// <summary>
        /// Holds the last configuration that was fetched successfully. It stays null until the
        /// first fetch succeeds, and PublishHelpLinkCategory reads that null as "publish Default".
        /// </summary>
        private BeldanixConfiguration beldanixConfigFromDb;

        public SummaryViewModel(IRegionManager regionManager, IEventAggregator eventAggregator, IBeldanixEngineValidationCommand engineValidationCommand, IBeldanixEngineGetConfigurationCommand engineGetConfigurationCommand)
            : base(regionManager, eventAggregator)
        {
            beldanixEngineValidationCommand = engineValidationCommand;
            this.engineGetConfigurationCommand = engineGetConfigurationCommand;
            // Stays false until FetchConfiguration sets it from the stored certificate mode.
            isSelfSignedMode = false;
        }

        public override Views? CurrentNavigationView => Views.Summary;

        /// <summary>
        /// True only when the stored mode is exactly SelfSigned. An Undefined mode leaves it false,
        /// even though the help category treats Undefined like self-signed.
        /// </summary>
        public bool IsSelfSignedMode
        {
            get => isSelfSignedMode;
            set => SetProperty(ref isSelfSignedMode, value);
        }

        public string PublicIpAddress
        {
            get => publicIpAddress;
            set => SetProperty(ref publicIpAddress, value);
        }

        public bool RemoteConnectorAccess
        {
            get => remoteConnectorAccess;
            set => SetProperty(ref remoteConnectorAccess, value);
        }

        public string ServerName
        {
            get => serverName;
            set => SetProperty(ref serverName, value);
        }

        public CertificateMode TlsCertificateMode
        {
            get => tlsCertificateMode;
            set => SetProperty(ref tlsCertificateMode, value);
        }

        public string TlsCertificateName
        {
            get => tlsCertificateName;
            set => SetProperty(ref tlsCertificateName, value);
        }

        /// <summary>
        /// Keeps default(DateTimeOffset) until a certificate info fetch succeeds.
        /// </summary>
        public DateTimeOffset TlsCertificateValidUntil
        {
            get => tlsCertificateValidUntil;
            set => SetProperty(ref tlsCertificateValidUntil, value);
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            base.OnNavigatedTo(navigationContext);
            // The flag is raised only once the wizard has reached this summary page;
            // OnNavigatedFrom lowers it again.
            beldanixEngineValidationCommand.SetConfigurationCompleted(true);
        }

        public override void OnNavigatedFrom(NavigationContext navigationContext)
        {
            // Reset mechanism if a user changes some values after installation processing
            beldanixEngineValidationCommand.SetConfigurationCompleted(false);
        }

        public override async void OnViewLoaded()
        {
            // This is awaited first because the help category depends on beldanixConfigFromDb, which
            // the fetch sets. If the fetch fails, beldanixConfigFromDb stays null and the Default
            // category is published.
            await FetchConfiguration();
            PublishHelpLinkCategory();
        }

        /// <summary>
        /// Runs after FetchConfiguration, so the switch sees the configuration from this load, or
        /// null if that fetch failed.
        /// </summary>
        private void PublishHelpLinkCategory()
        {
            var helpLinkCategoryEvent = EventAggregator.GetEvent<HelpLinkCategoryEvent>();
            var helpLinkCategory = HelpLinkCategory.Default;
            if (beldanixConfigFromDb is null)
            {
                helpLinkCategoryEvent.Publish(helpLinkCategory);
                return;
            }

            // For example, Letsencrypt maps to SummaryLetsEncrypt and Certificate maps to
            // SummaryCertificate. SelfSigned, Undefined and any value not listed all map to
            // SummarySelfSignCert.
            switch (beldanixConfigFromDb.TlsCertificateMode)
            {
                case CertificateMode.Letsencrypt:
                    helpLinkCategory = HelpLinkCategory.SummaryLetsEncrypt;
                    break;

                case CertificateMode.Certificate:
                    helpLinkCategory = HelpLinkCategory.SummaryCertificate;
                    break;

                case CertificateMode.SelfSigned:
                case CertificateMode.Undefined:
                default:
                    helpLinkCategory = HelpLinkCategory.SummarySelfSignCert;
                    break;
            }

            helpLinkCategoryEvent.Publish(helpLinkCategory);
        }

        private async Task FetchConfiguration()
        {
            // A failure returns before beldanixConfigFromDb is assigned, and the two later
            // requests are skipped.
            var beldanixConfigResult = await engineGetConfigurationCommand.GetConfigurationAsync();
            if (beldanixConfigResult.IsFailed)
            {
                ShowErrorAlert(beldanixConfigResult.ToResult());
                return;
            }

            // Stored before the properties are set, so the help category later reflects the same
            // configuration the view displays.
            beldanixConfigFromDb = beldanixConfigResult.Value;
            ServerName = beldanixConfigResult.Value.Servername;
            PublicIpAddress = beldanixConfigResult.Value.PublicIpAddress;
            TlsCertificateMode = beldanixConfigResult.Value.TlsCertificateMode;
            IsSelfSignedMode = beldanixConfigResult.Value.TlsCertificateMode.Equals(CertificateMode.SelfSigned);

            // Requested only after the configuration succeeded. If it fails, the server name, IP
            // and mode are already shown, but the certificate fields and installation states stay
            // unchanged.
            var certInfoResult = await engineGetConfigurationCommand.GetCertificateInfoAsync();
            if (certInfoResult.IsFailed)
            {
                ShowErrorAlert(certInfoResult.ToResult());
                return;
            }

            TlsCertificateName = certInfoResult.Value.Name;
            TlsCertificateValidUntil = certInfoResult.Value.ValidUntil;
            var installationStates = certInfoResult.Value.InstallationStates;
            // The certificate's installation states go to the base class's
            // UpdateInstallationStates.
            UpdateInstallationStates(installationStates);

            // Reached only when both earlier requests succeeded. A failure leaves
            // RemoteConnectorAccess at its previous value.
            var remoteConnectorResult = await engineGetConfigurationCommand.GetRemoteConnectorInfoAsync();
            if (remoteConnectorResult.IsFailed)
            {
                ShowErrorAlert(remoteConnectorResult.ToResult());
                return;
            }

            RemoteConnectorAccess = remoteConnectorResult.Value.EnableRemoteAccess;
        }
    }
}
