/*
 * Shared base for the wizard step view models. It supplies Next, Back and view-loaded commands,
 * navigates the main content region, and publishes alerts, busy state and the current step through
 * Prism's event aggregator. Derived steps shape the flow by overriding FollowUpView,
 * CurrentNavigationView, Parameters and the CanMove checks. The navigation service is captured
 * when Prism navigates to the view; Back needs it to use the journal and otherwise falls back to
 * the welcome view.
 */
using System;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Beldanix.Desktop.CustomControls;
using Beldanix.Desktop.Enums;
using Beldanix.Desktop.PubSub;

namespace Beldanix.Desktop.ViewModels
{
    using Views = Beldanix.Desktop.Enums.Views;

    public abstract class BaseViewModel : BindableBase, INavigationAware,
        IRequestStyleChange
    {
        private readonly IRegionManager regionManager;
        /// <summary>
        /// Null until OnNavigatedTo runs.
        /// </summary>
        private IRegionNavigationService navigationService;

        protected BaseViewModel(IRegionManager regionManager, IEventAggregator eventAggregator)
        {
            this.regionManager = regionManager;
            this.EventAggregator = eventAggregator;
            // CanMoveNext and CanMoveBack are virtual, so these delegates call the derived step's
            // overrides; derived classes must raise CanExecuteChanged themselves when their inputs
            // change.
            this.MoveNextCommand = new DelegateCommand(this.MoveNext, this.CanMoveNext);
            this.MoveBackCommand = new DelegateCommand(this.MoveBack, this.CanMoveBack);
            this.ViewLoadedCommand = new DelegateCommand(this.OnViewLoaded);
        }

        public virtual Views FollowUpView => Views.Welcome;
        public virtual Views? CurrentNavigationView => null;
        /// <summary>
        /// Returns a fresh empty collection on each read unless overridden; MoveNext sends it with
        /// the navigation request.
        /// </summary>
        public virtual NavigationParameters Parameters => new NavigationParameters();
        protected IEventAggregator EventAggregator { get; }
        public DelegateCommand MoveNextCommand { get; }
        public DelegateCommand MoveBackCommand { get; }
        public DelegateCommand ViewLoadedCommand { get; }

        /// <summary>
        /// Returning false tells Prism not to reuse an existing instance, so every navigation to
        /// the view gets a new one.
        /// </summary>
        public virtual bool IsNavigationTarget(NavigationContext navigationContext) => false;

        public virtual void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        public virtual void OnNavigatedTo(NavigationContext navigationContext)
        {
            this.navigationService = navigationContext.NavigationService;
            // Steps with no CurrentNavigationView do not announce themselves.
            if (!this.CurrentNavigationView.HasValue)
                return;
            Views view = this.CurrentNavigationView.Value;
            this.EventAggregator.GetEvent<NavigateToViewEvent>().Publish(view);
        }

        public event EventHandler<StyleChangeRequestedEventArgs> StyleChangeRequested;

        public void SendIsInProgress(bool isInProgress) =>
            this.EventAggregator.GetEvent<InProgressEvent>().Publish(isInProgress);

        public virtual void OnViewLoaded()
        {
        }

        public virtual bool CanMoveNext() => true;
        public virtual bool CanMoveBack() => true;

        public virtual void MoveNext()
        {
            var targetView = this.FollowUpView.ToString();
            // The target is the view registered under the FollowUpView enum member name.
            this.regionManager.RequestNavigate(Regions.ContentRegion.ToString(), targetView, this.Parameters);
            this.CloseAlert();
        }

        public virtual void MoveBack()
        {
            // Uses the navigation journal when there is history; before any navigation, or with no
            // earlier entry, it goes to the welcome view instead.
            if (this.navigationService != null && this.navigationService.Journal.CanGoBack)
                this.navigationService.Journal.GoBack();
            else
                this.regionManager.RequestNavigate(Regions.ContentRegion.ToString(),
                    Views.Welcome.ToString());

            this.CloseAlert();
        }

        protected void ShowAlert(string message, AlertStates state,
            FadeOutDelay delay = FadeOutDelay.Medium)
        {
            var alertPayload = new AlertPayload(message, state, delay);

            this.EventAggregator.GetEvent<AlertRaisedEvent>().Publish(alertPayload);
        }

        protected void ShowErrorAlert(FluentResults.Result errorResult)
        {
            // ErrorMapper turns the result into the alert payload, so no message text is built
            // here.
            var errorPayload = ErrorMapper.MapErrorCodeToErrorPayload(errorResult);
            this.EventAggregator.GetEvent<AlertRaisedEvent>().Publish(errorPayload);
        }

        protected void CloseAlert() => this.EventAggregator.GetEvent<CloseAlertEvent>().Publish();

        /// <summary>
        /// Lets the view restyle a control for the given property name; reset is passed through to
        /// the view's handler.
        /// </summary>
        protected virtual void OnStyleChangeRequested(string propertyName, bool reset = false) =>
            this.StyleChangeRequested?.Invoke(this,
                new StyleChangeRequestedEventArgs(propertyName, reset));
    }
}
