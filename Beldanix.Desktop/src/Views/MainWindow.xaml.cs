using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Prism.Events;
using Prism.Regions;
using Beldanix.Contracts.Interfaces;
using Beldanix.Desktop.Enums;
using Beldanix.Desktop.PubSub;

namespace Beldanix.Desktop.Views
{
    public partial class MainWindow : Window
    {
        private readonly IEventAggregator eventAggregator;

        #region c-tor

        /// <summary>
        /// Regions are populated here; the navigation and welcome views are shown before any
        /// navigation event.
        /// </summary>
        public MainWindow(IRegionManager regionManager, IEventAggregator eventAggregator, IAppSettings appSettings)
        {
            InitializeComponent();

            #region Regions

            //Caution! .NET naming convention will not detect that views are attached when using regioncontext from viewmodel
            regionManager.RegisterViewWithRegion(Regions.NavigationRegion.ToString(), typeof(Navigation));
            regionManager.RegisterViewWithRegion(Regions.ContentRegion.ToString(), typeof(Welcome));

            #endregion

            this.eventAggregator = eventAggregator;
            // Makes bindings format numbers and dates with the configured culture instead of
            // en-US.
            Language = System.Windows.Markup.XmlLanguage.GetLanguage(appSettings.GetConfiguration().Culture);
            this.eventAggregator.GetEvent<NavigateToViewEvent>().Publish(Enums.Views.Welcome);

        }

        #endregion

        public void BringToForeground()
        {
            // Activate alone does not restore a minimized or hidden window.
            if (WindowState == WindowState.Minimized || Visibility == Visibility.Hidden)
            {
                Show();
                WindowState = WindowState.Normal;
            }

            // according to some sources these steps gurantee that an app will be brought to foreground
            Activate();
            // Toggling Topmost raises the window above others without leaving it pinned on top.
            Topmost = true;
            Topmost = false;
            Focus();
        }

        #region Mouse Actions
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // The borderless window is moved by dragging anywhere on its surface.
            DragMove();
        }

        #endregion

        #region Application Closing / Loading
        /// <summary>
        /// Closing is always cancelled; the close event lets the view model decide whether and how
        /// to shut down.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            //The application should only be closed via menubar. Since SetCloseAction is not working.
            e.Cancel = true;
            eventAggregator.GetEvent<MainWindowCloseEvent>().Publish();
        }

        #endregion
    }
}
