/*
 * Provisioning task kinds as bit flags, so several kinds can be combined in one value.
 */
using System;

namespace RenviLix.Server.ProvisioningTasks.Model
{
    [Flags]
    public enum TaskModel
    {
        TenantCreate = 1,
        TenantUpdate = 2,
        TenantRedeploy = 4,
        TenantReloadConfig = 8,
        TenantFetchTelemetryData = 16,
        TenantMigration = 32,
        TenantOfficeCreate = 64,
        TenantOfficeUpdate = 128,
        TenantOfficeDelete = 256,
        TenantRedeployAndUpdate = 512,
        TenantRestart = 1024,
        TenantUpdateFirmwareInformation = 2048,
        TenantAddOnInstall = 4096,
        TenantAddOnUpdate = 8192,
        TenantAddOnUninstall = 16384,
        TenantImportDatabase = 32768,
        TenantSendWelcomeMail = 65536,
        AudioCodesLivePlatformDay1Request = 131072,
        AudioCodesLivePlatformDay2Request = 262144,
        /// <summary>
        /// All is 0xFFFFFF, which sets the low 24 bits: it covers every defined flag up to 262144
        /// (bit 18) and leaves spare bits above it.
        /// </summary>
        All = 0xFFFFFF,
    }
}
