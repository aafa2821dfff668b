/*
 * Logs fax channel additions and removals as ownerless changes keyed by channel id. At write time,
 * the Proccess override uses each change's ForeignKey to replace int old and new values with the
 * member names of the matching fax-related enums, so the log shows names and not numbers. Values
 * that are null or not ints are left as they are, and kinds without a case here pass through
 * unchanged.
 */
using IpPbx.Configuration.Model.Info;
using SWConfigDataLib.Datamanager;

namespace RenviLix.ChangeManagement.Logging
{
    public class FaxServerChangeLog : ChangeLog
    {
        public bool LogChannelAdded(TFaxChannel config)
        {
            // The channel name is both the item name and the new value; the key is
            // "ChannelID.FaxChannelAdded".
            return Add(new Change(config.ChannelID, config.Name, KindOfChange.FaxChannelAdded, config.Name ));
        }

        public bool LogChannelRemoved(TFaxChannel config)
        {
            // For a removal the name goes into the old value, and the new value and attribute are
            // empty.
            return Add(new Change(config.ChannelID, config.Name, KindOfChange.FaxChannelRemoved, string.Empty, string.Empty, config.Name));
        }

        /// <summary>
        /// Runs once per change from WriteChangeLog; the is-int checks make a second run harmless
        /// because the values are then strings.
        /// </summary>
        protected override void Proccess(Change change)
        {
            switch (change.ForeignKey)
            {
                case Change.ForeignKeyType.FaxChannelReservationMode:
                    if (change.OldValue != null && change.OldValue is int) { 
                        // Enum ToString gives the member name, or the number as text when no
                        // member has that value.
                        change.OldValue = ((EFaxChannelReservationMode)(int)change.OldValue).ToString();
                    }
                    if (change.NewValue != null && change.NewValue is int)
                    {
                        change.NewValue = ((EFaxChannelReservationMode)(int)change.NewValue).ToString();
                    }
                    break;
                case Change.ForeignKeyType.None:
                    break;
                // Same conversion as above, but into EActivityLogType.
                case Change.ForeignKeyType.ActivityLogType:
                    if (change.OldValue != null && change.OldValue is int)
                    {
                        change.OldValue = ((EActivityLogType)(int)change.OldValue).ToString();
                    }
                    if (change.NewValue != null && change.NewValue is int)
                    {
                        change.NewValue = ((EActivityLogType)(int)change.NewValue).ToString();
                    }
                    break;
                // AttachmentFormat values map to the confirmation e-mail attachment format enum.
                case Change.ForeignKeyType.AttachmentFormat:
                    if (change.OldValue != null && change.OldValue is int)
                    {
                        change.OldValue = ((EFaxServerConfigConfirmationToEmailAttachmentFormat)(int)change.OldValue).ToString();
                    }
                    if (change.NewValue != null && change.NewValue is int)
                    {
                        change.NewValue = ((EFaxServerConfigConfirmationToEmailAttachmentFormat)(int)change.NewValue).ToString();
                    }
                    break;
                // Same conversion, into EFaxServerConfigConfirmationMode.
                case Change.ForeignKeyType.FaxServerConfigConfirmationMode:
                    if (change.OldValue != null && change.OldValue is int)
                    {
                        change.OldValue = ((EFaxServerConfigConfirmationMode)(int)change.OldValue).ToString();
                    }
                    if (change.NewValue != null && change.NewValue is int)
                    {
                        change.NewValue = ((EFaxServerConfigConfirmationMode)(int)change.NewValue).ToString();
                    }
                    break;
                default:
                    break;
            }
        }
    }
}
