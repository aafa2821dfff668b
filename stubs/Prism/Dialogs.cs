// Stands in for Prism.Services.Dialogs of Prism.Wpf (not served by NuGet): a dialog is the view
// registered under its name, shown modally in a window with its view model (an IDialogAware) as
// DataContext; the view model closes it through RequestClose, and the callback gets the result.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;
using Prism.Ioc;
using Prism.Mvvm;

namespace Prism.Services.Dialogs
{
    /// <summary>
    /// Only None, OK and Cancel are defined here, with Prism's numbers; Prism's enum also has
    /// Abort, Retry, Ignore, Yes and No.
    /// </summary>
    public enum ButtonResult
    {
        None = 0,
        OK = 1,
        Cancel = 2
    }

    public interface IDialogParameters
    {
        T GetValue<T>(string key);
    }

    public class DialogParameters : IDialogParameters, IEnumerable<KeyValuePair<string, object>>
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        /// <summary>
        /// Adding a key that is already present replaces its value in this stub. Prism keeps every
        /// entry in a list, and GetValue then returns the first one added.
        /// </summary>
        public void Add(string key, object value) => values[key] = value;

        public T GetValue<T>(string key) => values.TryGetValue(key, out var value) && value is T typed ? typed : default;

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface IDialogResult
    {
        ButtonResult Result { get; }

        IDialogParameters Parameters { get; }
    }

    public class DialogResult : IDialogResult
    {
        public DialogResult(ButtonResult result = ButtonResult.None, IDialogParameters parameters = null)
        {
            Result = result;
            Parameters = parameters ?? new DialogParameters();
        }

        public ButtonResult Result { get; }

        public IDialogParameters Parameters { get; }
    }

    public interface IDialogAware
    {
        string Title { get; }

        event Action<IDialogResult> RequestClose;

        bool CanCloseDialog();

        void OnDialogClosed();

        void OnDialogOpened(IDialogParameters parameters);
    }

    public interface IDialogService
    {
        void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback);
    }

    public class DialogService : IDialogService
    {
        private readonly IContainerProvider container;

        public DialogService(IContainerProvider container) => this.container = container;

        public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback)
        {
            var view = (FrameworkElement)container.Resolve(typeof(object), name)
                       ?? throw new InvalidOperationException($"No dialog is registered as '{name}'.");
            if (view.DataContext == null) ViewModelLocationProvider.AutoWireViewModel(view);
            // A view model that is not an IDialogAware throws InvalidCastException here. Prism
            // throws a NullReferenceException that says the dialog's view model must implement
            // IDialogAware.
            var dialogAware = (IDialogAware)view.DataContext;

            var window = new Window
            {
                Content = view,
                DataContext = dialogAware,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false
            };
            window.SetBinding(Window.TitleProperty, new Binding(nameof(IDialogAware.Title)));
            var owner = Application.Current?.MainWindow;
            if (owner != null && owner.IsVisible)
            {
                window.Owner = owner;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }

            IDialogResult result = null;
            void OnRequestClose(IDialogResult dialogResult)
            {
                result = dialogResult;
                window.Close();
            }

            dialogAware.RequestClose += OnRequestClose;
            window.Closing += (sender, e) => e.Cancel = !dialogAware.CanCloseDialog();
            window.Closed += (sender, e) =>
            {
                dialogAware.RequestClose -= OnRequestClose;
                dialogAware.OnDialogClosed();
                callback?.Invoke(result ?? new DialogResult());
            };

            dialogAware.OnDialogOpened(parameters ?? new DialogParameters());
            window.ShowDialog();
        }
    }
}
