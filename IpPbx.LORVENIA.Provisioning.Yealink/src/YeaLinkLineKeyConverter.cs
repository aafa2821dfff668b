namespace IpPbx.LORVENIA.Provisioning.Yealink
{
    using System;

    using IpPbx.LORVENIA.Provisioning.Model;

    /// <summary>
    /// Converter class for PBX line keys to Yealink line keys.
    /// </summary>
    public static class YeaLinkLineKeyConverter
    {
        /// <summary>
        /// Converts the PBX line key to the Yealink line key.
        /// </summary>
        /// <param name="velvodexLineKeyFunction">The PBX line key function.</param>
        /// <param name="isInternalNumber">if set to <c>true</c> [is internal number].</param>
        /// <returns>The YeaLink Linekey</returns>
        public static YeaLinkFunctionKeyType ConvertVelvodexLineKeyToYeaLinkLineKey(DeviceKeyFunction velvodexLineKeyFunction, bool isInternalNumber)
        {
            // Convert a PBX key function into the Yealink key type; functions with no counterpart
            // become NotAvailable.
            switch (velvodexLineKeyFunction)
            {
                case DeviceKeyFunction.None:
                    return YeaLinkFunctionKeyType.NotAvailable;
                case DeviceKeyFunction.Conference:
                    return YeaLinkFunctionKeyType.Conference;
                case DeviceKeyFunction.HoldRetrieve:
                    return YeaLinkFunctionKeyType.Hold;
                case DeviceKeyFunction.DoNotDisturb:
                    return YeaLinkFunctionKeyType.DND;
                case DeviceKeyFunction.SubscriberKey:
                    // Internal numbers get presence tracking; external numbers become plain speed
                    // dial.
                    return isInternalNumber ? YeaLinkFunctionKeyType.Presence : YeaLinkFunctionKeyType.SpeedDial;
                case DeviceKeyFunction.BusyLamp:
                    return YeaLinkFunctionKeyType.BLF;
                case DeviceKeyFunction.UserDefined:
                    return YeaLinkFunctionKeyType.Custom;
                case DeviceKeyFunction.Line:
                    return YeaLinkFunctionKeyType.Line;
                default:
                    return YeaLinkFunctionKeyType.NotAvailable;
            }
        }
    }
}
