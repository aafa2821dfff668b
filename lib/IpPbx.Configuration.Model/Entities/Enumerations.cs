/*
 * Declares enums for stored settings, device states, vendor packages, and federation and recording
 * logs. The code is values only, and some members are second names for a number already in use.
 */
using System;

namespace IpPbx.Configuration.Model.Entities
{
    public enum DefaultPasswordPolicy : byte
    {
        No = 0,
        Yes = 1,
    }

    public enum OpenVpnDeviceState
    {
        /// <summary>
        /// NoConfig takes 0 as the first member, so it equals None. CONFIGERROR follows Completed
        /// as 3, then Configured 4 and so on up to REMOVED 8.
        /// </summary>
        NoConfig,
        None = 0,
        ConfigSent = 1,
        Completed = 2,
        CONFIGERROR,
        Configured,
        Disabled,
        Failes,
        GENERATED,
        REMOVED,
    }

    public enum ServiceSettingValueType
    {
        String = 0,
        Dword = 1,
        EncryptedString = 2,
        AesString = EncryptedString,
    }

    public enum SettingAccessLevel
    {
        Installation = 0,
        Advanced,
        Critical,
        Standard,
        System,
    }

    public enum PersistentScriptVariableScope
    {
        Global = 0,
        User = 1,
        Group = 2,
        Script = 3,
    }

    public enum VendorType
    {
        Unknown = 0,
        SNOM = 1,
    }

    public enum FederationLogAction
    {
        Mapped = 0,
        Renewed = 1,
        UpdateDisplayName = 2,
        UpdateEmail = 3,
        DeleteUser = 4,
    }

    public enum FederationLogResult
    {
        Success = 0,
        ErrorDisplayNameAlreadyExists = 1,
    }

    public enum TrunkRecordingLogAction
    {
        RetrievedByUser = 0,
        DeletedByUser = 1,
    }

    public enum VendorPackageState
    {
        Inactive = 0,
        Active = 1,
        Removed,
        /// <summary>
        /// activated is Active (1) under another name; Removed takes 2.
        /// </summary>
        activated = Active,
    }
}
