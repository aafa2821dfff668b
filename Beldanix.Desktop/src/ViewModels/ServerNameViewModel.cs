/*
 * Drives the wizard page where the server name mode is chosen: own name or provided DNS. On load
 * it reads the trust state and the stored configuration, preselects a mode from them, turns on
 * reset when a mode is already stored, and then asks the validation command whether the stored
 * configuration is valid. The mode flags and trust decide whether Next is allowed and which page
 * follows. The validation result alone decides Back. Reset does no work here and only publishes an
 * event for its subscribers.
 */
using FluentResults;

using Prism.Commands;
using Prism.Events;
using Prism.Regions;

using Beldanix.Contracts.Interfaces;
using Beldanix.Contracts.Models;
using Beldanix.Desktop.Enums;
using Beldanix.Desktop.PubSub;
using Beldanix.Desktop.Resources;
using Beldanix.Utility;

using System.Threading.Tasks;

namespace Beldanix.Desktop.ViewModels
{
    using Views = Beldanix.Desktop.Enums.Views;

    public sealed class ServerNameViewModel : BaseViewModel
    {
        #region Commands

        private readonly IBeldanixEngineValidationCommand engineValidationCommand;

        private readonly IBeldanixEngineGetConfigurationCommand engineGetConfigurationCommand;

        #endregion Commands

        #region Constructor
        public ServerNameViewModel(IRegionManager regionManager, IEventAggregator eventAggregator, IBeldanixEngineGetConfigurationCommand engineGetConfigurationCommand, IBeldanixEngineValidationCommand engineValidationCommand)
            : base(regionManager, eventAggregator)
        {
            // Nothing is preselected until FetchConfiguration reads the stored mode.
            this.OwnName = false;
            this.VelvodexProvidedDns = false;
            this.TrustEstablished = false;
            // The backing field is set directly because the CanReset setter raises ResetCommand,
            // which does not exist yet.
            this.canReset = false;
            this.engineValidationCommand = engineValidationCommand;
            this.engineGetConfigurationCommand = engineGetConfigurationCommand;
            // CanExecute reads CanReset, and the CanReset setter raises RaiseCanExecuteChanged, so
            // the button follows every later change of that flag.
            this.ResetCommand = new DelegateCommand(this.ResetConfiguration, () => this.CanReset);
        }
        #endregion Constructor

        #region Interface implementations and public events
        /// <summary>
        /// The server name mode decides the next page: own server setup or the provided DNS page.
        /// </summary>
        public override Views FollowUpView => this.OwnName ? Views.OwnServer : Views.VelvodexDNS;
        public override Views? CurrentNavigationView => Views.ServerName;
        public DelegateCommand ResetCommand { get; }
        #endregion Interface implementations and public events

        #region Public fields
        private bool ownName;

        /// <summary>
        /// OwnName and VelvodexProvidedDns are separate flags, and nothing here clears one when the
        /// other is set. FollowUpView tests OwnName first, so when both are true the own-server
        /// page follows.
        /// </summary>
        public bool OwnName
        {
            get => this.ownName;
            set
            {
                this.SetProperty(ref this.ownName, value);
                this.MoveNextCommand.RaiseCanExecuteChanged();
            }
        }

        private bool isValidConfig;
        /// <summary>
        /// The setter assigns the field without SetProperty, so no PropertyChanged is raised. It
        /// only refreshes the Back command, because CanMoveBack reads this value.
        /// </summary>
        public bool IsValidConfig
        {
            get => this.isValidConfig;
            set
            {
                this.isValidConfig = value;
                this.MoveBackCommand.RaiseCanExecuteChanged();
            }
        }

        private bool velvodexProvidedDns;
        public bool VelvodexProvidedDns
        {
            get => this.velvodexProvidedDns;
            set
            {
                this.SetProperty(ref this.velvodexProvidedDns, value);
                this.MoveNextCommand.RaiseCanExecuteChanged();
            }
        }

        private bool trustEstablished;
        /// <summary>
        /// Only FetchConfiguration sets this, and the Undefined case reads it to pick the default
        /// mode.
        /// </summary>
        public bool TrustEstablished
        {
            get => this.trustEstablished;
            private set
            {
                this.SetProperty(ref this.trustEstablished, value);
                this.MoveNextCommand.RaiseCanExecuteChanged();
            }
        }

        private bool canReset;
        public bool CanReset
        {
            get => this.canReset;
            private set
            {
                this.SetProperty(ref this.canReset, value);
                this.ResetCommand.RaiseCanExecuteChanged();
            }
        }
        #endregion Public fields

        #region Command related methods
        public override bool CanMoveNext()
        {
            // Own name is always allowed. Provided DNS also requires established trust.
            return this.OwnName || (this.TrustEstablished && this.VelvodexProvidedDns);
        }

        public override bool CanMoveBack()
        {
            // Back is allowed only when the stored configuration passed validation. It stays false
            // if fetching the configuration failed.
            return this.IsValidConfig;
        }
        #endregion Command related methods

        /// <summary>
        /// Help links are published only after FetchConfiguration has finished, including when
        /// fetching returned early after a failure.
        /// </summary>
        public override async void OnViewLoaded()
        {
            await this.FetchConfiguration();
            this.EventAggregator.GetEvent<HelpLinkCategoryEvent>().Publish(HelpLinkCategory.ServerName);
        }

        /// <summary>
        /// Publishes the event with no payload, so resetting and closing are left to whoever
        /// subscribes to it.
        /// </summary>
        private void ResetConfiguration()
        {
            this.EventAggregator.GetEvent<ResetAndCloseCloseEvent>().Publish();
        }

        private async Task FetchConfiguration()
        {
            var isTrustEstablished = await this.engineGetConfigurationCommand.IsTrustEstablished();
            if (isTrustEstablished.IsFailed)
            {
                // A failed trust check shows an alert but does not stop loading. It counts as no
                // trust.
                this.ShowErrorAlert(isTrustEstablished.ToResult());
            }

            // The short-circuit keeps Value from being read on a failed result, which
            // FluentResults would throw on. For example, a failed check gives false here.
            this.TrustEstablished = isTrustEstablished.IsSuccess && isTrustEstablished.Value;

            var beldanixConfig = await this.engineGetConfigurationCommand.GetConfigurationAsync();
            if (beldanixConfig.IsFailed)
            {
                this.ShowErrorAlert(beldanixConfig.ToResult());
                // Returning here skips the mode switch and validation. The mode flags and CanReset
                // keep their constructor values, and IsValidConfig stays false, so Back stays
                // disabled.
                return;
            }

            // A mode value not listed here leaves both mode flags false, so Next stays disabled
            // until the user picks a mode.
            switch (beldanixConfig.Value.ServernameMode)
            {
                case ServernameMode.VelvodexProvidedDns:
                    this.VelvodexProvidedDns = true;
                    this.CanReset = true;
                    break;
                case ServernameMode.OwnName:
                    this.OwnName = true;
                    this.CanReset = true;
                    break;
                case ServernameMode.Undefined:
                    // With no stored mode, provided DNS is preselected when trust exists, and own
                    // name otherwise. Reset stays off because nothing is stored to reset.
                    this.VelvodexProvidedDns = this.TrustEstablished;
                    this.OwnName = !this.TrustEstablished;
                    this.CanReset = false;
                    break;
            }

            // Validation runs for every listed and unlisted mode once the configuration has
            // loaded. Its success alone enables Back.
            var validationResult = await this.engineValidationCommand.ValidateBeldanixConfig();
            this.IsValidConfig = validationResult.IsSuccess;
        }
    }
}
