/*
 * Turns the raw stored values of global configuration changes into readable text before they are
 * logged. The Proccess override switches on each change's foreign key type and rewrites OldValue
 * and NewValue in place. Enum-backed settings become enum member names, call profile IDs become
 * profile names from a lazily loaded cache, and login device flags become a comma-separated list
 * built by getLoginDeviceTypeString. Changes with no foreign key, or with a key type not listed,
 * pass through unchanged.
 */
namespace RenviLix.ChangeManagement.Logging
{
	using System;
	using System.Collections.Generic;
	using System.Data;
    using SWConfigDataLib.Datamanager;

    public class GlobalConfigChangeLog : ChangeLog
    {
        /// <summary>
        /// Maps call profile ID to name. It stays null until the first call profile change, then
        /// serves every later lookup for the life of this log instance, so edits made to the value
        /// list after that are not seen.
        /// </summary>
        protected Dictionary<int, string> callProfiles;
        private void LoadAllCallProfileNames()
        {
            if (this.callProfiles == null)
            {
                this.callProfiles = new Dictionary<int, string>(20);
                // Column 0 of the first table is read as the ID and column 1 as the name; if an ID
                // repeats, the last row's name wins.
                DataSet dataSet = new DMUser().getValueLists(SWConfigDataLib.Datamanager.DMUser.ValueLists.Charge_Components);
                foreach (DataRow row in dataSet.Tables[0].Rows)
                {
                    this.callProfiles[ (int) row[0] ] = (string) row[1];
                }
            }
        }

        /// <summary>
        /// Each case converts a side only when its boxed value has exactly the expected type (int,
        /// short or byte), so a null or differently typed value is left as it is. An integer with
        /// no matching enum member prints as its number.
        /// </summary>
        protected override void Proccess(Change change)
        {
            switch (change.ForeignKey)
            {
                case Change.ForeignKeyType.None:
                    break;
                case Change.ForeignKeyType.ServerDefaultAppMode:
                    if (change.OldValue != null && change.OldValue is int)
                    {
                        change.OldValue = ((SWConfigDataLib.Datamanager.DefaultAppMode)(int)change.OldValue).ToString();
                    }

                    if (change.NewValue != null && change.NewValue is int)
                    {
                        change.NewValue = ((SWConfigDataLib.Datamanager.DefaultAppMode)(int)change.NewValue).ToString();
                    }
                    break;
                case Change.ForeignKeyType.CallProfile:
                    // Filling the cache here keeps logs without call profile changes from ever
                    // querying the database. An ID that is absent from the cache leaves that side
                    // numeric.
                    LoadAllCallProfileNames();
                    string name;
                    if (this.callProfiles.TryGetValue((int) change.NewValue, out name))
                    {
                        change.NewValue = name;
                    }

                    if (this.callProfiles.TryGetValue((int)change.OldValue, out name))
                    {
                        change.OldValue = name;
                    }
                    break;
                case Change.ForeignKeyType.MediaEncryptionType:
                    if (change.OldValue != null && change.OldValue is short)
                    {
                        change.OldValue = ((UserMediaEncryptionType) (short) change.OldValue).ToString();
                    }

                    if (change.NewValue != null && change.NewValue is short)
                    {
                        change.NewValue = ((UserMediaEncryptionType) (short) change.NewValue).ToString();
                    }
                    break;
                case Change.ForeignKeyType.VoiceMailRecCodec:
                    if (change.OldValue != null && change.OldValue is byte)
                    {
                        change.OldValue = ((RecordingCodec)(byte)change.OldValue).ToString();
                    }

                    if (change.NewValue != null && change.NewValue is byte)
                    {
                        change.NewValue = ((RecordingCodec)(byte)change.NewValue).ToString();
                    }
                    break;
                case Change.ForeignKeyType.LoginDeviceType:
                    // Login device types are bit flags, so one byte can name several types at once
                    // and needs the joined text rather than a single enum name.
                    if (change.OldValue != null && change.OldValue is byte)
                    {
                        change.OldValue = GlobalConfigChangeLog.getLoginDeviceTypeString((byte)change.OldValue);
                    }

                    if (change.NewValue != null && change.NewValue is byte)
                    {
                        change.NewValue = GlobalConfigChangeLog.getLoginDeviceTypeString((byte)change.NewValue);
                    }
                    break;
				case Change.ForeignKeyType.SIPAuthMode:
					if (change.OldValue != null && change.OldValue is byte)
					{
						change.OldValue = ((SIPAuthMode)(byte)change.OldValue).ToString();
					}

					if (change.NewValue != null && change.NewValue is byte)
					{
						change.NewValue = ((SIPAuthMode)(byte)change.NewValue).ToString();
					}
					break;
				case Change.ForeignKeyType.RecDirections:
					if (change.OldValue != null && change.OldValue is byte)
					{
						change.OldValue = ((SRecDirection)(byte)change.OldValue).ToString();
					}

					if (change.NewValue != null && change.NewValue is byte)
					{
						change.NewValue = ((SRecDirection)(byte)change.NewValue).ToString();
					}
					break;
				case Change.ForeignKeyType.DefaultPasswordPolicyEnabled:
					if (change.OldValue != null && change.OldValue is byte)
					{
						change.OldValue = ((DefaultPasswordPolicyEnabled)(byte)change.OldValue).ToString();
					}

					if (change.NewValue != null && change.NewValue is byte)
					{
						change.NewValue = ((DefaultPasswordPolicyEnabled)(byte)change.NewValue).ToString();
					}
					break;
                case Change.ForeignKeyType.LogCDRMode:
                    if (change.OldValue != null && change.OldValue is byte)
                    {
                        change.OldValue = ((SLogCDRMode)(byte)change.OldValue).ToString();
                    }

                    if (change.NewValue != null && change.NewValue is byte)
                    {
                        change.NewValue = ((SLogCDRMode)(byte)change.NewValue).ToString();
                    }
                    break;
            }
        }
        /// <summary>
        /// Lists every LoginDeviceType member that shares at least one bit with value, in the order
        /// Enum.GetValues returns them, joined by ", ". For value 5, members equal to 1 and 4 both
        /// match, giving their two names. A member equal to 0 never matches, value 0 yields an
        /// empty string, and set bits with no member are dropped.
        /// </summary>
        private static string getLoginDeviceTypeString(byte value)
        {
            System.Text.StringBuilder flags = new System.Text.StringBuilder(100);
            foreach (LoginDeviceType t in Enum.GetValues(typeof(LoginDeviceType)))
            {
                LoginDeviceType deviceType = t;
                if (((byte)deviceType & value) > 0)
                {
                    if (flags.Length > 0)
                    {
                        flags.Append(", ");
                    }

                    flags.Append(deviceType.ToString());
                }
            }

            return flags.ToString();
        }
        /// <summary>
        /// Create a global configuration change log.
        /// </summary>
        public GlobalConfigChangeLog()
        {
        }

    }
}
