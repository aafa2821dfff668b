// Stands in for Prism.Mvvm of Prism.Core and Prism.Wpf (not served by NuGet): BindableBase raises
// PropertyChanged on a changed value; ViewModelLocator.AutoWireViewModel sets a view's DataContext to
// its view model, resolved through the container (the pair registered with a dialog, else by name:
// X.Views.Name -> X.ViewModels.NameViewModel).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Prism.Mvvm
{
    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public static class ViewModelLocator
    {
        public static readonly DependencyProperty AutoWireViewModelProperty = DependencyProperty.RegisterAttached(
            "AutoWireViewModel", typeof(bool), typeof(ViewModelLocator), new PropertyMetadata(false, (d, e) =>
            {
                // Wiring happens whenever the property turns true, even in the WPF designer; Prism
                // itself skips auto-wiring in design mode. When neither a registered pair nor a
                // type found by name exists, the DataContext stays unset.
                if ((bool)e.NewValue) ViewModelLocationProvider.AutoWireViewModel((FrameworkElement)d);
            }));

        public static bool GetAutoWireViewModel(DependencyObject obj) => (bool)obj.GetValue(AutoWireViewModelProperty);

        public static void SetAutoWireViewModel(DependencyObject obj, bool value) => obj.SetValue(AutoWireViewModelProperty, value);
    }

    public static class ViewModelLocationProvider
    {
        private static readonly Dictionary<Type, Type> ViewModelTypes = new Dictionary<Type, Type>();
        private static Func<Type, object> viewModelFactory = Activator.CreateInstance;

        public static void SetDefaultViewModelFactory(Func<Type, object> factory) => viewModelFactory = factory;

        public static void Register(Type viewType, Type viewModelType) => ViewModelTypes[viewType] = viewModelType;

        public static void AutoWireViewModel(FrameworkElement view)
        {
            var viewType = view.GetType();
            if (!ViewModelTypes.TryGetValue(viewType, out var viewModelType))
            {
                var name = viewType.FullName.Replace(".Views.", ".ViewModels.");
                viewModelType = viewType.Assembly.GetType(name + (name.EndsWith("View") ? "Model" : "ViewModel"));
            }

            if (viewModelType != null) view.DataContext = viewModelFactory(viewModelType);
        }
    }
}
