/*
 * Extension methods that open the application's named Prism dialogs and pack each call's input
 * into DialogParameters under keys from DialogParams. Dialog names and keys are enum member names,
 * so they must match the names the dialogs are registered under and the keys the dialog view
 * models read. The callback receives the dialog's result when it closes.
 */
using FluentResults;
using Prism.Services.Dialogs;
using Beldanix.Desktop.Enums;
using System;
using System.IO;

namespace Beldanix.Desktop.ViewModels
{
    public static class DialogServiceExtension
    {
        public static void ShowPasswordDialog(this IDialogService dialogService,
            FileInfo certificateFile, Action<IDialogResult> callback)
        {
            DialogParameters parameters = new DialogParameters
            {
                {DialogParams.CertificateFile.ToString(), certificateFile}
            };
            dialogService.ShowDialog(DialogNames.CertificatePasswordDialog.ToString(), parameters,
                callback);
        }

        public static void ShowResetAndCloseDialog(this IDialogService dialogService,
            Result validationResult, Action<IDialogResult> callback)
        {
            // The reset-and-close and notify-and-close dialogs take the same parameter; only the
            // dialog name differs.
            DialogParameters parameters = new DialogParameters
            {
                {DialogParams.ValidationResult.ToString(), validationResult}
            };
            dialogService.ShowDialog(DialogNames.ShowResetAndCloseDialog.ToString(), parameters,
                callback);
        }

        public static void ShowNotifyAndCloseDialog(this IDialogService dialogService,
            Result validationResult, Action<IDialogResult> callback)
        {
            DialogParameters parameters = new DialogParameters
            {
                {DialogParams.ValidationResult.ToString(), validationResult}
            };
            dialogService.ShowDialog(DialogNames.ShowNotifyAndCloseDialog.ToString(), parameters,
                callback);
        }

        public static void ShowStartupDialog(this IDialogService dialogService,
            Action<IDialogResult> callback)
        {
            // The startup dialog is opened with no parameters.
            dialogService.ShowDialog(DialogNames.StartupDialog.ToString(), null, callback);
        }
    }
}
