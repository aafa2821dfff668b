// Stands in for Prism.Commands of Prism.Core (not served by NuGet): ICommand over delegates;
// RaiseCanExecuteChanged reaches the handlers on the thread that created the command.
using System;
using System.Threading;
using System.Windows.Input;

namespace Prism.Commands
{
    public abstract class DelegateCommandBase : ICommand
    {
        private readonly SynchronizationContext synchronizationContext = SynchronizationContext.Current;

        public event EventHandler CanExecuteChanged;

        public void RaiseCanExecuteChanged()
        {
            if (synchronizationContext != null && synchronizationContext != SynchronizationContext.Current)
                synchronizationContext.Post(_ => CanExecuteChanged?.Invoke(this, EventArgs.Empty), null);
            else
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        bool ICommand.CanExecute(object parameter) => CanExecute(parameter);

        void ICommand.Execute(object parameter) => Execute(parameter);

        protected abstract bool CanExecute(object parameter);

        protected abstract void Execute(object parameter);
    }

    public class DelegateCommand : DelegateCommandBase
    {
        private readonly Action executeMethod;
        private readonly Func<bool> canExecuteMethod;

        public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod = null)
        {
            // executeMethod is not checked for null here, unlike Prism, which throws
            // ArgumentNullException. A null canExecuteMethod gives a command that can always
            // execute, whereas Prism's two-argument constructor throws ArgumentNullException for
            // it.
            this.executeMethod = executeMethod;
            this.canExecuteMethod = canExecuteMethod ?? (() => true);
        }

        public void Execute() => executeMethod();

        public bool CanExecute() => canExecuteMethod();

        protected override bool CanExecute(object parameter) => CanExecute();

        protected override void Execute(object parameter) => Execute();
    }

    public class DelegateCommand<T> : DelegateCommandBase
    {
        private readonly Action<T> executeMethod;

        public DelegateCommand(Action<T> executeMethod) => this.executeMethod = executeMethod;

        protected override bool CanExecute(object parameter) => true;

        protected override void Execute(object parameter) => executeMethod((T)parameter);
    }
}
