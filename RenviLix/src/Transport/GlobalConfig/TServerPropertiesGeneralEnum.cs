/*
 * Converts the rows of the ServerPropertiesGeneral table of a DataSetGlobalConfig into
 * serializable entry objects and writes entry changes back into rows. The outer enumeration wraps
 * each row in a TServerPropertiesGeneralEntry during construction. It keeps the entries first in
 * the inherited objectList and then in the ServerPropertiesGeneralEntries array. Each entry copies
 * column values into public fields, most of them paired with an _Is_Null flag. When it is built
 * for update, it also holds a Guid under which the DataRowStore.Instance registry keeps its source
 * row. Going back, UpdateDataSet adds unbound entries as new rows, pushes field changes of bound
 * entries into their stored rows through GetBoundDataRow and ExecuteChanges, and deletes the bound
 * rows listed in ServerPropertiesGeneralDeletedEntries. The state shared across calls is that
 * registry: an entry's Guid resolves to a row only while the registry holds the row and the row is
 * not detached.
 */
using System;
using System.Data;
using System.Runtime.Serialization;
using IpPbxCDSSharedLib.Common;
using IpPbxCDSSharedLib.Sec;
using SWConfigDataLib.DataCache;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Common;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Logging;
namespace RenviLix.Transport.GlobalConfig
{
    /// <summary>
    /// The two [DataMember] arrays are the collection state this class exposes for serialization.
    /// The parameterless constructor leaves both arrays null, so whoever builds an instance that
    /// way must set both before UpdateDataSet or Delete reads their Length. SetForeignKey reads
    /// only ServerPropertiesGeneralEntries.
    /// </summary>
    [DataContract]
    public class TServerPropertiesGeneralEnum : TEnum
    {
        /// <summary>
        /// An array of all of the entries in this enumeration.
        /// </summary>
        /// <remarks>
        /// The array is sorted by primary key value, in ascending order.
        /// </remarks>
        [DataMember]
        public TServerPropertiesGeneralEntry[] ServerPropertiesGeneralEntries;
        /// <summary>
        /// An array of entries to be deleted.
        /// </summary>
        /// <remarks>
        /// The array is sorted by primary key value, in ascending order.
        /// </remarks>
        [DataMember]
        public TServerPropertiesGeneralEntry[] ServerPropertiesGeneralDeletedEntries;
        // <summary>
        // Default constructor.
        // </summary>
        // <remarks>
        // Required for serialization support.
        // </remarks>
        public TServerPropertiesGeneralEnum()
        {
        }
        // <summary>
        // Construct an instance of this enumeration from an untyped dataset.
        // </summary>
        public TServerPropertiesGeneralEnum(DataSetGlobalConfig dataSet) : this(dataSet, true)
        {
        }
        // <summary>
        // Construct an instance of this enumeration from an untyped dataset.
        // </summary>
        public TServerPropertiesGeneralEnum(DataSetGlobalConfig dataSet, bool forUpdate)
        {
            // Builds one entry per row of dataSet.ServerPropertiesGeneral, in table order. The
            // loop rereads Rows.Count on each pass. With forUpdate false the resulting entries
            // carry Guid.Empty, so a later UpdateDataSet treats every one of them as a new row to
            // add rather than an existing row to update.
            int nIndex;
            nIndex = 0;
            while ((nIndex < dataSet.ServerPropertiesGeneral.Rows.Count))
            {
                // Rows of this table are cast to the typed ServerPropertiesGeneralRow so the entry
                // can use the typed getters and IsXNull checks. forUpdate is passed on unchanged
                // and decides whether the entry binds to this row.
                this.objectList.Add(new TServerPropertiesGeneralEntry(((DataSetGlobalConfig.ServerPropertiesGeneralRow)(dataSet.ServerPropertiesGeneral.Rows[nIndex])), forUpdate));
                nIndex = (nIndex + 1);
            }
            // The array is sized from objectList.Count only after the fill loop, so it has one
            // slot per entry created above. A table with zero rows gives a zero-length array
            // rather than null, and the loops in UpdateDataSet, Delete and SetForeignKey then do
            // nothing.
            this.ServerPropertiesGeneralEntries = new TServerPropertiesGeneralEntry[this.objectList.Count];
            nIndex = 0;
            while ((nIndex < this.objectList.Count))
            {
                // The entry from objectList is cast back to the entry type and stored at the same
                // index, so the array order matches the row order. For example, rows r0, r1 and r2
                // end up as entries in slots 0, 1 and 2.
                this.ServerPropertiesGeneralEntries[nIndex] = ((TServerPropertiesGeneralEntry)(this.objectList[nIndex]));
                nIndex = (nIndex + 1);
            }
            // A new enumeration starts with a zero-length deletion list, not null, so
            // UpdateDataSet and Delete can loop over it without a null check. Callers add entries
            // to be removed by replacing this array.
            this.ServerPropertiesGeneralDeletedEntries = new TServerPropertiesGeneralEntry[0];
        }
        // <summary>
        // Construct an instance of this enumeration from a typed dataset.
        // </summary>
        public TServerPropertiesGeneralEnum(DataRow[] rows)
        {
            // Walks the given rows in array order. This path uses the one-argument entry
            // constructor, so every entry built here is registered with DataRowStore and bound. An
            // empty rows array yields empty entry and deletion arrays.
            int nIndex;
            nIndex = 0;
            while ((nIndex < rows.Length))
            {
                // Each element must really be a ServerPropertiesGeneralRow. A row from another
                // table fails this cast with InvalidCastException before either array is assigned,
                // so the instance is left with both arrays null.
                this.objectList.Add(new TServerPropertiesGeneralEntry(((DataSetGlobalConfig.ServerPropertiesGeneralRow)(rows[nIndex]))));
                nIndex = (nIndex + 1);
            }
            // As in the dataset constructor, the typed array is filled from objectList after all
            // entries exist, so a failure while building an entry leaves the array unassigned.
            this.ServerPropertiesGeneralEntries = new TServerPropertiesGeneralEntry[this.objectList.Count];
            nIndex = 0;
            while ((nIndex < this.objectList.Count))
            {
                // Index i of the array holds the entry for rows[i]. Code that pairs entries with
                // the caller's rows by position relies on this order.
                this.ServerPropertiesGeneralEntries[nIndex] = ((TServerPropertiesGeneralEntry)(this.objectList[nIndex]));
                nIndex = (nIndex + 1);
            }
            // Starts with no pending deletions; UpdateDataSet only deletes what a caller later
            // puts here.
            this.ServerPropertiesGeneralDeletedEntries = new TServerPropertiesGeneralEntry[0];
        }
        // <summary>
        // Construct an instance of this enumeration from a typed dataset.
        // </summary>
        public TServerPropertiesGeneralEnum(DataRow[] rows, bool forUpdate)
        {
            // Same as the previous constructor, except that forUpdate decides whether each entry
            // is bound. With false, nothing is registered with DataRowStore, and the entries
            // become insert candidates for UpdateDataSet.
            int nIndex;
            nIndex = 0;
            while ((nIndex < rows.Length))
            {
                // forUpdate is forwarded to Init through the two-argument entry constructor.
                this.objectList.Add(new TServerPropertiesGeneralEntry(((DataSetGlobalConfig.ServerPropertiesGeneralRow)(rows[nIndex])), forUpdate));
                nIndex = (nIndex + 1);
            }
            // One slot per entry collected above; zero rows give a zero-length array.
            this.ServerPropertiesGeneralEntries = new TServerPropertiesGeneralEntry[this.objectList.Count];
            nIndex = 0;
            while ((nIndex < this.objectList.Count))
            {
                // Copies in list order, so entry i corresponds to rows[i].
                this.ServerPropertiesGeneralEntries[nIndex] = ((TServerPropertiesGeneralEntry)(this.objectList[nIndex]));
                nIndex = (nIndex + 1);
            }
            // Empty deletion list, ready for the caller to fill.
            this.ServerPropertiesGeneralDeletedEntries = new TServerPropertiesGeneralEntry[0];
        }
        /// <summary>
        /// Applies the whole enumeration to a dataset in two passes: first inserts and updates from
        /// ServerPropertiesGeneralEntries, then deletions from
        /// ServerPropertiesGeneralDeletedEntries. Only new rows go into ds; updates and deletions
        /// act on the rows registered in DataRowStore, whichever dataset those rows belong to.
        /// </summary>
        public virtual void UpdateDataSet(ref DataSetGlobalConfig ds)
        {
            int nIndex;
            // Each entry is either inserted or updated, decided only by whether it carries a
            // binding Guid. If one entry throws (for example an SDBConcurrencyException for a
            // detached row), the loop stops, and the entries before it have already been applied.
            for (nIndex = 0; (nIndex < this.ServerPropertiesGeneralEntries.Length); nIndex = (nIndex + 1))
            {
                // Guid.Empty marks an entry that was never bound. That covers entries built with
                // forUpdate false, entries created with the parameterless constructor, and entries
                // received without an id. Such an entry becomes a brand-new row in ds.
                if (this.ServerPropertiesGeneralEntries[nIndex].m_DataRowId.Equals(Guid.Empty))
                {
                    // ds is passed by ref so AddToDataSet works on the caller's dataset. The
                    // entry's m_DataRowId is not changed here, so after this call the entry still
                    // counts as unbound.
                    this.ServerPropertiesGeneralEntries[nIndex].AddToDataSet(ref ds);
                }
                else
                {
                    // For a bound entry, GetBoundDataRow() with its default applyChanges true runs
                    // ExecuteChanges on the stored row. The returned row is discarded because only
                    // the side effect matters. If the stored row is already marked Deleted, no
                    // changes are written.
                    this.ServerPropertiesGeneralEntries[nIndex].GetBoundDataRow();
                }
            }
            // Deletions run after all inserts and updates, so one UpdateDataSet call does not
            // write an entry's row in the first pass and then delete it in the second pass in the
            // wrong order.
            for (nIndex = 0; (nIndex < this.ServerPropertiesGeneralDeletedEntries.Length); nIndex = (nIndex + 1))
            {
                // Only bound entries can be deleted, because an unbound entry has no stored row to
                // remove. For example, deleted entries [C with Guid.Empty, D with a Guid] lead to
                // D's row being deleted and C being skipped.
                if (!this.ServerPropertiesGeneralDeletedEntries[nIndex].m_DataRowId.Equals(Guid.Empty))
                {
                    // The entry's Delete first fetches the row through GetBoundDataRow(), which
                    // also writes any pending field changes, and then marks the row deleted.
                    this.ServerPropertiesGeneralDeletedEntries[nIndex].Delete();
                }
            }
        }
        /// <summary>
        /// Unlike UpdateDataSet, this deletes the rows of both arrays and applies no Guid.Empty
        /// filter. Every entry in both arrays therefore has to be bound, because each Delete
        /// resolves its row through DataRowStore.
        /// </summary>
        public virtual void Delete()
        {
            int nIndex;
            // Entries are deleted in array order. An exception from one entry stops the loop, and
            // the rows already deleted stay deleted in their dataset.
            for (nIndex = 0; (nIndex < this.ServerPropertiesGeneralEntries.Length); nIndex = (nIndex + 1))
            {
                // Each call applies the entry's field values to its row before deleting it, as
                // described for the entry's Delete below.
                this.ServerPropertiesGeneralEntries[nIndex].Delete();
            }
            // Entries already listed for deletion are deleted here too. Each one must still
            // resolve through DataRowStore, or GetBoundDataRow fails.
            for (nIndex = 0; (nIndex < this.ServerPropertiesGeneralDeletedEntries.Length); nIndex = (nIndex + 1))
            {
                this.ServerPropertiesGeneralDeletedEntries[nIndex].Delete();
            }
        }
        /// <summary>
        /// Forwards SetForeignKey to every entry of the main array only; entries in the deletion
        /// list are not visited.
        /// </summary>
        public virtual void SetForeignKey()
        {
            // Visits entries in array order. A zero-length array makes this a no-op.
            for (int nIndex = 0; (nIndex < this.ServerPropertiesGeneralEntries.Length); nIndex = (nIndex + 1))
            {
                // The entry's SetForeignKey has an empty body here, so for this table the loop
                // changes no state.
                this.ServerPropertiesGeneralEntries[nIndex].SetForeignKey();
            }
        }

        /// <summary>
        /// One entry mirrors one ServerPropertiesGeneral row. m_DataRowId is a [DataMember], so the
        /// binding Guid survives serialization, but it only resolves while DataRowStore.Instance
        /// still holds the row under that Guid. Several string and password fields start with an
        /// empty or null value and an _Is_Null flag set to true. A freshly constructed entry
        /// therefore reports those columns as null even where its string field holds string.Empty.
        /// </summary>
        [DataContract]
        public class TServerPropertiesGeneralEntry
        {
            /// <summary>
            /// Primary key.
            /// </summary>
            [DataMember]
            public System.Guid m_DataRowId;
            /// <summary>
            /// Value of the field EntryID.
            /// </summary>
            [DataMember]
            public int m_EntryID;
            /// <summary>
            /// Indicates if the field EntryID is null.
            /// </summary>
            [DataMember]
            public System.Boolean m_EntryID_Is_Null;
            /// <summary>
            /// Value of the field FTPServerName.
            /// </summary>
            [DataMember]
            public string m_FTPServerName = string.Empty;
            /// <summary>
            /// Indicates if the field FTPServerName is null.
            /// </summary>
            [DataMember]
            public System.Boolean m_FTPServerName_Is_Null = true;
            /// <summary>
            /// Value of the field FTPUserName.
            /// </summary>
            [DataMember]
            public string m_FTPUserName = string.Empty;
            /// <summary>
            /// Indicates if the field FTPUserName is null.
            /// </summary>
            [DataMember]
            public System.Boolean m_FTPUserName_Is_Null = true;
            /// <summary>
            /// Value of the field NumberRangeStart.
            /// </summary>
            [DataMember]
            public string m_NumberRangeStart;
            /// <summary>
            /// Indicates if the field NumberRangeStart is null.
            /// </summary>
            [DataMember]
            public System.Boolean m_NumberRangeStart_Is_Null;
            /// <summary>
            /// Value of the field NumberRangeEnd.
            /// </summary>
            [DataMember]
            public string m_NumberRangeEnd;
            /// <summary>
            /// Indicates if the field NumberRangeEnd is null.
            /// </summary>
            [DataMember]
            public System.Boolean m_NumberRangeEnd_Is_Null;
            /// <summary>
            /// Value of the field DefaultVoiceMailFile.
            /// </summary>
            [DataMember]
            public string m_DefaultVoiceMailFile;
            /// <summary>
            /// Indicates if the field DefaultVoiceMailFile is null.
            /// </summary>
            [DataMember]
            public System.Boolean m_DefaultVoiceMailFile_Is_Null;
            /// <summary>
            /// Value of the field VoiceMailRecCodec.
            /// </summary>
            [DataMember]
            public byte m_VoiceMailRecCodec;
            /// <summary>
            /// Indicates if the field VoiceMailRecCodec is null.
            /// </summary>
            [DataMember]
            public System.Boolean m_VoiceMailRecCodec_Is_Null;
            /// <summary>
            /// Value of the field DefaultRedialListLen.
            /// </summary>
            [DataMember]
            public int m_DefaultRedialListLen;
            /// <summary>
            /// Indicates if the field DefaultRedialListLen is null.
            /// </summary>
            [DataMember]
            public System.Boolean m_DefaultRedialListLen_Is_Null;
            /// <summary>
            /// Value of the field DefaultPhoneCallListLen.
            /// </summary>
            [DataMember]
            public int m_DefaultPhoneCallListLen;
            /// <summary>
            /// Indicates if the field DefaultPhoneCallListLen is null.
            /// </summary>
            [DataMember]
            public System.Boolean m_DefaultPhoneCallListLen_Is_Null;
            /// <summary>
            /// Value of the field LCROwnProviderRateId.
            /// </summary>
            [DataMember]
            public string m_LCROwnProviderRateId;
            /// <summary>
            /// Indicates if the field LCROwnProviderRateId is null.
            /// </summary>
            [DataMember]
            public System.Boolean m_LCROwnProviderRateId_Is_Null;
            /// <summary>
            /// Value of the field LCREnabled.
            /// </summary>
            [DataMember]
            public bool m_LCREnabled;
            /// <summary>
            /// Indicates if the field LCREnabled is null.
            /// </summary>
            [DataMember]
            public System.Boolean m_LCREnabled_Is_Null;
            /// <summary>
            /// Value of the field HoldMusicFile.
            /// </summary>
            [DataMember]
            public string m_HoldMusicFile;
            /// <summary>
            /// Indicates if the field HoldMusicFile is null.
            /// </summary>
            [DataMember]
            public System.Boolean m_HoldMusicFile_Is_Null;
            /// <summary>
            /// Value of the field LogCDRMode.
            /// </summary>
            [DataMember]
            public byte m_LogCDRMode;
            /// <summary>
            /// Indicates if the field LogCDRMode is null.
            /// </summary>
            [DataMember]
            public System.Boolean m_LogCDRMode_Is_Null;
            /// <summary>
            /// Value of the field CDRFileFolder.
            /// </summary>
            [DataMember]
            public string m_CDRFileFolder;
            /// <summary>
            /// Indicates if the field CDRFileFolder is null.
            /// </summary>
            [DataMember]
            public System.Boolean m_CDRFileFolder_Is_Null;
            /// <summary>
            /// Value of the field MaxCDRFileSize.
            /// </summary>
            [DataMember]
            public int m_MaxCDRFileSize;
            /// <summary>
            /// Indicates if the field MaxCDRFileSize is null.
            /// </summary>
            [DataMember]
            public System.Boolean m_MaxCDRFileSize_Is_Null;
            /// <summary>
            /// Value of the field DefaultSkinFileName.
            /// </summary>
            [DataMember]
            public string m_DefaultSkinFileName;
            /// <summary>
            /// Indicates if the field DefaultSkinFileName is null.
            /// </summary>
            [DataMember]
            public System.Boolean m_DefaultSkinFileName_Is_Null;
            /// <summary>
            /// Value of the field FTPFirmwarePath.
            /// </summary>
            [DataMember]
            public string m_FTPFirmwarePath = string.Empty;
            /// <summary>
            /// Indicates if the field FTPFirmwarePath is null.
            /// </summary>
            [DataMember]
            public System.Boolean m_FTPFirmwarePath_Is_Null = true;
            /// <summary>
            /// Value of the field MailServer.
            /// </summary>
            [DataMember]
            public string m_MailServer = string.Empty;
            /// <summary>
            /// Indicates if the field MailServer is null.
            /// </summary>
            [DataMember]
            public System.Boolean m_MailServer_Is_Null = true;
            /// <summary>
            /// Value of the field SMTPUser.
            /// </summary>
            [DataMember]
            public string m_SMTPUser = string.Empty;
            /// <summary>
            /// Indicates if the field SMTPUser is null.
            /// </summary>
            [DataMember]
            public System.Boolean m_SMTPUser_Is_Null = true;
            /// <summary>
            /// Value of the field ChargingUnitValue.
            /// </summary>
            [DataMember]
            public float m_ChargingUnitValue;
            /// <summary>
            /// Indicates if the field ChargingUnitValue is null.
            /// </summary>
            [DataMember]
            public System.Boolean m_ChargingUnitValue_Is_Null;
            /// <summary>
            /// Value of the field ChargingUnitCurrency.
            /// </summary>
            [DataMember]
            public string m_ChargingUnitCurrency;
            /// <summary>
            /// Indicates if the field ChargingUnitCurrency is null.
            /// </summary>
            [DataMember]
            public System.Boolean m_ChargingUnitCurrency_Is_Null;
            /// <summary>
            /// Value of the field VoiceMailSenderAddress.
            /// </summary>
            [DataMember]
            public string m_VoiceMailSenderAddress = string.Empty;
            /// <summary>
            /// Indicates if the field VoiceMailSenderAddress is null.
            /// </summary>
            [DataMember]
            public System.Boolean m_VoiceMailSenderAddress_Is_Null = true;
            /// <summary>
            /// Value of the field VoicemailRetrievalDefaultSSL.
            /// </summary>
            [DataMember]
            public bool m_VoicemailRetrievalDefaultSSL;
            /// <summary>
            /// Indicates if the field VoicemailRetrievalDefaultSSL is null.
            /// </summary>
            [DataMember]
            public System.Boolean m_VoicemailRetrievalDefaultSSL_Is_Null;
            /// <summary>
            /// Value of the field LastCallId.
            /// </summary>
            [DataMember]
            public int m_LastCallId;
            /// <summary>
            /// Indicates if the field LastCallId is null.
            /// </summary>
            [DataMember]
            public System.Boolean m_LastCallId_Is_Null;
            /// <summary>
            /// Value of the field LastCDRFileId.
            /// </summary>
            [DataMember]
            public int m_LastCDRFileId;
            /// <summary>
            /// Indicates if the field LastCDRFileId is null.
            /// </summary>
            [DataMember]
            public System.Boolean m_LastCDRFileId_Is_Null;
            /// <summary>
            /// Value of the field HoldmusicVolume.
            /// </summary>
            [DataMember]
            public System.Int16 m_HoldmusicVolume;
            /// <summary>
            /// Indicates if the field HoldmusicVolume is null.
            /// </summary>
            [DataMember]
            public System.Boolean m_HoldmusicVolume_Is_Null;
            /// <summary>
            /// Value of the field LoginDeviceType.
            /// </summary>
            [DataMember]
            public byte m_LoginDeviceType;
            /// <summary>
            /// Indicates if the field LoginDeviceType is null.
            /// </summary>
            [DataMember]
            public System.Boolean m_LoginDeviceType_Is_Null;
            /// <summary>
            /// Value of the field NonDeliverableNumber.
            /// </summary>
            [DataMember]
            public string m_NonDeliverableNumber;
            /// <summary>
            /// Indicates if the field NonDeliverableNumber is null.
            /// </summary>
            [DataMember]
            public System.Boolean m_NonDeliverableNumber_Is_Null;
            /// <summary>
            /// Value of the field CDRDBConn.
            /// </summary>
            [DataMember]
            public string m_CDRDBConn;
            /// <summary>
            /// Indicates if the field CDRDBConn is null.
            /// </summary>
            [DataMember]
            public System.Boolean m_CDRDBConn_Is_Null;
            /// <summary>
            /// Value of the field HiddenCDRNumberDigits.
            /// </summary>
            [DataMember]
            public byte m_HiddenCDRNumberDigits;
            /// <summary>
            /// Indicates if the field HiddenCDRNumberDigits is null.
            /// </summary>
            [DataMember]
            public System.Boolean m_HiddenCDRNumberDigits_Is_Null;
            /// <summary>
            /// Value of the field RecEnabled.
            /// </summary>
            [DataMember]
            public bool m_RecEnabled;
            /// <summary>
            /// Indicates if the field RecEnabled is null.
            /// </summary>
            [DataMember]
            public System.Boolean m_RecEnabled_Is_Null;
            /// <summary>
            /// Value of the field RecFolder.
            /// </summary>
            [DataMember]
            public string m_RecFolder;
            /// <summary>
            /// Indicates if the field RecFolder is null.
            /// </summary>
            [DataMember]
            public System.Boolean m_RecFolder_Is_Null;
            /// <summary>
            /// Value of the field RecCodec.
            /// </summary>
            [DataMember]
            public byte m_RecCodec;
            /// <summary>
            /// Indicates if the field RecCodec is null.
            /// </summary>
            [DataMember]
            public System.Boolean m_RecCodec_Is_Null;
            /// <summary>
            /// Value of the field RecDTMFOn.
            /// </summary>
            [DataMember]
            public string m_RecDTMFOn;
            /// <summary>
            /// Indicates if the field RecDTMFOn is null.
            /// </summary>
            [DataMember]
            public System.Boolean m_RecDTMFOn_Is_Null;
            /// <summary>
            /// Value of the field RecDTMFOff.
            /// </summary>
            [DataMember]
            public string m_RecDTMFOff;
            /// <summary>
            /// Indicates if the field RecDTMFOff is null.
            /// </summary>
            [DataMember]
            public System.Boolean m_RecDTMFOff_Is_Null;
            /// <summary>
            /// Value of the field RecAll.
            /// </summary>
            [DataMember]
            public bool m_RecAll;
            /// <summary>
            /// Indicates if the field RecAll is null.
            /// </summary>
            [DataMember]
            public System.Boolean m_RecAll_Is_Null;
            /// <summary>
            /// Value of the field RecAutoNumbers.
            /// </summary>
            [DataMember]
            public string m_RecAutoNumbers;
            /// <summary>
            /// Indicates if the field RecAutoNumbers is null.
            /// </summary>
            [DataMember]
            public System.Boolean m_RecAutoNumbers_Is_Null;
            /// <summary>
            /// Value of the field RecDirections.
            /// </summary>
            [DataMember]
            public byte m_RecDirections;
            /// <summary>
            /// Indicates if the field RecDirections is null.
            /// </summary>
            [DataMember]
            public System.Boolean m_RecDirections_Is_Null;
            /// <summary>
            /// Value of the field DefaultConversationRecordingPath.
            /// </summary>
            [DataMember]
            public string m_DefaultConversationRecordingPath;
            /// <summary>
            /// Indicates if the field DefaultConversationRecordingPath is null.
            /// </summary>
            [DataMember]
            public System.Boolean m_DefaultConversationRecordingPath_Is_Null;
            /// <summary>
            /// Value of the field FTPPassword.
            /// </summary>
            [DataMember]
            public byte[] m_FTPPassword;
            /// <summary>
            /// Indicates if the field FTPPassword is null.
            /// </summary>
            [DataMember]
            public System.Boolean m_FTPPassword_Is_Null = true;
            /// <summary>
            /// Value of the field FirmwareUpdateEnabled.
            /// </summary>
            [DataMember]
            public bool m_FirmwareUpdateEnabled;
            /// <summary>
            /// Indicates if the field FirmwareUpdateEnabled is null.
            /// </summary>
            [DataMember]
            public System.Boolean m_FirmwareUpdateEnabled_Is_Null;
            /// <summary>
            /// Value of the field SMTPPassword.
            /// </summary>
            [DataMember]
            public byte[] m_SMTPPassword;
            /// <summary>
            /// Indicates if the field SMTPPassword is null.
            /// </summary>
            [DataMember]
            public System.Boolean m_SMTPPassword_Is_Null = true;
            /// <summary>
            /// Value of the field UseSMTPAuthentication.
            /// </summary>
            [DataMember]
            public bool m_UseSMTPAuthentication;
            /// <summary>
            /// Indicates if the field UseSMTPAuthentication is null.
            /// </summary>
            [DataMember]
            public System.Boolean m_UseSMTPAuthentication_Is_Null;
            /// <summary>
            /// Value of the field Smtp Port.
            /// </summary>
            [DataMember]
            public int m_SmtpPort = 25;
            /// <summary>
            /// Value of the field SmtpWithTls.
            /// </summary>
            [DataMember]
            public bool m_SmtpWithTls;
            /// <summary>
            /// Indicates if the field SmtpWithTls is null.
            /// </summary>
            [DataMember]
            public bool m_SmtpWithTls_Is_Null;
            /// <summary>
            /// Indicates if the field SmtpPort is null.
            /// </summary>
            [DataMember]
            public bool m_SmtpPort_Is_Null;

            // <summary>
            // Default constructor.
            // </summary>
            // <remarks>
            // Required for serialization support.
            // </remarks>
            public TServerPropertiesGeneralEntry()
            {
            }
            // <summary>
            // Construct an instance of this class from a data row.
            // </summary>
            public TServerPropertiesGeneralEntry(DataSetGlobalConfig.ServerPropertiesGeneralRow dataRow)
            {
                // Initialization from a row always uses forUpdate true, so the entry is bound to
                // its row.
                this.Init(dataRow, true);
            }
            // <summary>
            // Construct an instance of this class from a data row.
            // </summary>
            public TServerPropertiesGeneralEntry(DataSetGlobalConfig.ServerPropertiesGeneralRow dataRow, bool forUpdate)
            {
                // forUpdate false leaves the entry unbound with Guid.Empty, which UpdateDataSet
                // treats as an insert.
                this.Init(dataRow, forUpdate);
            }
            // <summary>
            // Initialize the instance from a data row.
            // </summary>
            public virtual void Init(DataSetGlobalConfig.ServerPropertiesGeneralRow dataRow)
            {
                // The one-argument Init always binds, the same as the one-argument constructor.
                this.Init(dataRow, true);
            }
            // <summary>
            // Initialize the instance from a data row.
            // </summary>
            public virtual void Init(DataSetGlobalConfig.ServerPropertiesGeneralRow dataRow, bool forUpdate)
            {
                // With forUpdate the row is registered in DataRowStore, so UpdateDataSet and Delete
                // find it again; without it the entry stays unbound and counts as new.
                this.m_DataRowId = forUpdate ? DataRowStore.Instance.Add(dataRow) : Guid.Empty;
                // EntryID, NumberRangeStart and NumberRangeEnd are read without an IsNull check,
                // and their _Is_Null flags are not set here. Those flags keep whatever value they
                // had before, which is false on a freshly constructed entry.
                this.m_EntryID = dataRow.EntryID;
                this.m_NumberRangeStart = dataRow.NumberRangeStart;
                this.m_NumberRangeEnd = dataRow.NumberRangeEnd;
                // Nullable columns follow one pattern: the flag is set first, and the value is
                // copied only when the column is not null. When the column is null the field keeps
                // its earlier value. For example, if Init runs again on an entry that held "a.wav"
                // and the row now holds null, the flag becomes true while the string still reads
                // "a.wav". Code should test the flag before trusting the value.
                this.m_DefaultVoiceMailFile_Is_Null = dataRow.IsDefaultVoiceMailFileNull();
                if ((dataRow.IsDefaultVoiceMailFileNull() == false))
                {
                    // This value is only reached when the typed getter is safe to call. In typed
                    // datasets, reading a DBNull column through its property throws, which is why
                    // the IsNull check comes first.
                    this.m_DefaultVoiceMailFile = dataRow.DefaultVoiceMailFile;
                }
                // The byte value is copied only for a non-null column; a null column leaves
                // m_VoiceMailRecCodec at its previous value, 0 on a fresh entry.
                this.m_VoiceMailRecCodec_Is_Null = dataRow.IsVoiceMailRecCodecNull();
                if ((dataRow.IsVoiceMailRecCodecNull() == false))
                {
                    this.m_VoiceMailRecCodec = dataRow.VoiceMailRecCodec;
                }
                // For example, a row with DefaultRedialListLen 20 gives a false flag and a field
                // of 20. A null column gives a true flag and leaves the int at 0 on a fresh entry.
                this.m_DefaultRedialListLen_Is_Null = dataRow.IsDefaultRedialListLenNull();
                if ((dataRow.IsDefaultRedialListLenNull() == false))
                {
                    this.m_DefaultRedialListLen = dataRow.DefaultRedialListLen;
                }
                // Same pattern as the redial length: the flag decides whether the int is
                // meaningful.
                this.m_DefaultPhoneCallListLen_Is_Null = dataRow.IsDefaultPhoneCallListLenNull();
                if ((dataRow.IsDefaultPhoneCallListLenNull() == false))
                {
                    this.m_DefaultPhoneCallListLen = dataRow.DefaultPhoneCallListLen;
                }
                // The rate id is a string column; when it is null the field stays null on a fresh
                // entry, and the flag is the reliable null marker.
                this.m_LCROwnProviderRateId_Is_Null = dataRow.IsLCROwnProviderRateIdNull();
                if ((dataRow.IsLCROwnProviderRateIdNull() == false))
                {
                    this.m_LCROwnProviderRateId = dataRow.LCROwnProviderRateId;
                }
                // LCREnabled is copied directly with no null test, and m_LCREnabled_Is_Null is
                // never set by Init, so it stays false on a fresh entry.
                this.m_LCREnabled = dataRow.LCREnabled;
                // The hold music file name is copied only for a non-null column; a null column
                // leaves m_HoldMusicFile at its previous value, and the flag tells which case
                // applies.
                this.m_HoldMusicFile_Is_Null = dataRow.IsHoldMusicFileNull();
                if ((dataRow.IsHoldMusicFileNull() == false))
                {
                    this.m_HoldMusicFile = dataRow.HoldMusicFile;
                }
                // LogCDRMode is copied unconditionally, as are LoginDeviceType and
                // HiddenCDRNumberDigits below. CreateDataRow and ExecuteChanges also handle these
                // columns as never null.
                this.m_LogCDRMode = dataRow.LogCDRMode;
                // Null-aware copy for the CDR folder; the flag keeps a null column apart from an
                // empty folder string.
                this.m_CDRFileFolder_Is_Null = dataRow.IsCDRFileFolderNull();
                if ((dataRow.IsCDRFileFolderNull() == false))
                {
                    this.m_CDRFileFolder = dataRow.CDRFileFolder;
                }
                // MaxCDRFileSize is an int, so the flag is the only way to tell a null column
                // apart from a stored 0.
                this.m_MaxCDRFileSize_Is_Null = dataRow.IsMaxCDRFileSizeNull();
                if ((dataRow.IsMaxCDRFileSizeNull() == false))
                {
                    this.m_MaxCDRFileSize = dataRow.MaxCDRFileSize;
                }
                // The skin file name is copied only for a non-null column; otherwise the field
                // keeps its previous value and the flag is set to true.
                this.m_DefaultSkinFileName_Is_Null = dataRow.IsDefaultSkinFileNameNull();
                if ((dataRow.IsDefaultSkinFileNameNull() == false))
                {
                    this.m_DefaultSkinFileName = dataRow.DefaultSkinFileName;
                }
                // The float value is copied only when present. A null column leaves 0 on a fresh
                // entry, and the flag keeps that 0 apart from a real charge of 0.
                this.m_ChargingUnitValue_Is_Null = dataRow.IsChargingUnitValueNull();
                if ((dataRow.IsChargingUnitValueNull() == false))
                {
                    this.m_ChargingUnitValue = dataRow.ChargingUnitValue;
                }
                // The currency string has its own flag, independent of ChargingUnitValue, so one
                // of the two can be null while the other is set.
                this.m_ChargingUnitCurrency_Is_Null = dataRow.IsChargingUnitCurrencyNull();
                if ((dataRow.IsChargingUnitCurrencyNull() == false))
                {
                    this.m_ChargingUnitCurrency = dataRow.ChargingUnitCurrency;
                }
                // Copied without a null test, like LCREnabled; its _Is_Null flag is never assigned
                // here.
                this.m_VoicemailRetrievalDefaultSSL = dataRow.VoicemailRetrievalDefaultSSL;
                // The int counter is meaningful only when its flag is false, since a null column
                // leaves the field at its previous value.
                this.m_LastCallId_Is_Null = dataRow.IsLastCallIdNull();
                if ((dataRow.IsLastCallIdNull() == false))
                {
                    this.m_LastCallId = dataRow.LastCallId;
                }
                // Same null-aware copy for the last CDR file id; a fresh entry keeps 0 when the
                // column is null.
                this.m_LastCDRFileId_Is_Null = dataRow.IsLastCDRFileIdNull();
                if ((dataRow.IsLastCDRFileIdNull() == false))
                {
                    this.m_LastCDRFileId = dataRow.LastCDRFileId;
                }
                // HoldmusicVolume is an Int16 column. The typed property returns a short, so it
                // fits the field without conversion.
                this.m_HoldmusicVolume_Is_Null = dataRow.IsHoldmusicVolumeNull();
                if ((dataRow.IsHoldmusicVolumeNull() == false))
                {
                    this.m_HoldmusicVolume = dataRow.HoldmusicVolume;
                }
                // LoginDeviceType is copied without an IsNull check; m_LoginDeviceType_Is_Null is
                // left as it was.
                this.m_LoginDeviceType = dataRow.LoginDeviceType;
                // The null-aware copy resumes here for the non-deliverable number string.
                this.m_NonDeliverableNumber_Is_Null = dataRow.IsNonDeliverableNumberNull();
                if ((dataRow.IsNonDeliverableNumberNull() == false))
                {
                    this.m_NonDeliverableNumber = dataRow.NonDeliverableNumber;
                }
                // The CDR connection string is copied only when the column holds a value.
                this.m_CDRDBConn_Is_Null = dataRow.IsCDRDBConnNull();
                if ((dataRow.IsCDRDBConnNull() == false))
                {
                    this.m_CDRDBConn = dataRow.CDRDBConn;
                }
                // HiddenCDRNumberDigits is copied directly as a byte, with no null check.
                this.m_HiddenCDRNumberDigits = dataRow.HiddenCDRNumberDigits;
                // The recording settings that follow each carry their own flag, so any subset of
                // them can be null on the row independently.
                this.m_RecEnabled_Is_Null = dataRow.IsRecEnabledNull();
                if ((dataRow.IsRecEnabledNull() == false))
                {
                    this.m_RecEnabled = dataRow.RecEnabled;
                }
                // The folder string is copied only when present; otherwise the previous value
                // stays and the flag is true.
                this.m_RecFolder_Is_Null = dataRow.IsRecFolderNull();
                if ((dataRow.IsRecFolderNull() == false))
                {
                    this.m_RecFolder = dataRow.RecFolder;
                }
                // The byte codec value has the same meaning caveat as VoiceMailRecCodec: 0 may
                // mean unset, so check the flag.
                this.m_RecCodec_Is_Null = dataRow.IsRecCodecNull();
                if ((dataRow.IsRecCodecNull() == false))
                {
                    this.m_RecCodec = dataRow.RecCodec;
                }
                // The DTMF strings for on and off are tracked separately, so one can be set while
                // the other is null.
                this.m_RecDTMFOn_Is_Null = dataRow.IsRecDTMFOnNull();
                if ((dataRow.IsRecDTMFOnNull() == false))
                {
                    this.m_RecDTMFOn = dataRow.RecDTMFOn;
                }
                this.m_RecDTMFOff_Is_Null = dataRow.IsRecDTMFOffNull();
                if ((dataRow.IsRecDTMFOffNull() == false))
                {
                    this.m_RecDTMFOff = dataRow.RecDTMFOff;
                }
                // The RecAll bool is nullable on the row, unlike LCREnabled, so the flag separates
                // null from false.
                this.m_RecAll_Is_Null = dataRow.IsRecAllNull();
                if ((dataRow.IsRecAllNull() == false))
                {
                    this.m_RecAll = dataRow.RecAll;
                }
                // The RecAutoNumbers string is copied only for a non-null column.
                this.m_RecAutoNumbers_Is_Null = dataRow.IsRecAutoNumbersNull();
                if ((dataRow.IsRecAutoNumbersNull() == false))
                {
                    this.m_RecAutoNumbers = dataRow.RecAutoNumbers;
                }
                // The byte direction value is copied only when present; the flag marks null.
                this.m_RecDirections_Is_Null = dataRow.IsRecDirectionsNull();
                if ((dataRow.IsRecDirectionsNull() == false))
                {
                    this.m_RecDirections = dataRow.RecDirections;
                }
                // This is the last column Init reads. Any field not assigned in this method keeps
                // its initializer or its earlier value.
                this.m_DefaultConversationRecordingPath_Is_Null = dataRow.IsDefaultConversationRecordingPathNull();
                if ((dataRow.IsDefaultConversationRecordingPathNull() == false))
                {
                    this.m_DefaultConversationRecordingPath = dataRow.DefaultConversationRecordingPath;
                }
            }
            // <summary>
            // Create and initialize a new data row in a typed data table.
            // </summary>
            public virtual DataSetGlobalConfig.ServerPropertiesGeneralRow CreateDataRow(DataSetGlobalConfig.ServerPropertiesGeneralDataTable dataTable)
            {
                // NewServerPropertiesGeneralRow returns a row that is not yet part of the table,
                // so none of the assignments below changes the table's row count. Any column not
                // written below keeps the table's default value.
                DataSetGlobalConfig.ServerPropertiesGeneralRow dataRow = dataTable.NewServerPropertiesGeneralRow();
                // The range strings are written as they are, with no flag check, which mirrors how
                // Init reads them.
                dataRow.NumberRangeStart = this.m_NumberRangeStart;
                dataRow.NumberRangeEnd = this.m_NumberRangeEnd;
                // Each nullable column is either set to DBNull through its SetXNull method or
                // given the field value, so the flag alone decides. For example, a true flag
                // writes null even if m_DefaultVoiceMailFile holds text.
                if ((this.m_DefaultVoiceMailFile_Is_Null == true))
                {
                    dataRow.SetDefaultVoiceMailFileNull();
                }
                else
                {
                    dataRow.DefaultVoiceMailFile = this.m_DefaultVoiceMailFile;
                }
                // Null-or-value choice for the codec byte, decided by m_VoiceMailRecCodec_Is_Null.
                if ((this.m_VoiceMailRecCodec_Is_Null == true))
                {
                    dataRow.SetVoiceMailRecCodecNull();
                }
                else
                {
                    dataRow.VoiceMailRecCodec = this.m_VoiceMailRecCodec;
                }
                // For example, a false flag with a field value of 20 stores 20, while a true flag
                // stores DBNull regardless of the int.
                if ((this.m_DefaultRedialListLen_Is_Null == true))
                {
                    dataRow.SetDefaultRedialListLenNull();
                }
                else
                {
                    dataRow.DefaultRedialListLen = this.m_DefaultRedialListLen;
                }
                if ((this.m_DefaultPhoneCallListLen_Is_Null == true))
                {
                    dataRow.SetDefaultPhoneCallListLenNull();
                }
                else
                {
                    dataRow.DefaultPhoneCallListLen = this.m_DefaultPhoneCallListLen;
                }
                if ((this.m_LCROwnProviderRateId_Is_Null == true))
                {
                    dataRow.SetLCROwnProviderRateIdNull();
                }
                else
                {
                    dataRow.LCROwnProviderRateId = this.m_LCROwnProviderRateId;
                }
                // LCREnabled is always written from the field, since there is no flag for it in
                // this path.
                dataRow.LCREnabled = this.m_LCREnabled;
                if ((this.m_HoldMusicFile_Is_Null == true))
                {
                    dataRow.SetHoldMusicFileNull();
                }
                else
                {
                    dataRow.HoldMusicFile = this.m_HoldMusicFile;
                }
                // LogCDRMode is written directly, the same as in Init.
                dataRow.LogCDRMode = this.m_LogCDRMode;
                if ((this.m_CDRFileFolder_Is_Null == true))
                {
                    dataRow.SetCDRFileFolderNull();
                }
                else
                {
                    dataRow.CDRFileFolder = this.m_CDRFileFolder;
                }
                if ((this.m_MaxCDRFileSize_Is_Null == true))
                {
                    dataRow.SetMaxCDRFileSizeNull();
                }
                else
                {
                    dataRow.MaxCDRFileSize = this.m_MaxCDRFileSize;
                }
                if ((this.m_DefaultSkinFileName_Is_Null == true))
                {
                    dataRow.SetDefaultSkinFileNameNull();
                }
                else
                {
                    dataRow.DefaultSkinFileName = this.m_DefaultSkinFileName;
                }
                // The float is written only when its flag is false; otherwise the column becomes
                // DBNull.
                if ((this.m_ChargingUnitValue_Is_Null == true))
                {
                    dataRow.SetChargingUnitValueNull();
                }
                else
                {
                    dataRow.ChargingUnitValue = this.m_ChargingUnitValue;
                }
                if ((this.m_ChargingUnitCurrency_Is_Null == true))
                {
                    dataRow.SetChargingUnitCurrencyNull();
                }
                else
                {
                    dataRow.ChargingUnitCurrency = this.m_ChargingUnitCurrency;
                }
                // Written unconditionally, like the other columns that are treated as non-null.
                dataRow.VoicemailRetrievalDefaultSSL = this.m_VoicemailRetrievalDefaultSSL;
                if ((this.m_LastCallId_Is_Null == true))
                {
                    dataRow.SetLastCallIdNull();
                }
                else
                {
                    dataRow.LastCallId = this.m_LastCallId;
                }
                if ((this.m_LastCDRFileId_Is_Null == true))
                {
                    dataRow.SetLastCDRFileIdNull();
                }
                else
                {
                    dataRow.LastCDRFileId = this.m_LastCDRFileId;
                }
                if ((this.m_HoldmusicVolume_Is_Null == true))
                {
                    dataRow.SetHoldmusicVolumeNull();
                }
                else
                {
                    dataRow.HoldmusicVolume = this.m_HoldmusicVolume;
                }
                // LoginDeviceType is written directly from the field.
                dataRow.LoginDeviceType = this.m_LoginDeviceType;
                if ((this.m_NonDeliverableNumber_Is_Null == true))
                {
                    dataRow.SetNonDeliverableNumberNull();
                }
                else
                {
                    dataRow.NonDeliverableNumber = this.m_NonDeliverableNumber;
                }
                if ((this.m_CDRDBConn_Is_Null == true))
                {
                    dataRow.SetCDRDBConnNull();
                }
                else
                {
                    dataRow.CDRDBConn = this.m_CDRDBConn;
                }
                // HiddenCDRNumberDigits is written directly from the field, with no flag involved.
                dataRow.HiddenCDRNumberDigits = this.m_HiddenCDRNumberDigits;
                // The recording block applies the same flag rule to each of its columns on its
                // own.
                if ((this.m_RecEnabled_Is_Null == true))
                {
                    dataRow.SetRecEnabledNull();
                }
                else
                {
                    dataRow.RecEnabled = this.m_RecEnabled;
                }
                if ((this.m_RecFolder_Is_Null == true))
                {
                    dataRow.SetRecFolderNull();
                }
                else
                {
                    dataRow.RecFolder = this.m_RecFolder;
                }
                if ((this.m_RecCodec_Is_Null == true))
                {
                    dataRow.SetRecCodecNull();
                }
                else
                {
                    dataRow.RecCodec = this.m_RecCodec;
                }
                if ((this.m_RecDTMFOn_Is_Null == true))
                {
                    dataRow.SetRecDTMFOnNull();
                }
                else
                {
                    dataRow.RecDTMFOn = this.m_RecDTMFOn;
                }
                if ((this.m_RecDTMFOff_Is_Null == true))
                {
                    dataRow.SetRecDTMFOffNull();
                }
                else
                {
                    dataRow.RecDTMFOff = this.m_RecDTMFOff;
                }
                if ((this.m_RecAll_Is_Null == true))
                {
                    dataRow.SetRecAllNull();
                }
                else
                {
                    dataRow.RecAll = this.m_RecAll;
                }
                if ((this.m_RecAutoNumbers_Is_Null == true))
                {
                    dataRow.SetRecAutoNumbersNull();
                }
                else
                {
                    dataRow.RecAutoNumbers = this.m_RecAutoNumbers;
                }
                if ((this.m_RecDirections_Is_Null == true))
                {
                    dataRow.SetRecDirectionsNull();
                }
                else
                {
                    dataRow.RecDirections = this.m_RecDirections;
                }
                // This is the final nullable column; after it every column this method handles has
                // been set.
                if ((this.m_DefaultConversationRecordingPath_Is_Null == true))
                {
                    dataRow.SetDefaultConversationRecordingPathNull();
                }
                else
                {
                    dataRow.DefaultConversationRecordingPath = this.m_DefaultConversationRecordingPath;
                }
                // The returned row is still detached from the table. AddToDataSet adds it, while
                // GetUnboundDataRow hands it back without adding it.
                return dataRow;
            }
            // <summary>
            // Execute changes in this instance to a bound data row.
            // </summary>
            internal virtual void ExecuteChanges(ref DataSetGlobalConfig.ServerPropertiesGeneralRow dataRow)
            {
                // The one-argument form passes SetNull true, so a true flag on the entry clears
                // the matching column on the row. GetBoundDataRow uses this form.
                this.ExecuteChanges(ref dataRow, true);
            }
            // <summary>
            // Execute changes in this instance to a bound data row.
            // </summary>
            internal virtual void ExecuteChanges(ref DataSetGlobalConfig.ServerPropertiesGeneralRow dataRow, bool SetNull)
            {
                DataSetGlobalConfig dataSet = ((DataSetGlobalConfig)(dataRow.Table.DataSet));
                // All column writes share one try block, so an exception from any assignment
                // reaches the catch, which reverts the row.
                try
                {
                    // Assigns only when the values differ, so an unchanged entry assigns none of
                    // the columns it compares. String.Equals is an exact, case-sensitive
                    // comparison, so "100" and "0100" count as different.
                    if ((this.m_NumberRangeStart.Equals(dataRow.NumberRangeStart) == false))
                    {
                        dataRow.NumberRangeStart = this.m_NumberRangeStart;
                    }
                    if ((this.m_NumberRangeEnd.Equals(dataRow.NumberRangeEnd) == false))
                    {
                        dataRow.NumberRangeEnd = this.m_NumberRangeEnd;
                    }
                    // Nullable columns take a three-way decision. If the entry has a value, it
                    // writes when the row is null or holds a different value. If the entry is null
                    // and the row is not, it clears the row only when SetNull is true. If both are
                    // null, nothing happens.
                    if ((this.m_DefaultVoiceMailFile_Is_Null == false))
                    {
                        // The IsNull test comes first and || short-circuits, so the typed getter,
                        // which throws on DBNull, is never read for a null column.
                        if (((dataRow.IsDefaultVoiceMailFileNull() == true) 
                                    || (this.m_DefaultVoiceMailFile.Equals(dataRow.DefaultVoiceMailFile) == false)))
                        {
                            dataRow.DefaultVoiceMailFile = this.m_DefaultVoiceMailFile;
                        }
                    }
                    else
                    {
                        // For example, with the flag true and the row holding "a.wav", SetNull
                        // true clears the column, while SetNull false keeps "a.wav". In this way
                        // SetNull false lets a null on the entry mean "leave unchanged".
                        if ((dataRow.IsDefaultVoiceMailFileNull() == false))
                        {
                            // This is the only place where SetNull matters; non-null entry values
                            // are always written when they differ.
                            if ((SetNull == true))
                            {
                                dataRow.SetDefaultVoiceMailFileNull();
                            }
                        }
                    }
                    // The same rule applies to the codec byte. byte.Equals compares values, so 3
                    // against 3 writes nothing.
                    if ((this.m_VoiceMailRecCodec_Is_Null == false))
                    {
                        if (((dataRow.IsVoiceMailRecCodecNull() == true) 
                                    || (this.m_VoiceMailRecCodec.Equals(dataRow.VoiceMailRecCodec) == false)))
                        {
                            dataRow.VoiceMailRecCodec = this.m_VoiceMailRecCodec;
                        }
                    }
                    else
                    {
                        if ((dataRow.IsVoiceMailRecCodecNull() == false))
                        {
                            if ((SetNull == true))
                            {
                                dataRow.SetVoiceMailRecCodecNull();
                            }
                        }
                    }
                    // For example, with the flag false, a field of 20 and a row value of 10, the
                    // row becomes 20. If the row column is null, it also becomes 20 without its
                    // value being read.
                    if ((this.m_DefaultRedialListLen_Is_Null == false))
                    {
                        if (((dataRow.IsDefaultRedialListLenNull() == true) 
                                    || (this.m_DefaultRedialListLen.Equals(dataRow.DefaultRedialListLen) == false)))
                        {
                            dataRow.DefaultRedialListLen = this.m_DefaultRedialListLen;
                        }
                    }
                    else
                    {
                        if ((dataRow.IsDefaultRedialListLenNull() == false))
                        {
                            if ((SetNull == true))
                            {
                                dataRow.SetDefaultRedialListLenNull();
                            }
                        }
                    }
                    // Same three-way rule for the phone call list length.
                    if ((this.m_DefaultPhoneCallListLen_Is_Null == false))
                    {
                        if (((dataRow.IsDefaultPhoneCallListLenNull() == true) 
                                    || (this.m_DefaultPhoneCallListLen.Equals(dataRow.DefaultPhoneCallListLen) == false)))
                        {
                            dataRow.DefaultPhoneCallListLen = this.m_DefaultPhoneCallListLen;
                        }
                    }
                    else
                    {
                        if ((dataRow.IsDefaultPhoneCallListLenNull() == false))
                        {
                            if ((SetNull == true))
                            {
                                dataRow.SetDefaultPhoneCallListLenNull();
                            }
                        }
                    }
                    // Same three-way rule for the rate id string.
                    if ((this.m_LCROwnProviderRateId_Is_Null == false))
                    {
                        if (((dataRow.IsLCROwnProviderRateIdNull() == true) 
                                    || (this.m_LCROwnProviderRateId.Equals(dataRow.LCROwnProviderRateId) == false)))
                        {
                            dataRow.LCROwnProviderRateId = this.m_LCROwnProviderRateId;
                        }
                    }
                    else
                    {
                        if ((dataRow.IsLCROwnProviderRateIdNull() == false))
                        {
                            if ((SetNull == true))
                            {
                                dataRow.SetLCROwnProviderRateIdNull();
                            }
                        }
                    }
                    // LCREnabled is compared and written directly; an entry has no way to request
                    // null for it.
                    if ((this.m_LCREnabled.Equals(dataRow.LCREnabled) == false))
                    {
                        dataRow.LCREnabled = this.m_LCREnabled;
                    }
                    // Same three-way rule for the hold music file.
                    if ((this.m_HoldMusicFile_Is_Null == false))
                    {
                        if (((dataRow.IsHoldMusicFileNull() == true) 
                                    || (this.m_HoldMusicFile.Equals(dataRow.HoldMusicFile) == false)))
                        {
                            dataRow.HoldMusicFile = this.m_HoldMusicFile;
                        }
                    }
                    else
                    {
                        if ((dataRow.IsHoldMusicFileNull() == false))
                        {
                            if ((SetNull == true))
                            {
                                dataRow.SetHoldMusicFileNull();
                            }
                        }
                    }
                    // The LogCDRMode byte is compared by value and written only on change.
                    if ((this.m_LogCDRMode.Equals(dataRow.LogCDRMode) == false))
                    {
                        dataRow.LogCDRMode = this.m_LogCDRMode;
                    }
                    // Same three-way rule for the CDR folder.
                    if ((this.m_CDRFileFolder_Is_Null == false))
                    {
                        if (((dataRow.IsCDRFileFolderNull() == true) 
                                    || (this.m_CDRFileFolder.Equals(dataRow.CDRFileFolder) == false)))
                        {
                            dataRow.CDRFileFolder = this.m_CDRFileFolder;
                        }
                    }
                    else
                    {
                        if ((dataRow.IsCDRFileFolderNull() == false))
                        {
                            if ((SetNull == true))
                            {
                                dataRow.SetCDRFileFolderNull();
                            }
                        }
                    }
                    // Same rule for the maximum CDR file size; a null row column counts as
                    // different from any value.
                    if ((this.m_MaxCDRFileSize_Is_Null == false))
                    {
                        if (((dataRow.IsMaxCDRFileSizeNull() == true) 
                                    || (this.m_MaxCDRFileSize.Equals(dataRow.MaxCDRFileSize) == false)))
                        {
                            dataRow.MaxCDRFileSize = this.m_MaxCDRFileSize;
                        }
                    }
                    else
                    {
                        if ((dataRow.IsMaxCDRFileSizeNull() == false))
                        {
                            if ((SetNull == true))
                            {
                                dataRow.SetMaxCDRFileSizeNull();
                            }
                        }
                    }
                    // Same three-way rule for the skin file name.
                    if ((this.m_DefaultSkinFileName_Is_Null == false))
                    {
                        if (((dataRow.IsDefaultSkinFileNameNull() == true) 
                                    || (this.m_DefaultSkinFileName.Equals(dataRow.DefaultSkinFileName) == false)))
                        {
                            dataRow.DefaultSkinFileName = this.m_DefaultSkinFileName;
                        }
                    }
                    else
                    {
                        if ((dataRow.IsDefaultSkinFileNameNull() == false))
                        {
                            if ((SetNull == true))
                            {
                                dataRow.SetDefaultSkinFileNameNull();
                            }
                        }
                    }
                    // float.Equals compares exact values, so 0.5f against 0.5f writes nothing. Any
                    // difference in the last bit counts as a change.
                    if ((this.m_ChargingUnitValue_Is_Null == false))
                    {
                        if (((dataRow.IsChargingUnitValueNull() == true) 
                                    || (this.m_ChargingUnitValue.Equals(dataRow.ChargingUnitValue) == false)))
                        {
                            dataRow.ChargingUnitValue = this.m_ChargingUnitValue;
                        }
                    }
                    else
                    {
                        if ((dataRow.IsChargingUnitValueNull() == false))
                        {
                            if ((SetNull == true))
                            {
                                dataRow.SetChargingUnitValueNull();
                            }
                        }
                    }
                    // The currency is handled independently of the charging value above, so one
                    // can change or be cleared without touching the other.
                    if ((this.m_ChargingUnitCurrency_Is_Null == false))
                    {
                        if (((dataRow.IsChargingUnitCurrencyNull() == true) 
                                    || (this.m_ChargingUnitCurrency.Equals(dataRow.ChargingUnitCurrency) == false)))
                        {
                            dataRow.ChargingUnitCurrency = this.m_ChargingUnitCurrency;
                        }
                    }
                    else
                    {
                        if ((dataRow.IsChargingUnitCurrencyNull() == false))
                        {
                            if ((SetNull == true))
                            {
                                dataRow.SetChargingUnitCurrencyNull();
                            }
                        }
                    }
                    // Compared directly like LCREnabled, with no null path.
                    if ((this.m_VoicemailRetrievalDefaultSSL.Equals(dataRow.VoicemailRetrievalDefaultSSL) == false))
                    {
                        dataRow.VoicemailRetrievalDefaultSSL = this.m_VoicemailRetrievalDefaultSSL;
                    }
                    // Same three-way rule for the last call id.
                    if ((this.m_LastCallId_Is_Null == false))
                    {
                        if (((dataRow.IsLastCallIdNull() == true) 
                                    || (this.m_LastCallId.Equals(dataRow.LastCallId) == false)))
                        {
                            dataRow.LastCallId = this.m_LastCallId;
                        }
                    }
                    else
                    {
                        if ((dataRow.IsLastCallIdNull() == false))
                        {
                            if ((SetNull == true))
                            {
                                dataRow.SetLastCallIdNull();
                            }
                        }
                    }
                    // Same three-way rule for the last CDR file id.
                    if ((this.m_LastCDRFileId_Is_Null == false))
                    {
                        if (((dataRow.IsLastCDRFileIdNull() == true) 
                                    || (this.m_LastCDRFileId.Equals(dataRow.LastCDRFileId) == false)))
                        {
                            dataRow.LastCDRFileId = this.m_LastCDRFileId;
                        }
                    }
                    else
                    {
                        if ((dataRow.IsLastCDRFileIdNull() == false))
                        {
                            if ((SetNull == true))
                            {
                                dataRow.SetLastCDRFileIdNull();
                            }
                        }
                    }
                    // The Int16 volume is compared by value. For example, 50 against 50 writes
                    // nothing, and 50 against 40 writes 50.
                    if ((this.m_HoldmusicVolume_Is_Null == false))
                    {
                        if (((dataRow.IsHoldmusicVolumeNull() == true) 
                                    || (this.m_HoldmusicVolume.Equals(dataRow.HoldmusicVolume) == false)))
                        {
                            dataRow.HoldmusicVolume = this.m_HoldmusicVolume;
                        }
                    }
                    else
                    {
                        if ((dataRow.IsHoldmusicVolumeNull() == false))
                        {
                            if ((SetNull == true))
                            {
                                dataRow.SetHoldmusicVolumeNull();
                            }
                        }
                    }
                    // LoginDeviceType is compared and written directly.
                    if ((this.m_LoginDeviceType.Equals(dataRow.LoginDeviceType) == false))
                    {
                        dataRow.LoginDeviceType = this.m_LoginDeviceType;
                    }
                    // Same three-way rule for the non-deliverable number.
                    if ((this.m_NonDeliverableNumber_Is_Null == false))
                    {
                        if (((dataRow.IsNonDeliverableNumberNull() == true) 
                                    || (this.m_NonDeliverableNumber.Equals(dataRow.NonDeliverableNumber) == false)))
                        {
                            dataRow.NonDeliverableNumber = this.m_NonDeliverableNumber;
                        }
                    }
                    else
                    {
                        if ((dataRow.IsNonDeliverableNumberNull() == false))
                        {
                            if ((SetNull == true))
                            {
                                dataRow.SetNonDeliverableNumberNull();
                            }
                        }
                    }
                    // Same three-way rule for the CDR connection string.
                    if ((this.m_CDRDBConn_Is_Null == false))
                    {
                        if (((dataRow.IsCDRDBConnNull() == true) 
                                    || (this.m_CDRDBConn.Equals(dataRow.CDRDBConn) == false)))
                        {
                            dataRow.CDRDBConn = this.m_CDRDBConn;
                        }
                    }
                    else
                    {
                        if ((dataRow.IsCDRDBConnNull() == false))
                        {
                            if ((SetNull == true))
                            {
                                dataRow.SetCDRDBConnNull();
                            }
                        }
                    }
                    // HiddenCDRNumberDigits is compared and written directly.
                    if ((this.m_HiddenCDRNumberDigits.Equals(dataRow.HiddenCDRNumberDigits) == false))
                    {
                        dataRow.HiddenCDRNumberDigits = this.m_HiddenCDRNumberDigits;
                    }
                    // Same three-way rule for RecEnabled; here a null entry value can clear the
                    // row when SetNull is true.
                    if ((this.m_RecEnabled_Is_Null == false))
                    {
                        if (((dataRow.IsRecEnabledNull() == true) 
                                    || (this.m_RecEnabled.Equals(dataRow.RecEnabled) == false)))
                        {
                            dataRow.RecEnabled = this.m_RecEnabled;
                        }
                    }
                    else
                    {
                        if ((dataRow.IsRecEnabledNull() == false))
                        {
                            if ((SetNull == true))
                            {
                                dataRow.SetRecEnabledNull();
                            }
                        }
                    }
                    // Same three-way rule for the recording folder.
                    if ((this.m_RecFolder_Is_Null == false))
                    {
                        if (((dataRow.IsRecFolderNull() == true) 
                                    || (this.m_RecFolder.Equals(dataRow.RecFolder) == false)))
                        {
                            dataRow.RecFolder = this.m_RecFolder;
                        }
                    }
                    else
                    {
                        if ((dataRow.IsRecFolderNull() == false))
                        {
                            if ((SetNull == true))
                            {
                                dataRow.SetRecFolderNull();
                            }
                        }
                    }
                    // Same three-way rule for the recording codec byte.
                    if ((this.m_RecCodec_Is_Null == false))
                    {
                        if (((dataRow.IsRecCodecNull() == true) 
                                    || (this.m_RecCodec.Equals(dataRow.RecCodec) == false)))
                        {
                            dataRow.RecCodec = this.m_RecCodec;
                        }
                    }
                    else
                    {
                        if ((dataRow.IsRecCodecNull() == false))
                        {
                            if ((SetNull == true))
                            {
                                dataRow.SetRecCodecNull();
                            }
                        }
                    }
                    // Same three-way rule for the DTMF on string.
                    if ((this.m_RecDTMFOn_Is_Null == false))
                    {
                        if (((dataRow.IsRecDTMFOnNull() == true) 
                                    || (this.m_RecDTMFOn.Equals(dataRow.RecDTMFOn) == false)))
                        {
                            dataRow.RecDTMFOn = this.m_RecDTMFOn;
                        }
                    }
                    else
                    {
                        if ((dataRow.IsRecDTMFOnNull() == false))
                        {
                            if ((SetNull == true))
                            {
                                dataRow.SetRecDTMFOnNull();
                            }
                        }
                    }
                    // Same three-way rule for the DTMF off string.
                    if ((this.m_RecDTMFOff_Is_Null == false))
                    {
                        if (((dataRow.IsRecDTMFOffNull() == true) 
                                    || (this.m_RecDTMFOff.Equals(dataRow.RecDTMFOff) == false)))
                        {
                            dataRow.RecDTMFOff = this.m_RecDTMFOff;
                        }
                    }
                    else
                    {
                        if ((dataRow.IsRecDTMFOffNull() == false))
                        {
                            if ((SetNull == true))
                            {
                                dataRow.SetRecDTMFOffNull();
                            }
                        }
                    }
                    // Same three-way rule for the RecAll flag.
                    if ((this.m_RecAll_Is_Null == false))
                    {
                        if (((dataRow.IsRecAllNull() == true) 
                                    || (this.m_RecAll.Equals(dataRow.RecAll) == false)))
                        {
                            dataRow.RecAll = this.m_RecAll;
                        }
                    }
                    else
                    {
                        if ((dataRow.IsRecAllNull() == false))
                        {
                            if ((SetNull == true))
                            {
                                dataRow.SetRecAllNull();
                            }
                        }
                    }
                    // Same three-way rule for the auto numbers string.
                    if ((this.m_RecAutoNumbers_Is_Null == false))
                    {
                        if (((dataRow.IsRecAutoNumbersNull() == true) 
                                    || (this.m_RecAutoNumbers.Equals(dataRow.RecAutoNumbers) == false)))
                        {
                            dataRow.RecAutoNumbers = this.m_RecAutoNumbers;
                        }
                    }
                    else
                    {
                        if ((dataRow.IsRecAutoNumbersNull() == false))
                        {
                            if ((SetNull == true))
                            {
                                dataRow.SetRecAutoNumbersNull();
                            }
                        }
                    }
                    // Same three-way rule for the directions byte.
                    if ((this.m_RecDirections_Is_Null == false))
                    {
                        if (((dataRow.IsRecDirectionsNull() == true) 
                                    || (this.m_RecDirections.Equals(dataRow.RecDirections) == false)))
                        {
                            dataRow.RecDirections = this.m_RecDirections;
                        }
                    }
                    else
                    {
                        if ((dataRow.IsRecDirectionsNull() == false))
                        {
                            if ((SetNull == true))
                            {
                                dataRow.SetRecDirectionsNull();
                            }
                        }
                    }
                    // This is the last column ExecuteChanges handles. Columns it does not compare
                    // keep whatever the row already holds.
                    if ((this.m_DefaultConversationRecordingPath_Is_Null == false))
                    {
                        if (((dataRow.IsDefaultConversationRecordingPathNull() == true) 
                                    || (this.m_DefaultConversationRecordingPath.Equals(dataRow.DefaultConversationRecordingPath) == false)))
                        {
                            dataRow.DefaultConversationRecordingPath = this.m_DefaultConversationRecordingPath;
                        }
                    }
                    else
                    {
                        if ((dataRow.IsDefaultConversationRecordingPathNull() == false))
                        {
                            if ((SetNull == true))
                            {
                                dataRow.SetDefaultConversationRecordingPathNull();
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // restore back changes
                    if ((dataRow != null))
                    {
                        // DataRow.RejectChanges returns the row to its last accepted values. That
                        // drops every pending edit on the row, including edits made before this
                        // call, not only the assignments that ran above. On a row in the Added
                        // state it removes the row from its table, and a later GetBoundDataRow for
                        // this entry then sees a detached row.
                        dataRow.RejectChanges();
                    }
                    // A bare throw rethrows the original exception with its stack trace, so
                    // callers such as UpdateDataSet see the real cause after the row has been
                    // reverted.
                    throw;
                }
            }
            // <summary>
            // Update and return a bound data row.
            // </summary>
            public virtual DataSetGlobalConfig.ServerPropertiesGeneralRow GetBoundDataRow()
            {
                // Passes applyChanges true, so fetching a bound row also writes the entry's
                // current fields into it. UpdateDataSet relies on this to perform updates.
                return this.GetBoundDataRow(true);
            }
            // <summary>
            // Return a bound data row.
            // </summary>
            public virtual DataSetGlobalConfig.ServerPropertiesGeneralRow GetBoundDataRow(bool applyChanges)
            {
                // The row is resolved through DataRowStore by this entry's Guid and cast back to
                // the typed row. An entry is expected to be bound; Guid.Empty carries no
                // registered row.
                DataSetGlobalConfig.ServerPropertiesGeneralRow dataRow = ((DataSetGlobalConfig.ServerPropertiesGeneralRow)(DataRowStore.Instance[this.m_DataRowId].dataRow));
                // A detached row is no longer in any table, for example after it was removed or
                // after RejectChanges dropped an added row. Using it would write into nothing, so
                // the entry is reported as invalid instead.
                if ((dataRow.RowState == DataRowState.Detached))
                {
                    throw new SDBConcurrencyException("TServerPropertiesGeneralEntry is no longer valid.", false);
                }
                // A row marked Deleted rejects writes to its current values in ADO.NET, so changes
                // are applied only to live rows. A deleted row is still returned, which lets
                // Delete and callers see it.
                if (((applyChanges 
                            && (dataRow.RowState != DataRowState.Deleted))))
                {
                    // Uses the SetNull true overload, so null flags on the entry clear the
                    // matching columns.
                    this.ExecuteChanges(ref dataRow);
                }
                return dataRow;
            }
            // <summary>
            // Return the bound dataset.
            // </summary>
            public virtual DataSetGlobalConfig GetBoundDataSet()
            {
                try
                {
                    // Goes from the stored row through its table to the owning dataset, without
                    // applying any changes.
                    return ((DataSetGlobalConfig)(DataRowStore.Instance[this.m_DataRowId].dataRow.Table.DataSet));
                }
                catch (Exception)
                {
                    // Any failure on the way to the dataset is reported as the same concurrency
                    // exception that GetBoundDataRow uses for a detached row. Examples are an
                    // unknown Guid or a row with no table or dataset.
                    throw new SDBConcurrencyException("TServerPropertiesGeneralEntry is no longer valid.", false);
                }
            }
            // <summary>
            // Return an unbound data row.
            // </summary>
            public virtual DataSetGlobalConfig.ServerPropertiesGeneralRow GetUnboundDataRow()
            {
                // A fresh, empty dataset gives CreateDataRow a table with the right schema, so the
                // caller's dataset and DataRowStore are never touched.
                DataSetGlobalConfig dataSet = new DataSetGlobalConfig();
                // The row is created but not added to the temporary table, so it is returned
                // detached and reflects only this entry's fields.
                return this.CreateDataRow(dataSet.ServerPropertiesGeneral);
            }
            // <summary>
            // Return a new data row that is added to the specified typed dataset.
            // </summary>
            public virtual DataSetGlobalConfig.ServerPropertiesGeneralRow AddToDataSet(ref DataSetGlobalConfig dataSet)
            {
                // CreateDataRow fills the new row from the fields, using each _Is_Null flag to
                // decide between DBNull and the value.
                DataSetGlobalConfig.ServerPropertiesGeneralRow dataRow = this.CreateDataRow(dataSet.ServerPropertiesGeneral);
                // Adding puts the row into the caller's table in the Added state. It is not
                // registered with DataRowStore, and m_DataRowId keeps its current value.
                dataSet.ServerPropertiesGeneral.AddServerPropertiesGeneralRow(dataRow);
                // The row is returned so the caller can inspect or bind it after the insert.
                return dataRow;
            }
            public virtual void Delete()
            {
                // GetBoundDataRow() first writes the entry's current fields into the row, then
                // DataRow.Delete marks the row Deleted. A row that was only Added and never
                // accepted is removed from its table outright.
                this.GetBoundDataRow().Delete();
            }
            /// <summary>
            /// Has an empty body here, so calls from the enumeration's SetForeignKey do nothing for
            /// this table unless a subclass overrides it.
            /// </summary>
            public virtual void SetForeignKey()
            {
            }
        }
    }
}
