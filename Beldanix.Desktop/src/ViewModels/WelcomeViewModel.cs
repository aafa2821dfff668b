/*
 * Acts as the first wizard page. On load it publishes the Welcome help category, and its follow-up
 * view is ServerName. ConfigureRcCommand navigates the content region straight to the
 * RemoteConnectorAccess view, bypassing the ordinary next step.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Beldanix.Desktop.Enums;
using Beldanix.Desktop.PubSub;
using Beldanix.Utility;

namespace Beldanix.Desktop.ViewModels
{
    using Views = Beldanix.Desktop.Enums.Views;

    public class WelcomeViewModel : BaseViewModel
    {
        private readonly IRegionManager regionManager;

        public WelcomeViewModel(IRegionManager regionManager, IEventAggregator eventAggregator)
            : base(regionManager, eventAggregator)
        {
            this.regionManager = regionManager;
            ConfigureRcCommand = new DelegateCommand(ConfigureRc);
        }

        public DelegateCommand ConfigureRcCommand { get; }

        public override Views FollowUpView => Views.ServerName;
        public override Views? CurrentNavigationView => Views.Welcome;

        /// <summary>
        /// Returning true makes Prism reuse the existing view instance whenever this view is
        /// navigated to again.
        /// </summary>
        public override bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Override behaviour from BaseViewModel to this view does not let prism to stop
            // End result is that this can be navigated to explicitly
            return true;
        }

        public override void OnViewLoaded()
        {
            EventAggregator.GetEvent<HelpLinkCategoryEvent>().Publish(HelpLinkCategory.Welcome);
        }

        public void ConfigureRc()
        {
            // The region and view are addressed by their enum names converted to strings.
            regionManager.RequestNavigate(Regions.ContentRegion.ToString(), Views.RemoteConnectorAccess.ToString());
        }
    }
}
