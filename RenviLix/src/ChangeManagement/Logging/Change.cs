/*
 * Holds one logged configuration change: the owning object and the changed item (each as an id and
 * a name), the kind of change, an optional attribute name, old and new values, and a
 * ForeignKeyType hint. Both constructors compute Key once, from owner id, item id, kind and
 * attribute name. ChangeLog uses Key to drop repeated entries. Names and values have internal
 * setters so Proccess overrides can rewrite them before writing; Key is not recomputed.
 */
using IpPbx.Configuration.Model.Info;

namespace RenviLix.ChangeManagement.Logging
{
    public class Change
    {
        /// <summary>
        /// Tells a Proccess override how to turn a raw stored value, usually an int, into readable
        /// text; None means the values are written as they are.
        /// </summary>
        public enum ForeignKeyType { None,AdminProfile,CallProfile,FeatureProfile,Location,SIPAuthMode, 
                                    FaxType, LoginDeviceType, PasswordPolicyEnabled,NonMatchingNumberBehavior,
                                    TransportDataType, ConnectionType, SyncDataType, MediaEncryptionType,
                                    CodecPreferenceMode, PortBundleType, FaxChannelReservationMode, ActivityLogType,
                                    AttachmentFormat, FaxServerConfigConfirmationMode, ReplacementType, PartyType,
                                    NumberType, VoiceMailRecCodec, RecCodec,PAP, InternalNumber,CallingType, User, Group, 
                                    RecDirections, LogCDRMode,DefaultPasswordPolicyEnabled, ServerDefaultAppMode, AppMode };

        /// <summary>
        /// For ownerless changes: the owner id becomes 0 and the owner name empty, so the key and
        /// ToString leave out the owner part.
        /// </summary>
        public Change(int id, string itemName, KindOfChange kindOfChange, object newValue, string attributeName = null, object oldValue = null, ForeignKeyType foreignKey = ForeignKeyType.None) 
            : this (0, string.Empty, id, itemName, kindOfChange, newValue, attributeName, oldValue, foreignKey)
        {
        }

        public Change(int ownerID, string ownerName, int id, string itemName, KindOfChange kindOfChange, object newValue, string attributeName = null, object oldValue = null, ForeignKeyType foreignKey = ForeignKeyType.None)
        {
            OwnerID = ownerID;
            OwnerName = ownerName;
            ItemID = id;
            ItemName = itemName;
            KindOfChange = kindOfChange;
            AttributeName = attributeName;
            OldValue = oldValue;
            NewValue = newValue;
            ForeignKey = foreignKey;
            // Key is fixed here; later changes to OwnerName, ItemName or the values do not affect
            // it.
            Key = CreateKey(OwnerID,ItemID,kindOfChange, attributeName);
        }


        /// <summary>
        /// Joins the parts with dots and leaves out a zero owner and an empty attribute; item id 5,
        /// kind Changed, attribute "Name" gives "5.Changed.Name" with no owner and
        /// "3.5.Changed.Name" with owner 3. Null and empty attribute names give the same key.
        /// </summary>
        public static string CreateKey(int ownerID, int id, KindOfChange kindOfChange, string attributeName = null)
        {
            if (ownerID == 0)
            {
                if (string.IsNullOrEmpty(attributeName))
                {
                    return $"{id}.{kindOfChange}";
                }
                else
                {
                    return $"{id}.{kindOfChange}.{attributeName}";
                }
            }
            else
            {
                if (string.IsNullOrEmpty(attributeName))
                {
                    return $"{ownerID}.{id}.{kindOfChange}";
                }
                else
                {
                    return $"{ownerID}.{id}.{kindOfChange}.{attributeName}";
                }
            }
        }

        public string Key { get; private set; }
        public int ItemID { get; private set; }
        /// <summary>
        /// Settable inside the assembly so Proccess overrides can rename the item at write time, as
        /// FeatureProfileChangeLog does.
        /// </summary>
        public string ItemName { get; internal set; }

        public int OwnerID { get; private set; }
        public string OwnerName { get; internal set; }
        public KindOfChange KindOfChange { get; private set; }
        public ForeignKeyType ForeignKey { get; private set; }
        public string AttributeName { get; private set; }

        /// <summary>
        /// Values are objects so callers can pass ints that a Proccess override later replaces with
        /// enum names.
        /// </summary>
        public object OldValue { get; internal set; }
        public object NewValue { get; internal set; }


        //----------------------------------------------------------------------------
        public override string ToString()
        {
            // An owner id of 0 marks an ownerless change, so the owner name is left out of the
            // text.
            if (OwnerID == 0)
            {
                return $"Key: {Key}, Name: {ItemName}, old: {OldValue}, new: {NewValue}, foreignKey: {ForeignKey}";
            }
            else
            {
                return $"Key: {Key}, Owner: {OwnerName}, Name: {ItemName}, old: {OldValue}, new: {NewValue}, foreignKey: {ForeignKey}";
            }
        }
    }




}
