/*
 * Holds the installation state of a certificate for five fixed services. Each is a bindable
 * property that starts at NA. Derived view models refresh all five at once from a dictionary keyed
 * by service name.
 */
using System.Collections.Generic;
using Prism.Events;
using Prism.Regions;
using Beldanix.Contracts.Models;
using Beldanix.Desktop.PubSub;

namespace Beldanix.Desktop.ViewModels
{
    public abstract class CertificateInstallationStateViewModel : BaseViewModel
    {
        /// <summary>
        /// Each state stays NA until UpdateInstallationStates supplies a value for it.
        /// </summary>
        private InstallationState cdsState = InstallationState.NA;
        private InstallationState emailServiceState = InstallationState.NA;
        private InstallationState mgmtApiState = InstallationState.NA;
        private InstallationState phonebookState = InstallationState.NA;
        private InstallationState sccState = InstallationState.NA;

        protected CertificateInstallationStateViewModel(IRegionManager regionManager,
            IEventAggregator eventAggregator) : base(regionManager, eventAggregator)
        {
        }

        public InstallationState CdsState
        {
            get => this.cdsState;
            set => this.SetProperty(ref this.cdsState, value);
        }

        public InstallationState PhonebookState
        {
            get => this.phonebookState;
            set => this.SetProperty(ref this.phonebookState, value);
        }

        public InstallationState MgmtApiState
        {
            get => this.mgmtApiState;
            set => this.SetProperty(ref this.mgmtApiState, value);
        }

        public InstallationState SccState
        {
            get => this.sccState;
            set => this.SetProperty(ref this.sccState, value);
        }

        public InstallationState EmailServiceState
        {
            get => this.emailServiceState;
            set => this.SetProperty(ref this.emailServiceState, value);
        }

        /// <summary>
        /// Every property is overwritten on each call, so a key missing from the dictionary resets
        /// that service to NA instead of keeping its old state. For example, a dictionary holding
        /// only EmailService sets EmailServiceState to its value and the other four to NA. Keys
        /// must match exactly as written; any other keys are ignored.
        /// </summary>
        protected void UpdateInstallationStates(
            IDictionary<string, InstallationState> installationStates)
        {
            this.CdsState = installationStates.TryGetValue(
                "ConfigDataStore", out InstallationState cdsState)
                ? cdsState
                : InstallationState.NA;
            this.PhonebookState = installationStates.TryGetValue(
                "GlobalPhonebook",
                out InstallationState phonebookState)
                ? phonebookState
                : InstallationState.NA;
            this.MgmtApiState = installationStates.TryGetValue(
                "ManagementApi", out InstallationState mgmtApiState)
                ? mgmtApiState
                : InstallationState.NA;
            this.SccState = installationStates.TryGetValue(
                "VelvodexControlCenter", out InstallationState sccState)
                ? sccState
                : InstallationState.NA;
            this.EmailServiceState = installationStates.TryGetValue(
                "EmailService", out InstallationState emailServiceState)
                ? emailServiceState
                : InstallationState.NA;
        }
    }
}
