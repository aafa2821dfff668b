/*
 * Runs start-up checks when the dialog opens: trusted CDS access, data initialisation, certificate
 * mode detection, and whether that mode is allowed. The first failing check logs a warning, shows
 * its message and sets InitFailed, leaving the dialog open. When all checks pass, the dialog
 * closes itself with OK and InitFailed false in its parameters. A manual close passes the current
 * InitFailed value instead.
 */
using Prism.Services.Dialogs;

using Beldanix.Adapter.CDSAccess.Interfaces;
using Beldanix.Contracts.Interfaces;
using Beldanix.Desktop.Enums;
using Beldanix.Desktop.Resources;

using Serilog;

using System;
using System.Threading;
using System.Threading.Tasks;

namespace Beldanix.Desktop.ViewModels
{
    public class StartupDialogViewmodel : DialogBaseViewModel
    {
        #region Constructor and fields
        private readonly ILibManagerAccess libManagerAccess;

        private readonly IBeldanixEngineValidationCommand validationCommand;
        private readonly ILogger logger;

        public StartupDialogViewmodel(ILibManagerAccess libManagerAccess, IBeldanixEngineValidationCommand validationCommand, ILogger logger)
        {
            this.Title = Resource.StartupDialog_Title;
            this.Message = string.Empty;
            this.validationCommand = validationCommand;
            this.libManagerAccess = libManagerAccess;
            this.logger = logger;
            this.initFailed = false;
        }

        private bool initFailed;

        public bool InitFailed
        {
            get => this.initFailed;
            set => this.SetProperty(ref this.initFailed, value);
        }
        #endregion Constructor and fields

        #region Public methods
        /// <summary>
        /// Being async void, each check runs only after the previous one succeeded, so the message
        /// shown names the first step that failed.
        /// </summary>
        public override async void OnDialogOpened(IDialogParameters parameters)
        {
            this.logger.Information($"OnDialogOpened.");

            var canAccessCdsAsync = await this.libManagerAccess.PrepareTrustedAsync();
            if (canAccessCdsAsync.IsFailed)
            {
                this.logger.Warning("Could not connect to CDS. Please run the VelvodexWare Configuration Wizard.");
                this.Message = Resource.StartupDialog_CdsConnectionFailed;
                this.InitFailed = true;
                return;
            }

            var initData = await this.validationCommand.InitData();
            if (initData.IsFailed)
            {
                this.logger.Warning("Could not initialize data. Please run the VelvodexWare Configuration Wizard.");
                this.Message = Resource.StartupDialog_InitDataFailed;
                this.InitFailed = true;
                return;
            }

            var modeCheck = await this.validationCommand.IsValidMode();
            if (modeCheck.IsFailed)
            {
                this.logger.Warning("Could not detect current certificate mode. Please run the VelvodexWare Configuration Wizard.");
                this.Message = Resource.StartupDialog_ModeCheckFailed;
                this.InitFailed = true;
                return;
            }

            // A successful check can still yield false, meaning a mode was detected but is not
            // allowed; this case gets its own message.
            if (!modeCheck.Value)
            {
                this.logger.Warning("The currently selected certificate mode is not allowed. Please run the VelvodexWare Configuration Wizard.");
                this.Message = Resource.ValidationCommand_RunConfigWizard;
                this.InitFailed = true;
                return;
            }

            this.InitFailed = false;
            var dialogParameters = new DialogParameters
            {
                { DialogParams.InitFailed.ToString(), false }
            };

            // The TimeSpan arguments are days, hours, minutes, seconds and milliseconds, giving a
            // 5 ms pause before the close is requested; no cancellation is possible.
            await Task.Delay(new TimeSpan(0, 0, 0, 0, 5), CancellationToken.None);
            var dialogResult = new DialogResult(ButtonResult.OK, dialogParameters);
            this.RaiseRequestClose(dialogResult);
        }

        /// <summary>
        /// Passes the current InitFailed value, which is true after any failed check, so the caller
        /// can tell a failed start from a successful one.
        /// </summary>
        protected override void CloseDialog()
        {
            this.logger.Information($"CloseDialog.");
            var dialogParameters = new DialogParameters
            {
                { DialogParams.InitFailed.ToString(), this.InitFailed }
            };

            var dialogResult = new DialogResult(ButtonResult.OK, dialogParameters);
            this.RaiseRequestClose(dialogResult);
        }
        #endregion Public methods
    }
}
