// Stands in for Prism.DryIoc (PrismApplication) with the DryIoc container (neither served by NuGet):
// the application registers Prism's services and the program's types, creates the shell, gives it
// the region manager and shows it. The container makes each type by its constructor with the most
// parameters, resolving them in turn; types nothing registered are made anew on each request.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace Prism.DryIoc
{
    public abstract class PrismApplication : Application
    {
        public IContainerProvider Container { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var container = new DryIocContainerExtension();
            Container = container;
            container.RegisterInstance<IContainerProvider>(container);
            container.RegisterSingleton<IEventAggregator, EventAggregator>();
            container.RegisterSingleton<IRegionManager, RegionManager>();
            container.RegisterSingleton<IDialogService, DialogService>();
            ViewModelLocationProvider.SetDefaultViewModelFactory(container.Resolve);
            RegisterTypes(container);

            var shell = CreateShell();
            if (shell != null)
            {
                RegionManager.SetRegionManager(shell, container.Resolve<IRegionManager>());
                MainWindow = shell;
            }

            OnInitialized();
        }

        protected abstract Window CreateShell();

        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

        protected virtual void OnInitialized() => MainWindow?.Show();
    }

    public class DryIocContainerExtension : IContainerProvider, IContainerRegistry
    {
        private readonly Dictionary<Type, Func<object>> registrations = new Dictionary<Type, Func<object>>();
        private readonly Dictionary<string, Type> namedViews = new Dictionary<string, Type>();

        public void RegisterInstance<T>(T instance) => registrations[typeof(T)] = () => instance;

        public void RegisterSingleton<TFrom, TTo>() where TTo : TFrom
        {
            object instance = null;
            registrations[typeof(TFrom)] = () => instance ?? (instance = Create(typeof(TTo)));
        }

        public void RegisterForNavigation<TView>(string name = null) => namedViews[name ?? typeof(TView).Name] = typeof(TView);

        public void RegisterDialog<TView, TViewModel>(string name = null)
        {
            namedViews[name ?? typeof(TView).Name] = typeof(TView);
            ViewModelLocationProvider.Register(typeof(TView), typeof(TViewModel));
        }

        public T Resolve<T>() => (T)Resolve(typeof(T));

        public object Resolve(Type type) => registrations.TryGetValue(type, out var factory) ? factory() : Create(type);

        /// <summary>
        /// An unregistered name gives null here, which RegionNavigationService relies on. Prism's
        /// container throws a ContainerResolutionException instead.
        /// </summary>
        public object Resolve(Type type, string name) => namedViews.TryGetValue(name, out var viewType) ? Resolve(viewType) : null;

        private object Create(Type type)
        {
            if (type.IsAbstract || type.IsInterface) throw new InvalidOperationException($"Nothing is registered for {type}.");
            // The constructor with the most parameters is taken even when one of them cannot be
            // resolved, so Create then throws. The DryIoc rules that Prism sets choose the
            // constructor with the most resolvable arguments.
            var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            return constructor.Invoke(constructor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray());
        }
    }
}
