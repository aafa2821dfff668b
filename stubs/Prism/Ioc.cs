// Stands in for Prism.Ioc of Prism.Core and Prism.Wpf (not served by NuGet): what the program
// registers in and resolves from the container.
using System;

namespace Prism.Ioc
{
    public interface IContainerProvider
    {
        object Resolve(Type type);

        /// <summary>The view registered under this name for navigation or as a dialog; null if none is.</summary>
        object Resolve(Type type, string name);

        T Resolve<T>();
    }

    public interface IContainerRegistry
    {
        void RegisterInstance<T>(T instance);

        void RegisterSingleton<TFrom, TTo>() where TTo : TFrom;

        void RegisterForNavigation<TView>(string name = null);

        void RegisterDialog<TView, TViewModel>(string name = null);
    }
}
