// Stands in for Prism.Regions of Prism.Wpf (not served by NuGet): a ContentControl named with
// RegionManager.RegionName becomes a region of the window's region manager once it is loaded; it
// shows the views registered for it and those navigated to by name. Navigation reuses a view of the
// region that is a navigation target, else creates the registered view, tells the old and new view
// (or their view models) through INavigationAware, and keeps a back journal.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Prism.Ioc;

namespace Prism.Regions
{
    public interface INavigationAware
    {
        bool IsNavigationTarget(NavigationContext navigationContext);

        void OnNavigatedTo(NavigationContext navigationContext);

        void OnNavigatedFrom(NavigationContext navigationContext);
    }

    public class NavigationParameters : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        /// <summary>
        /// A repeated key replaces the earlier value in this stub. Prism keeps both entries, and
        /// GetValue returns the first one.
        /// </summary>
        public void Add(string key, object value) => values[key] = value;

        public T GetValue<T>(string key) => values.TryGetValue(key, out var value) && value is T typed ? typed : default;

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class NavigationContext
    {
        public NavigationContext(IRegionNavigationService navigationService, string source, NavigationParameters parameters)
        {
            NavigationService = navigationService;
            Source = source;
            Parameters = parameters ?? new NavigationParameters();
        }

        public IRegionNavigationService NavigationService { get; }

        public string Source { get; }

        public NavigationParameters Parameters { get; }
    }

    public interface IRegionNavigationJournal
    {
        bool CanGoBack { get; }

        void GoBack();
    }

    public interface IRegionNavigationService
    {
        IRegion Region { get; }

        IRegionNavigationJournal Journal { get; }

        void RequestNavigate(string source, NavigationParameters navigationParameters);
    }

    public interface IRegion
    {
        string Name { get; }

        IRegionNavigationService NavigationService { get; }

        void RemoveAll();
    }

    public interface IRegionCollection : IEnumerable<IRegion>
    {
        IRegion this[string regionName] { get; }

        bool ContainsRegionWithName(string regionName);

        bool Remove(string regionName);
    }

    public interface IRegionManager
    {
        IRegionCollection Regions { get; }

        void RequestNavigate(string regionName, string source);

        void RequestNavigate(string regionName, string source, NavigationParameters navigationParameters);

        IRegionManager RegisterViewWithRegion(string regionName, Type viewType);
    }

    public class RegionManager : IRegionManager
    {
        public static readonly DependencyProperty RegionNameProperty = DependencyProperty.RegisterAttached(
            "RegionName", typeof(string), typeof(RegionManager), new PropertyMetadata(null, OnRegionNameChanged));

        public static readonly DependencyProperty RegionManagerProperty = DependencyProperty.RegisterAttached(
            "RegionManager", typeof(IRegionManager), typeof(RegionManager), new PropertyMetadata(null));

        private readonly IContainerProvider container;
        private readonly RegionCollection regions = new RegionCollection();
        private readonly List<KeyValuePair<string, Type>> registeredViews = new List<KeyValuePair<string, Type>>();

        public RegionManager(IContainerProvider container) => this.container = container;

        public IRegionCollection Regions => regions;

        public static string GetRegionName(DependencyObject obj) => (string)obj.GetValue(RegionNameProperty);

        public static void SetRegionName(DependencyObject obj, string value) => obj.SetValue(RegionNameProperty, value);

        public static IRegionManager GetRegionManager(DependencyObject obj) => (IRegionManager)obj.GetValue(RegionManagerProperty);

        public static void SetRegionManager(DependencyObject obj, IRegionManager value) => obj.SetValue(RegionManagerProperty, value);

        public void RequestNavigate(string regionName, string source) => RequestNavigate(regionName, source, null);

        public void RequestNavigate(string regionName, string source, NavigationParameters navigationParameters)
        {
            // A region that does not exist (yet) makes the request fail without an error, as in Prism.
            if (regions.ContainsRegionWithName(regionName))
                regions[regionName].NavigationService.RequestNavigate(source, navigationParameters);
        }

        public IRegionManager RegisterViewWithRegion(string regionName, Type viewType)
        {
            registeredViews.Add(new KeyValuePair<string, Type>(regionName, viewType));
            if (regions.ContainsRegionWithName(regionName))
                ((Region)regions[regionName]).Add(container.Resolve(viewType));
            return this;
        }

        private void AddRegion(Region region)
        {
            regions.Add(region);
            foreach (var registered in registeredViews.Where(r => r.Key == region.Name))
                region.Add(container.Resolve(registered.Value));
        }

        private static void OnRegionNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Only a ContentControl becomes a region here, and any other host is silently ignored.
            // Prism also adapts an ItemsControl or a Selector through its region adapters.
            if (!(d is ContentControl host)) return;

            // The region is made when its control is loaded: only then does it sit below the window
            // that carries the region manager.
            void OnLoaded(object sender, RoutedEventArgs args)
            {
                if (!(FindRegionManager(host) is RegionManager manager)) return;
                host.Loaded -= OnLoaded;
                manager.AddRegion(new Region(GetRegionName(host), host, manager.container));
            }

            host.Loaded += OnLoaded;
        }

        private static IRegionManager FindRegionManager(DependencyObject element)
        {
            for (var current = element; current != null;
                 current = LogicalTreeHelper.GetParent(current) ?? (current is Visual ? VisualTreeHelper.GetParent(current) : null))
            {
                var manager = GetRegionManager(current);
                if (manager != null) return manager;
            }

            return null;
        }

        private class RegionCollection : IRegionCollection
        {
            private readonly Dictionary<string, IRegion> regions = new Dictionary<string, IRegion>();

            public IRegion this[string regionName] => regions[regionName];

            /// <summary>
            /// A second region with the same name replaces the first one here. Prism's region
            /// collection throws ArgumentException when a name is already registered.
            /// </summary>
            public void Add(IRegion region) => regions[region.Name] = region;

            public bool ContainsRegionWithName(string regionName) => regions.ContainsKey(regionName);

            public bool Remove(string regionName) => regions.Remove(regionName);

            public IEnumerator<IRegion> GetEnumerator() => regions.Values.GetEnumerator();

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }

    /// <summary>A region over a ContentControl: it keeps its views and shows the active one.</summary>
    public class Region : IRegion
    {
        private readonly ContentControl host;
        private readonly List<object> views = new List<object>();

        public Region(string name, ContentControl host, IContainerProvider container)
        {
            Name = name;
            this.host = host;
            NavigationService = new RegionNavigationService(this, container);
        }

        public string Name { get; }

        public IRegionNavigationService NavigationService { get; }

        public IEnumerable<object> Views => views;

        public object ActiveView => host.Content;

        public void Add(object view)
        {
            // Adding a view that is already in the region lists it twice in this stub. Prism's
            // Region.Add throws InvalidOperationException for a view it already holds.
            views.Add(view);
            if (host.Content == null) Activate(view);
        }

        public void Activate(object view) => host.Content = view;

        public void RemoveAll()
        {
            views.Clear();
            host.Content = null;
        }
    }

    public class RegionNavigationService : IRegionNavigationService
    {
        private readonly IContainerProvider container;
        private readonly Region region;
        private readonly RegionNavigationJournal journal;

        public RegionNavigationService(Region region, IContainerProvider container)
        {
            this.region = region;
            this.container = container;
            journal = new RegionNavigationJournal(this);
        }

        public IRegion Region => region;

        public IRegionNavigationJournal Journal => journal;

        public void RequestNavigate(string source, NavigationParameters navigationParameters) =>
            Navigate(source, navigationParameters, true);

        internal void Navigate(string source, NavigationParameters navigationParameters, bool addToJournal)
        {
            var context = new NavigationContext(this, source, navigationParameters);
            // Views already in the region are matched only by their type's short name, so a view
            // registered for navigation under another name is created anew on each request. Prism
            // also matches the type's full name and the type registered under that name.
            var view = region.Views.FirstOrDefault(v => v.GetType().Name == source &&
                                                        NavigationAwareOf(v).All(n => n.IsNavigationTarget(context)))
                       ?? container.Resolve(typeof(object), source);
            // A name that is not registered for navigation makes the request fail without an error.
            if (view == null) return;

            if (region.ActiveView != null)
                foreach (var aware in NavigationAwareOf(region.ActiveView)) aware.OnNavigatedFrom(context);

            if (!region.Views.Contains(view)) region.Add(view);
            region.Activate(view);
            if (addToJournal) journal.Record(source, context.Parameters);

            foreach (var aware in NavigationAwareOf(view)) aware.OnNavigatedTo(context);
        }

        private static IEnumerable<INavigationAware> NavigationAwareOf(object view)
        {
            if (view is INavigationAware awareView) yield return awareView;
            if ((view as FrameworkElement)?.DataContext is INavigationAware awareViewModel) yield return awareViewModel;
        }
    }

    public class RegionNavigationJournal : IRegionNavigationJournal
    {
        private readonly Stack<KeyValuePair<string, NavigationParameters>> backStack = new Stack<KeyValuePair<string, NavigationParameters>>();
        private readonly RegionNavigationService navigationService;
        private KeyValuePair<string, NavigationParameters>? current;

        public RegionNavigationJournal(RegionNavigationService navigationService) => this.navigationService = navigationService;

        public bool CanGoBack => backStack.Count > 0;

        public void GoBack()
        {
            // With an empty back stack, Pop throws InvalidOperationException; Prism's GoBack does
            // nothing when CanGoBack is false. The entry is also taken and made current before
            // navigating, whereas Prism pops it only after the navigation succeeds and then keeps
            // a forward stack.
            var entry = backStack.Pop();
            current = entry;
            navigationService.Navigate(entry.Key, entry.Value, false);
        }

        internal void Record(string source, NavigationParameters parameters)
        {
            if (current.HasValue) backStack.Push(current.Value);
            current = new KeyValuePair<string, NavigationParameters>(source, parameters);
        }
    }
}
