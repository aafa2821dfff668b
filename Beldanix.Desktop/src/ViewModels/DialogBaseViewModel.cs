/*
 * Base for Prism dialogs: it exposes a title and message and binds close and cancel commands to
 * virtual hooks. The dialog closes only when a subclass calls RaiseRequestClose, because the
 * default hooks do nothing.
 */
using FluentResults;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;

namespace Beldanix.Desktop.ViewModels
{
    public class DialogBaseViewModel : BindableBase, IDialogAware
    {
        private string message;
        private string title;

        public DialogBaseViewModel()
        {
            this.CloseDialogCommand = new DelegateCommand(this.CloseDialog, this.CanCloseDialog);
            this.CancelDialogCommand =
                new DelegateCommand(this.CancelDialog, this.CanCancelDialog);
        }

        public string Message
        {
            get => this.message;
            set => this.SetProperty(ref this.message, value);
        }

        public DelegateCommand CloseDialogCommand { get; }
        public DelegateCommand CancelDialogCommand { get; }

        public virtual bool CanCloseDialog() => true;

        public virtual bool CanCancelDialog() => true;

        public virtual void OnDialogClosed()
        {
        }

        public virtual void OnDialogOpened(IDialogParameters parameters)
        {
        }

        public string Title
        {
            get => this.title;
            set => this.SetProperty(ref this.title, value);
        }

        /// <summary>
        /// Prism's dialog service listens to this event and closes the window with the given
        /// result.
        /// </summary>
        public event Action<IDialogResult> RequestClose;

        public virtual void RaiseRequestClose(IDialogResult dialogResult) =>
            this.RequestClose?.Invoke(dialogResult);

        protected virtual void CloseDialog()
        {
        }

        protected virtual void CancelDialog()
        {
        }
    }
}
