/*
 * Drives the wizard page where the user generates the remote connector root and server
 * certificates, using either system-managed security or their own root certificate password, and
 * then saves the automatic client certificate setting before moving on. When the view loads, it
 * fetches the stored configuration and the current certificate info from the engine. From these it
 * fills in the thumbprints and mode flags, decides whether generation is still needed, and
 * publishes a help category based on the stored TLS certificate mode. Generation and the
 * configuration save each set an in-progress flag whose setter recomputes which commands and
 * toggles are enabled. While CertificateGenerationNecessary is true, moving next is blocked, and
 * each change to it asks the view to restyle the generate button.
 */
using System;
using System.Security;
using System.Threading.Tasks;
using FluentResults;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Beldanix.Contracts.Interfaces;
using Beldanix.Contracts.Models;
using Beldanix.Desktop.Enums;
using Beldanix.Desktop.Extensions;
using Beldanix.Desktop.PubSub;
using Beldanix.Utility;

namespace Beldanix.Desktop.ViewModels
{
    using Views = Beldanix.Desktop.Enums.Views;

    public class RemoteConnectorCertificateViewModel : BaseViewModel, IRemoteConnectorCertificateViewModel
    {
        private readonly IBeldanixEngineGetConfigurationCommand engineGetConfigurationCommand;
        private readonly IBeldanixEngineRemoteConnectorCommand engineRemoteConnectorCommand;

        private bool autoGenerateClientCertificates;
        private bool automaticPasswordHandling;
        private bool canEnterPassword;
        private bool canToggleClientCertGeneration;
        private bool canToggleMode;
        private bool certGenerationInProgress;
        private bool certificateGenerationNecessary;
        /// <summary>
        /// Set to true once thumbprints are known, either from the loaded info or from a successful
        /// generation. Together with generatedCertificateType, it decides whether switching mode
        /// forces a new generation.
        /// </summary>
        private bool certificatesAvailable;

        // State that is required by business logic
        // The type of certificate this model has generated, either automatic or manual
        private CertificateType generatedCertificateType;
        /// <summary>
        /// Filled by the view's password box and passed to the engine as the root certificate
        /// password.
        /// </summary>
        private SecureString ownPassword;

        // Properties that are shown on the form
        private string rootCertificateThumbprint;
        /// <summary>
        /// Stays null if loading the configuration failed, and PublishHelpLinkCategory then
        /// publishes None.
        /// </summary>
        private BeldanixConfiguration beldanixConfigFromDb;
        private string serverCertificateThumbprint;
        private bool updateConfigurationInProgress;
        private bool useOwnPassword;

        public RemoteConnectorCertificateViewModel(IRegionManager regionManager,
            IEventAggregator eventAggregator,
            IBeldanixEngineGetConfigurationCommand engineGetConfigurationCommand,
            IBeldanixEngineRemoteConnectorCommand engineRemoteConnectorCommand)
            : base(regionManager, eventAggregator)
        {
            // The command's enabled state comes from CanGenerateCertificates, so every setter that
            // changes one of its inputs calls RaiseCanExecuteChanged.
            GenerateCertificateCommand = new DelegateCommand(OnGenerateCertificate, CanGenerateCertificates);
            this.engineGetConfigurationCommand = engineGetConfigurationCommand;
            this.engineRemoteConnectorCommand = engineRemoteConnectorCommand;
            CanToggleMode = true;
        }


        public override Views FollowUpView => Views.Summary;

        public override Views? CurrentNavigationView => Views.RemoteConnectorCertificate;

        public DelegateCommand GenerateCertificateCommand { get; }

        public bool AutomaticPasswordHandling
        {
            get => automaticPasswordHandling;
            set
            {
                // Switching on system-managed handling also forces automatic client certificate
                // creation. It then checks whether the existing certificates were made as
                // SystemManaged. Switching it off changes neither of those.
                SetProperty(ref automaticPasswordHandling, value);
                if (value)
                {
                    AutoGenerateClientCertificates = true;
                    UpdateCertGenerationNecessary(CertificateType.SystemManaged);
                }

                MoveNextCommand.RaiseCanExecuteChanged();
                GenerateCertificateCommand.RaiseCanExecuteChanged();
                UpdateCanToggleClientCertGeneration();
            }
        }

        public bool CertGenerationInProgress
        {
            get => certGenerationInProgress;
            set
            {
                // This is sent before the field changes and combines both in-progress flags, so
                // the busy state stays on while either operation runs. For example, if generation
                // ends while the configuration save is still running, this sends true.
                SendIsInProgress(value || UpdateConfigurationInProgress);
                SetProperty(ref certGenerationInProgress, value);
                GenerateCertificateCommand.RaiseCanExecuteChanged();
                MoveBackCommand.RaiseCanExecuteChanged();
                // Mode toggles are disabled while generating and are enabled again when generation
                // ends, on success or failure alike.
                CanToggleMode = !value;
                UpdateCanEnterPassword();
                UpdateCanToggleClientCertGeneration();
            }
        }

        public bool UseOwnPassword
        {
            get => useOwnPassword;
            set
            {
                SetProperty(ref useOwnPassword, value);
                if (value)
                {
                    // Own-password mode turns off automatic client certificate creation and checks
                    // the existing certificates against the Manual type.
                    AutoGenerateClientCertificates = false;
                    UpdateCertGenerationNecessary(CertificateType.Manual);
                }

                MoveNextCommand.RaiseCanExecuteChanged();
                GenerateCertificateCommand.RaiseCanExecuteChanged();
                UpdateCanEnterPassword();
            }
        }

        public SecureString OwnPassword
        {
            get => ownPassword;
            set
            {
                // The view sets this on every password change, and a non-empty password is what
                // enables generation in own-password mode.
                SetProperty(ref ownPassword, value);
                GenerateCertificateCommand.RaiseCanExecuteChanged();
            }
        }

        public bool AutoGenerateClientCertificates
        {
            get => autoGenerateClientCertificates;
            set => SetProperty(ref autoGenerateClientCertificates, value);
        }

        public string RootCertificateThumbprint
        {
            get => rootCertificateThumbprint;
            set
            {
                SetProperty(ref rootCertificateThumbprint, value);
                MoveNextCommand.RaiseCanExecuteChanged();
            }
        }

        public string ServerCertificateThumbprint
        {
            get => serverCertificateThumbprint;
            set
            {
                SetProperty(ref serverCertificateThumbprint, value);
                MoveNextCommand.RaiseCanExecuteChanged();
            }
        }

        public bool CanToggleMode
        {
            get => canToggleMode;
            set => SetProperty(ref canToggleMode, value);
        }

        public bool CanToggleClientCertGeneration
        {
            get => canToggleClientCertGeneration;
            set => SetProperty(ref canToggleClientCertGeneration, value);
        }

        public bool CanEnterPassword
        {
            get => canEnterPassword;
            set => SetProperty(ref canEnterPassword, value);
        }

        public bool UpdateConfigurationInProgress
        {
            get => updateConfigurationInProgress;
            set
            {
                SendIsInProgress(value || CertGenerationInProgress);
                SetProperty(ref updateConfigurationInProgress, value);
                MoveBackCommand.RaiseCanExecuteChanged();
                MoveNextCommand.RaiseCanExecuteChanged();
            }
        }

        public bool CertificateGenerationNecessary
        {
            get => certificateGenerationNecessary;
            set
            {
                SetProperty(ref certificateGenerationNecessary, value);
                // When generation is no longer needed, the view switches the generate button to
                // its executed style. Passing reset: true restores the request style.
                if (!value)
                    OnStyleChangeRequested(nameof(CertificateGenerationNecessary));
                else
                    OnStyleChangeRequested(nameof(CertificateGenerationNecessary), reset: true);

                MoveNextCommand.RaiseCanExecuteChanged();
            }
        }

        public override bool CanMoveNext()
        {
            // Next stays disabled until certificates matching the selected mode exist and no
            // configuration save is running.
            return !CertificateGenerationNecessary && !UpdateConfigurationInProgress;
        }

        public override bool CanMoveBack()
        {
            return !CertGenerationInProgress && !UpdateConfigurationInProgress;
        }

        public override async void MoveNext()
        {
            // The client certificate setting is saved first. If the save fails,
            // UpdateConfiguration has already shown the error, and the wizard stays on this page.
            UpdateConfigurationInProgress = true;
            var updateSuccess = await UpdateConfiguration();
            UpdateConfigurationInProgress = false;

            if (!updateSuccess)
                return;

            base.MoveNext();
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            base.OnNavigatedTo(navigationContext);
            // Defaults to own-password mode. FetchConfiguration overwrites both mode flags once it
            // has loaded the certificate info.
            UseOwnPassword = true;
        }

        public override async void OnViewLoaded()
        {
            // The help category is published after fetching so it can reflect the loaded TLS mode.
            // It is still published when fetching failed, because FetchConfiguration only shows an
            // alert and returns.
            await FetchConfiguration();
            PublishHelpLinkCategory();
        }

        private void PublishHelpLinkCategory()
        {
            var helpLinkCategoryEvent = EventAggregator.GetEvent<HelpLinkCategoryEvent>();
            var helpLinkCategory = HelpLinkCategory.None;
            if (beldanixConfigFromDb == null)
            {
                helpLinkCategoryEvent.Publish(helpLinkCategory);
                return;
            }
            // Any TLS mode other than Auto or Manual gets the general RcCertificate category.
            switch(beldanixConfigFromDb.TlsCertificateMode) {
                case CertificateMode.Auto:
                    helpLinkCategory = HelpLinkCategory.RcCertificateAuto;
                    break;
                case CertificateMode.Manual:
                    helpLinkCategory = HelpLinkCategory.RcCertificateManual;
                    break;
                default:
                    helpLinkCategory = HelpLinkCategory.RcCertificate;
                    break;
            }
            helpLinkCategoryEvent.Publish(helpLinkCategory);
        }

        /// <summary>
        /// Example: certificates were generated as Manual and the user then switches to automatic
        /// handling. Manual differs from SystemManaged, so generation becomes necessary again even
        /// though certificates exist.
        /// </summary>
        private void UpdateCertGenerationNecessary(CertificateType requiredCertType)
        {
            // If requirements (automatic/manual) change Certificate generation has to be executed again.
            CertificateGenerationNecessary = !certificatesAvailable || generatedCertificateType != requiredCertType;
        }

        private void UpdateCanEnterPassword()
        {
            CanEnterPassword = UseOwnPassword && !CertGenerationInProgress;
        }

        private void UpdateCanToggleClientCertGeneration()
        {
            CanToggleClientCertGeneration = AutomaticPasswordHandling && !CertGenerationInProgress;
        }

        private bool CanGenerateCertificates()
        {
            // Because && binds tighter than ||, this reads as automatic handling OR (own password
            // AND a non-empty password). A null password makes the length comparison false.
            return !CertGenerationInProgress && (AutomaticPasswordHandling || UseOwnPassword && OwnPassword?.Length > 0);
        }

        private async void OnGenerateCertificate()
        {
            CloseAlert();
            // Before calling the engine, the existing certificates are marked as matching no mode.
            // This way Next stays blocked if this generation fails.
            generatedCertificateType = CertificateType.Unknown;
            CertificateGenerationNecessary = true;
            CertGenerationInProgress = true;
            var generatorInfo = new RemoteConnectorGeneratorInfo
            {
                SystemManagedSecurity = AutomaticPasswordHandling,
                CreateClientCertificatesAutomatically = AutoGenerateClientCertificates,
                RootCertificatePassword = OwnPassword
            };
            var generateCertificatesResult =
                await engineRemoteConnectorCommand.GenerateRemoteConnectorCertificatesAsync(generatorInfo);
            // On failure the in-progress flag is cleared so the controls come back, while
            // CertificateGenerationNecessary stays true.
            if (generateCertificatesResult.IsFailed)
            {
                ShowErrorAlert(generateCertificatesResult);
                CertGenerationInProgress = false;
                return;
            }

            // The certificate info is read again after generating, to pick up the new thumbprints.
            var certificateInfoResult =
                await engineGetConfigurationCommand.GetRemoteConnectorInfoAsync();
            if (certificateInfoResult.IsFailed)
            {
                ShowErrorAlert(certificateInfoResult.ToResult());
                CertGenerationInProgress = false;
                return;
            }

            var certificateInfo = certificateInfoResult.Value;
            RootCertificateThumbprint = certificateInfo.RootCertificateThumbprint;
            ServerCertificateThumbprint = certificateInfo.ServerCertificateThumbprint;
            // The type is taken from the mode at completion. The mode cannot change during
            // generation because its toggles are disabled.
            generatedCertificateType =
                AutomaticPasswordHandling ? CertificateType.SystemManaged : CertificateType.Manual;

            certificatesAvailable = true;
            CertGenerationInProgress = false;
            CertificateGenerationNecessary = false;
        }
        
        private async Task FetchConfiguration()
        {
            var configResult = await engineGetConfigurationCommand.GetConfigurationAsync();
            if (configResult.IsFailed)
            {
                ShowErrorAlert(configResult.ToResult());
                return;
            }
            beldanixConfigFromDb = configResult.Value;

            var certificateInfoResult =
                await engineGetConfigurationCommand.GetRemoteConnectorInfoAsync();
            if (certificateInfoResult.IsFailed)
            {
                ShowErrorAlert(certificateInfoResult.ToResult());
                return;
            }
            var certificateInfo = certificateInfoResult.Value;

            RootCertificateThumbprint = certificateInfo.RootCertificateThumbprint;
            ServerCertificateThumbprint = certificateInfo.ServerCertificateThumbprint;
            // These setters run UpdateCertGenerationNecessary with the previous
            // certificatesAvailable value, and the block below then recomputes the flag from the
            // loaded thumbprints. In own-password mode, the UseOwnPassword setter also sets
            // AutoGenerateClientCertificates to false, overriding the value loaded on the line
            // before.
            AutomaticPasswordHandling = certificateInfo.SystemManagedSecurity;
            AutoGenerateClientCertificates = certificateInfo.CreateClientCertificatesAutomatically;
            UseOwnPassword = !certificateInfo.SystemManagedSecurity;

            // Certificates count as available only when both thumbprints are non-blank. Their type
            // is then taken from the stored security mode.
            if (!string.IsNullOrWhiteSpace(RootCertificateThumbprint) &&
                !string.IsNullOrWhiteSpace(ServerCertificateThumbprint))
            {
                certificatesAvailable = true;
                generatedCertificateType = certificateInfo.SystemManagedSecurity
                    ? CertificateType.SystemManaged
                    : CertificateType.Manual;
                CertificateGenerationNecessary = false;
            }
            else
            {
                certificatesAvailable = false;
                generatedCertificateType = CertificateType.Unknown;
                CertificateGenerationNecessary = true;
            }
        }

        private async Task<bool> UpdateConfiguration()
        {
            CloseAlert();
            // Only the automatic client certificate flag is sent to the engine here.
            var result =
                await engineRemoteConnectorCommand.SetRemoteConnectorAutoClientCertsAsync(AutoGenerateClientCertificates);
            if (result.IsFailed)
            {
                ShowErrorAlert(result);
            }

            return result.IsSuccess;
        }
    }

    /// <summary>
    /// Unknown means there are no certificates matching either mode, so
    /// UpdateCertGenerationNecessary never treats it as a match for a required type.
    /// </summary>
    internal enum CertificateType
    {
        Unknown = 0,
        SystemManaged,
        Manual
    }

    /// <summary>
    /// The view casts its DataContext to this interface to compare the property name carried by a
    /// style change request.
    /// </summary>
    public interface IRemoteConnectorCertificateViewModel
    {
        bool CertificateGenerationNecessary { get; set; }
    }
}
