/*
 * Converts rows of the GlobalConfig table in a typed DataSetGlobalConfig into serializable
 * data-contract objects, and writes edited objects back into rows. TGlobalConfigEnum wraps a set
 * of rows as an array of TGlobalConfigEntry. Each entry copies every column into a public field,
 * and nullable columns also get an _Is_Null flag. An entry built for update registers its source
 * row in DataRowStore.Instance and keeps the returned Guid; GetBoundDataRow later uses that Guid
 * to find the live row, and ExecuteChanges pushes the field values into it. Entries with an empty
 * Guid count as new and become fresh rows through CreateDataRow and AddToDataSet. UpdateDataSet on
 * the enum runs inserts and updates first, then deletions.
 */
using System;
using System.Data;
using SWConfigDataLib;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;


namespace RenviLix.Transport.GlobalConfig
{


/// <summary>
/// Data-contract container for a batch of global-config entries. Each row-based constructor adds
/// one entry per row to objectList, copies the list into the serialized GlobalConfigEntries array
/// and sets GlobalConfigDeletedEntries to an empty array. A caller that wants rows removed must put
/// bound entries into that array before calling UpdateDataSet. The parameterless constructor leaves
/// both arrays null, so UpdateDataSet, Delete and SetForeignKey throw NullReferenceException until
/// deserialization or the caller assigns them.
/// </summary>
[System.Runtime.Serialization.DataContractAttribute]
public class TGlobalConfigEnum:TEnum
{       
    /// <summary>
    /// Used by serializers and by callers that fill the arrays themselves; no field is initialized
    /// here.
    /// </summary>
    public TGlobalConfigEnum()
    {

        

    }
    /// <summary>
    /// Binds every row for update, so each entry registers its row in DataRowStore.Instance and can
    /// later change or delete it.
    /// </summary>
    public TGlobalConfigEnum(DataSetGlobalConfig dataSet):this(dataSet, true)
    {
    }

    /// <summary>
    /// forUpdate chooses between entries that remember their source row (true) and snapshots whose
    /// m_DataRowId is Guid.Empty (false). With false, a later UpdateDataSet treats every entry as
    /// new and appends copies of the rows instead of updating them.
    /// </summary>
    public TGlobalConfigEnum(DataSetGlobalConfig dataSet, bool forUpdate)
    {
        int i=0;
  
        

        // Walks the table in its own row order. Rows marked Deleted are still in Rows until
        // changes are accepted, and reading their values in Init throws
        // DeletedRowInaccessibleException.
        for(i=0;i<dataSet.GlobalConfig.Rows.Count;i++)
        {
          // The cast to the typed row succeeds because every row of the GlobalConfig table is
          // created as a GlobalConfigRow.
          objectList.Add(new TGlobalConfigEntry(
		       (DataSetGlobalConfig.GlobalConfigRow)dataSet.GlobalConfig.Rows[i], forUpdate));
          
        }
        // The array is sized after the list is filled, so it holds exactly one element per list
        // entry; an empty table yields a zero-length array, not null.
        GlobalConfigEntries=new TGlobalConfigEntry[objectList.Count];
        for(i=0;i<objectList.Count;i++)
        {
          GlobalConfigEntries[i]=(TGlobalConfigEntry)objectList[i];
        }
        GlobalConfigDeletedEntries=new TGlobalConfigEntry[0]; // we do not need this for read-only

    }
    /// <summary>
    /// Takes any row array, for example the result of DataTable.Select. Each element must be a
    /// GlobalConfigRow or the cast throws InvalidCastException. The single-argument entry
    /// constructor binds each row for update.
    /// </summary>
    public TGlobalConfigEnum(DataRow[] rows)
    {
        int i=0;
  
        

        for(i=0;i<rows.Length;i++)
        {
          // Same conversion as the DataSet constructor, but only over the rows passed in, in array
          // order.
          objectList.Add(new TGlobalConfigEntry((DataSetGlobalConfig.GlobalConfigRow)rows[i]));
        }
        GlobalConfigEntries=new TGlobalConfigEntry[objectList.Count];
        for(i=0;i<objectList.Count;i++)
        {
          GlobalConfigEntries[i]=(TGlobalConfigEntry)objectList[i];
        }
        GlobalConfigDeletedEntries=new TGlobalConfigEntry[0]; // we do not need this for read-only

    }

    /// <summary>
    /// Same as the previous constructor but forwards forUpdate, so the given rows can also be
    /// wrapped as unbound snapshots.
    /// </summary>
    public TGlobalConfigEnum(DataRow[] rows, bool forUpdate)
    {
        int i=0;
  
        

        for(i=0;i<rows.Length;i++)
        {
          objectList.Add(new TGlobalConfigEntry((DataSetGlobalConfig.GlobalConfigRow)rows[i], forUpdate));
        }
        GlobalConfigEntries=new TGlobalConfigEntry[objectList.Count];
        for(i=0;i<objectList.Count;i++)
        {
          GlobalConfigEntries[i]=(TGlobalConfigEntry)objectList[i];
        }
        GlobalConfigDeletedEntries=new TGlobalConfigEntry[0]; // we do not need this for read-only

    }


    /// <summary>
    /// Writes the entries back. Unbound entries (empty m_DataRowId) are appended to ds as new rows,
    /// bound entries update the row they were read from, and bound entries in
    /// GlobalConfigDeletedEntries get that row marked deleted. Bound rows are changed wherever
    /// DataRowStore holds them, which need not be ds. An appended entry stays unbound, so a second
    /// call appends another copy of it.
    /// </summary>
    public virtual void UpdateDataSet(ref DataSetGlobalConfig ds)
    {
	int i=0;

	for(i=0;i<GlobalConfigEntries.Length;i++)
  	{
    
    	  // Guid.Empty is what Init stores when forUpdate is false; it is also the value of an
    	  // entry made with the parameterless constructor.
    	  if(GlobalConfigEntries[i].m_DataRowId.Equals(System.Guid.Empty))
    	  {
      	    // AddToDataSet builds the row from the fields and adds it to ds in the Added state;
      	    // EntryID is left to the table.
      	    GlobalConfigEntries[i].AddToDataSet(ref ds);
    	  }
    	  else
    	  {
            // The call is made for its effect: GetBoundDataRow with the default applyChanges
            // copies every differing field into the bound row through ExecuteChanges. It throws
            // SDBConcurrencyException if that row has been detached, which aborts the rest of the
            // loop and all deletions.
            DataSetGlobalConfig.GlobalConfigRow dataRow=GlobalConfigEntries[i].GetBoundDataRow();
    	  }    
  	}

  	// Deletions run only after all inserts and updates. Unbound entries here are skipped because
  	// no row exists for them.
  	for(i=0;i<GlobalConfigDeletedEntries.Length;i++)
  	{
  	  if(!GlobalConfigDeletedEntries[i].m_DataRowId.Equals(System.Guid.Empty))
  	  {
  	    // Entry.Delete first applies the entry's field values to its row, then marks the row
  	    // deleted.
  	    GlobalConfigDeletedEntries[i].Delete();
  	  }
  	}
  	

    }
  
    /// <summary>
    /// Marks the bound row of every entry in both arrays for deletion. Unlike UpdateDataSet it does
    /// not skip unbound entries, so every entry needs an m_DataRowId that DataRowStore can resolve.
    /// </summary>
    public virtual void Delete()
    {
	int i=0;

	for(i=0;i<GlobalConfigEntries.Length;i++)
  	{
    	  // Each entry's own field values are written to its row before the row is deleted, as
    	  // Entry.Delete goes through GetBoundDataRow.
    	  GlobalConfigEntries[i].Delete();
  	}

  	for(i=0;i<GlobalConfigDeletedEntries.Length;i++)
  	{
  	  GlobalConfigDeletedEntries[i].Delete();
  	}

    }
  
    /// <summary>
    /// Forwards to each entry. TGlobalConfigEntry.SetForeignKey has an empty body, so the loop
    /// changes nothing.
    /// </summary>
    public virtual void SetForeignKey()
    {
    int i=0;

    for(i=0;i<GlobalConfigEntries.Length;i++)
    {
      GlobalConfigEntries[i].SetForeignKey();
    }
  
  }



/// <summary>
/// One GlobalConfig row as a data-contract object. Init copies row values into the m_ fields,
/// CreateDataRow copies them into a new row, and ExecuteChanges copies them into an existing row;
/// all three visit the columns in the same order. Nullable columns pair a value field with an
/// _Is_Null flag. When the flag is true, the value field is ignored on the way back to a row.
/// </summary>
[System.Runtime.Serialization.DataContractAttribute]
public class TGlobalConfigEntry
{
  /// <summary>
  /// Key into DataRowStore.Instance for the row this entry was read from, or Guid.Empty for an
  /// entry not tied to a row. It is a data member, so a serialized and deserialized entry keeps the
  /// same key.
  /// </summary>
  [System.Runtime.Serialization.DataMemberAttribute()]
  public System.Guid m_DataRowId;
  /// <summary>
  /// NumberRangeStart and NumberRangeEnd are copied without a null check in Init, CreateDataRow and
  /// ExecuteChanges. Their _Is_Null flags are therefore never read or set by this class and only
  /// travel through serialization.
  /// </summary>
  [System.Runtime.Serialization.DataMemberAttribute()]
  public string m_NumberRangeStart;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_NumberRangeStart_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public string m_NumberRangeEnd;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_NumberRangeEnd_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public string m_DefaultVoiceMailFile;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_DefaultVoiceMailFile_Is_Null;
  /// <summary>
  /// Nullable int column. When the row holds DBNull, Init sets only the flag, so this field keeps
  /// its previous value, which is 0 on a new entry.
  /// </summary>
  [System.Runtime.Serialization.DataMemberAttribute()]
  public int m_DefaultRedialListLen;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_DefaultRedialListLen_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public int m_DefaultPhoneCallListLen;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_DefaultPhoneCallListLen_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public string m_LCROwnProviderRateId;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_LCROwnProviderRateId_Is_Null;
  /// <summary>
  /// LCREnabled is always copied directly, like the number-range fields; its _Is_Null flag is not
  /// consulted anywhere here.
  /// </summary>
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_LCREnabled;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_LCREnabled_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public string m_HoldMusicFile;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_HoldMusicFile_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public byte m_LogCDRMode;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_LogCDRMode_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public string m_CDRFileFolder;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_CDRFileFolder_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public int m_MaxCDRFileSize;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_MaxCDRFileSize_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public string m_DefaultSkinFileName;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_DefaultSkinFileName_Is_Null;
  /// <summary>
  /// float field compared with float.Equals in ExecuteChanges, which treats two NaN values as
  /// equal.
  /// </summary>
  [System.Runtime.Serialization.DataMemberAttribute()]
  public float m_ChargingUnitValue;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_ChargingUnitValue_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public string m_ChargingUnitCurrency;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_ChargingUnitCurrency_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_VoicemailRetrievalDefaultSSL;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_VoicemailRetrievalDefaultSSL_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public int m_LastCallId;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_LastCallId_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public int m_LastCDRFileId;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_LastCDRFileId_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public short m_HoldmusicVolume;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_HoldmusicVolume_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public byte m_SIPAuthMode;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_SIPAuthMode_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public byte m_LoginDeviceType;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_LoginDeviceType_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public string m_NonDeliverableNumber;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_NonDeliverableNumber_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public string m_CDRDBConn;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_CDRDBConn_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public byte m_HiddenCDRNumberDigits;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_HiddenCDRNumberDigits_Is_Null;
  /// <summary>
  /// Read from the row by Init but never written back: CreateDataRow leaves it to the table, and
  /// ExecuteChanges never compares it. Changing m_EntryID on an entry therefore has no effect on
  /// any row.
  /// </summary>
  [System.Runtime.Serialization.DataMemberAttribute()]
  public int m_EntryID;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_EntryID_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public byte m_RecDirections;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_RecDirections_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public string m_RecAutoNumbers;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_RecAutoNumbers_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_RecAll;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_RecAll_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public string m_RecDTMFOff;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_RecDTMFOff_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public string m_RecDTMFOn;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_RecDTMFOn_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public byte m_RecCodec;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_RecCodec_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public string m_RecFolder;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_RecFolder_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_RecEnabled;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_RecEnabled_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public string m_DefaultSIPRealm;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_DefaultSIPRealm_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public byte m_VoiceMailRecCodec;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_VoiceMailRecCodec_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public string m_DefaultConversationRecordingPath;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_DefaultConversationRecordingPath_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public string m_StunServer;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_StunServer_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public short m_StunServerPort;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_StunServerPort_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public short m_MediaEncryptionType;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_MediaEncryptionType_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_TransparentCodecModeDisabled;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_TransparentCodecModeDisabled_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_Default_CodecG711;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_Default_CodecG711_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_Default_CodecG711_A_law;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_Default_CodecG711_A_law_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_Default_CodecG722;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_Default_CodecG722_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_Default_CodecG729;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_Default_CodecG729_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_Default_CodecT38;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_Default_CodecT38_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_Default_CodecTransparentMode;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_Default_CodecTransparentMode_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public byte m_DefaultPasswordPolicyEnabled;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_DefaultPasswordPolicyEnabled_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public byte m_DefaultInitialPasswordExpiration;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_DefaultInitialPasswordExpiration_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public short m_MaxFailedLoginAttempts;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_MaxFailedLoginAttempts_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_CDRFileRotation;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_CDRFileRotation_Is_Null;
  /// <summary>
  /// Nullable DateTime columns use the same value-and-flag pattern as the other nullable columns.
  /// </summary>
  [System.Runtime.Serialization.DataMemberAttribute()]
  public System.DateTime m_CDRFileRotationLastWrite;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_CDRFileRotationLastWrite_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public System.DateTime m_CDRFileRotationPostfix;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_CDRFileRotationPostfix_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public string m_TenantDomain;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_TenantDomain_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public int m_CDRRetentionDays;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_CDRRetentionDays_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public int m_MessagingSystem;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_MessagingSystem_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public int m_RecordingsRetentionDays;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_RecordingsRetentionDays_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public int m_RecordingsStorageSizeInMB;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_RecordingsStorageSizeInMB_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public int m_VoiceMessageRetentionDays;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_VoiceMessageRetentionDays_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public int m_VoiceMessageQuotaInMegaBytes;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_VoiceMessageQuotaInMegaBytes_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public int m_RecFileHandling;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_RecFileHandling_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public int m_GroupVoiceMessageQuotaInMegaBytes;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_GroupVoiceMessageQuotaInMegaBytes_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public int m_ServerDefaultAppMode;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_ServerDefaultAppMode_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public int m_ServerDefaultVoiceTranscriptionEnabled;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_ServerDefaultVoiceTranscriptionEnabled_Is_Null;
  /// <summary>
  /// m_FTPPassword and the FTP, SMTP, mail and firmware fields that follow are not read from or
  /// written to any row by Init, CreateDataRow or ExecuteChanges. Their values exist only on the
  /// object and in its serialized form.
  /// </summary>
  [System.Runtime.Serialization.DataMemberAttribute()]
  public byte[] m_FTPPassword;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_FirmwareUpdateEnabled;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_FirmwareUpdateEnabled_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public byte[] m_SMTPPassword;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_UseSMTPAuthentication;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_UseSMTPAuthentication_Is_Null;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_SmtpWithTls;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_SmtpWithTls_Is_Null;
  /// <summary>
  /// Has no initializer, so it starts false on a new entry, unlike the other _Is_Null flags in this
  /// group, which start true.
  /// </summary>
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_SmtpPort_Is_Null;
  /// <summary>
  /// Initializers apply when the object is built with new. DataContractSerializer does not run
  /// constructors or field initializers, so a deserialized entry takes these values from the stream
  /// or gets the type default (null, false, 0) for any member missing from it.
  /// </summary>
  [System.Runtime.Serialization.DataMemberAttribute()]
  public string m_FTPServerName = string.Empty;
  /// <summary>
  /// Starts true, so an entry built with new reports the FTP server name as absent until a caller
  /// clears the flag.
  /// </summary>
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_FTPServerName_Is_Null = true;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public string m_FTPUserName = string.Empty;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_FTPUserName_Is_Null = true;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_FTPPassword_Is_Null = true;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public string m_FTPFirmwarePath = string.Empty;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_FTPFirmwarePath_Is_Null = true;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public string m_MailServer = string.Empty;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_MailServer_Is_Null = true;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public string m_SMTPUser = string.Empty;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_SMTPUser_Is_Null = true;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_SMTPPassword_Is_Null = true;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public string m_VoiceMailSenderAddress = string.Empty;
  [System.Runtime.Serialization.DataMemberAttribute()]
  public bool m_VoiceMailSenderAddress_Is_Null = true;
  /// <summary>
  /// Defaults to 25 for entries built with new; no row column feeds it.
  /// </summary>
  [System.Runtime.Serialization.DataMemberAttribute()]
  public int m_SmtpPort = 25;

  /// <summary>
  /// Leaves m_DataRowId as Guid.Empty and every field at its type default or initializer, so
  /// UpdateDataSet treats the entry as new.
  /// </summary>
  public TGlobalConfigEntry()
  {
    
  }


  /// <summary>
  /// Binds the entry to dataRow for update: the row is registered in DataRowStore.Instance and its
  /// key is kept.
  /// </summary>
  public TGlobalConfigEntry(DataSetGlobalConfig.GlobalConfigRow dataRow)
  {
     
     Init(dataRow,true);
  }


  /// <summary>
  /// With forUpdate false the entry is a detached snapshot of dataRow that cannot update or delete
  /// it.
  /// </summary>
  public TGlobalConfigEntry(DataSetGlobalConfig.GlobalConfigRow dataRow, bool forUpdate)
  {
     
     Init(dataRow, forUpdate);
  }


  /// <summary>
  /// Calling Init again on an existing entry registers the row again and replaces m_DataRowId with
  /// the key that Add returns.
  /// </summary>
  public virtual void Init(DataSetGlobalConfig.GlobalConfigRow dataRow)
  {
     Init(dataRow, true);
     
  }

  /// <summary>
  /// Copies every column of dataRow into the fields. forUpdate true registers the row in
  /// DataRowStore.Instance and keeps the key, so the entry can later update or delete that row;
  /// false leaves the entry unbound. Columns read without an IsXNull check go straight through the
  /// typed getter, which throws StrongTypingException if such a column holds DBNull.
  /// </summary>
  public virtual void Init(DataSetGlobalConfig.GlobalConfigRow dataRow, bool forUpdate)
  {
 
    // new Value - Conversions from dataRow to TGlobalConfigEntry

   if(forUpdate)
   {
     // Registration happens before any column is read. If a getter below throws, the row is
     // already in the store, but the entry does not survive to use the key.
     m_DataRowId = DataRowStore.Instance.Add(dataRow);
   }
   else
   {
     m_DataRowId = System.Guid.Empty;
   }
    // Read directly; a DBNull in either number-range column makes this getter throw and aborts
    // Init.
    m_NumberRangeStart  = dataRow.NumberRangeStart;
    m_NumberRangeEnd  = dataRow.NumberRangeEnd;
   // Nullable pattern used for every optional column. The value is copied only when present; when
   // absent, only the flag is set, and the value field keeps whatever it held before, such as a
   // value from an earlier Init on the same object.
   if(!dataRow.IsDefaultVoiceMailFileNull())
   {
  	m_DefaultVoiceMailFile  = dataRow.DefaultVoiceMailFile;
  	m_DefaultVoiceMailFile_Is_Null = false;
   }
   else
   {
     m_DefaultVoiceMailFile_Is_Null = true;
   }


   if(!dataRow.IsDefaultRedialListLenNull())
   {
  	m_DefaultRedialListLen  = dataRow.DefaultRedialListLen;
  	m_DefaultRedialListLen_Is_Null = false;
   }
   else
   {
     m_DefaultRedialListLen_Is_Null = true;
   }


   if(!dataRow.IsDefaultPhoneCallListLenNull())
   {
  	m_DefaultPhoneCallListLen  = dataRow.DefaultPhoneCallListLen;
  	m_DefaultPhoneCallListLen_Is_Null = false;
   }
   else
   {
     m_DefaultPhoneCallListLen_Is_Null = true;
   }


   if(!dataRow.IsLCROwnProviderRateIdNull())
   {
  	m_LCROwnProviderRateId  = dataRow.LCROwnProviderRateId;
  	m_LCROwnProviderRateId_Is_Null = false;
   }
   else
   {
     m_LCROwnProviderRateId_Is_Null = true;
   }


    m_LCREnabled  = dataRow.LCREnabled;
   if(!dataRow.IsHoldMusicFileNull())
   {
  	m_HoldMusicFile  = dataRow.HoldMusicFile;
  	m_HoldMusicFile_Is_Null = false;
   }
   else
   {
     m_HoldMusicFile_Is_Null = true;
   }


    // LogCDRMode, SIPAuthMode, LoginDeviceType, HiddenCDRNumberDigits and EntryID have no null
    // branch; their _Is_Null fields keep their previous state.
    m_LogCDRMode  = dataRow.LogCDRMode;
   if(!dataRow.IsCDRFileFolderNull())
   {
  	m_CDRFileFolder  = dataRow.CDRFileFolder;
  	m_CDRFileFolder_Is_Null = false;
   }
   else
   {
     m_CDRFileFolder_Is_Null = true;
   }


   if(!dataRow.IsMaxCDRFileSizeNull())
   {
  	m_MaxCDRFileSize  = dataRow.MaxCDRFileSize;
  	m_MaxCDRFileSize_Is_Null = false;
   }
   else
   {
     m_MaxCDRFileSize_Is_Null = true;
   }


   if(!dataRow.IsDefaultSkinFileNameNull())
   {
  	m_DefaultSkinFileName  = dataRow.DefaultSkinFileName;
  	m_DefaultSkinFileName_Is_Null = false;
   }
   else
   {
     m_DefaultSkinFileName_Is_Null = true;
   }


   if(!dataRow.IsChargingUnitValueNull())
   {
  	m_ChargingUnitValue  = dataRow.ChargingUnitValue;
  	m_ChargingUnitValue_Is_Null = false;
   }
   else
   {
     m_ChargingUnitValue_Is_Null = true;
   }


   if(!dataRow.IsChargingUnitCurrencyNull())
   {
  	m_ChargingUnitCurrency  = dataRow.ChargingUnitCurrency;
  	m_ChargingUnitCurrency_Is_Null = false;
   }
   else
   {
     m_ChargingUnitCurrency_Is_Null = true;
   }


    // Directly read column; VoicemailRetrievalDefaultSSL has no null branch here.
    m_VoicemailRetrievalDefaultSSL  = dataRow.VoicemailRetrievalDefaultSSL;
   if(!dataRow.IsLastCallIdNull())
   {
  	m_LastCallId  = dataRow.LastCallId;
  	m_LastCallId_Is_Null = false;
   }
   else
   {
     m_LastCallId_Is_Null = true;
   }


   if(!dataRow.IsLastCDRFileIdNull())
   {
  	m_LastCDRFileId  = dataRow.LastCDRFileId;
  	m_LastCDRFileId_Is_Null = false;
   }
   else
   {
     m_LastCDRFileId_Is_Null = true;
   }


   if(!dataRow.IsHoldmusicVolumeNull())
   {
  	m_HoldmusicVolume  = dataRow.HoldmusicVolume;
  	m_HoldmusicVolume_Is_Null = false;
   }
   else
   {
     m_HoldmusicVolume_Is_Null = true;
   }


    m_SIPAuthMode  = dataRow.SIPAuthMode;
    m_LoginDeviceType  = dataRow.LoginDeviceType;
   if(!dataRow.IsNonDeliverableNumberNull())
   {
  	m_NonDeliverableNumber  = dataRow.NonDeliverableNumber;
  	m_NonDeliverableNumber_Is_Null = false;
   }
   else
   {
     m_NonDeliverableNumber_Is_Null = true;
   }


   if(!dataRow.IsCDRDBConnNull())
   {
  	m_CDRDBConn  = dataRow.CDRDBConn;
  	m_CDRDBConn_Is_Null = false;
   }
   else
   {
     m_CDRDBConn_Is_Null = true;
   }


    m_HiddenCDRNumberDigits  = dataRow.HiddenCDRNumberDigits;
    // EntryID is taken from the row so the client sees the table-generated key, but nothing in
    // this class sends it back.
    m_EntryID  = dataRow.EntryID;
   if(!dataRow.IsRecDirectionsNull())
   {
  	m_RecDirections  = dataRow.RecDirections;
  	m_RecDirections_Is_Null = false;
   }
   else
   {
     m_RecDirections_Is_Null = true;
   }


   if(!dataRow.IsRecAutoNumbersNull())
   {
  	m_RecAutoNumbers  = dataRow.RecAutoNumbers;
  	m_RecAutoNumbers_Is_Null = false;
   }
   else
   {
     m_RecAutoNumbers_Is_Null = true;
   }


   if(!dataRow.IsRecAllNull())
   {
  	m_RecAll  = dataRow.RecAll;
  	m_RecAll_Is_Null = false;
   }
   else
   {
     m_RecAll_Is_Null = true;
   }


   if(!dataRow.IsRecDTMFOffNull())
   {
  	m_RecDTMFOff  = dataRow.RecDTMFOff;
  	m_RecDTMFOff_Is_Null = false;
   }
   else
   {
     m_RecDTMFOff_Is_Null = true;
   }


   if(!dataRow.IsRecDTMFOnNull())
   {
  	m_RecDTMFOn  = dataRow.RecDTMFOn;
  	m_RecDTMFOn_Is_Null = false;
   }
   else
   {
     m_RecDTMFOn_Is_Null = true;
   }


   if(!dataRow.IsRecCodecNull())
   {
  	m_RecCodec  = dataRow.RecCodec;
  	m_RecCodec_Is_Null = false;
   }
   else
   {
     m_RecCodec_Is_Null = true;
   }


   if(!dataRow.IsRecFolderNull())
   {
  	m_RecFolder  = dataRow.RecFolder;
  	m_RecFolder_Is_Null = false;
   }
   else
   {
     m_RecFolder_Is_Null = true;
   }


   if(!dataRow.IsRecEnabledNull())
   {
  	m_RecEnabled  = dataRow.RecEnabled;
  	m_RecEnabled_Is_Null = false;
   }
   else
   {
     m_RecEnabled_Is_Null = true;
   }


   if(!dataRow.IsDefaultSIPRealmNull())
   {
  	m_DefaultSIPRealm  = dataRow.DefaultSIPRealm;
  	m_DefaultSIPRealm_Is_Null = false;
   }
   else
   {
     m_DefaultSIPRealm_Is_Null = true;
   }


   if(!dataRow.IsVoiceMailRecCodecNull())
   {
  	m_VoiceMailRecCodec  = dataRow.VoiceMailRecCodec;
  	m_VoiceMailRecCodec_Is_Null = false;
   }
   else
   {
     m_VoiceMailRecCodec_Is_Null = true;
   }


   if(!dataRow.IsDefaultConversationRecordingPathNull())
   {
  	m_DefaultConversationRecordingPath  = dataRow.DefaultConversationRecordingPath;
  	m_DefaultConversationRecordingPath_Is_Null = false;
   }
   else
   {
     m_DefaultConversationRecordingPath_Is_Null = true;
   }


   if(!dataRow.IsStunServerNull())
   {
  	m_StunServer  = dataRow.StunServer;
  	m_StunServer_Is_Null = false;
   }
   else
   {
     m_StunServer_Is_Null = true;
   }


   if(!dataRow.IsStunServerPortNull())
   {
  	m_StunServerPort  = dataRow.StunServerPort;
  	m_StunServerPort_Is_Null = false;
   }
   else
   {
     m_StunServerPort_Is_Null = true;
   }


    // From here to CDRFileRotation every column is copied without a null check.
    m_MediaEncryptionType  = dataRow.MediaEncryptionType;
    m_TransparentCodecModeDisabled  = dataRow.TransparentCodecModeDisabled;
    m_Default_CodecG711  = dataRow.Default_CodecG711;
    m_Default_CodecG711_A_law  = dataRow.Default_CodecG711_A_law;
    m_Default_CodecG722  = dataRow.Default_CodecG722;
    m_Default_CodecG729  = dataRow.Default_CodecG729;
    m_Default_CodecT38  = dataRow.Default_CodecT38;
    m_Default_CodecTransparentMode  = dataRow.Default_CodecTransparentMode;
    m_DefaultPasswordPolicyEnabled  = dataRow.DefaultPasswordPolicyEnabled;
    m_DefaultInitialPasswordExpiration  = dataRow.DefaultInitialPasswordExpiration;
    m_MaxFailedLoginAttempts  = dataRow.MaxFailedLoginAttempts;
    m_CDRFileRotation  = dataRow.CDRFileRotation;
   if(!dataRow.IsCDRFileRotationLastWriteNull())
   {
  	m_CDRFileRotationLastWrite  = dataRow.CDRFileRotationLastWrite;
  	m_CDRFileRotationLastWrite_Is_Null = false;
   }
   else
   {
     m_CDRFileRotationLastWrite_Is_Null = true;
   }


   if(!dataRow.IsCDRFileRotationPostfixNull())
   {
  	m_CDRFileRotationPostfix  = dataRow.CDRFileRotationPostfix;
  	m_CDRFileRotationPostfix_Is_Null = false;
   }
   else
   {
     m_CDRFileRotationPostfix_Is_Null = true;
   }


    // TenantDomain is a string read without a null check. If m_TenantDomain is later set to null,
    // the Equals call in ExecuteChanges throws NullReferenceException.
    m_TenantDomain  = dataRow.TenantDomain;
    m_CDRRetentionDays  = dataRow.CDRRetentionDays;
    m_MessagingSystem  = dataRow.MessagingSystem;
   if(!dataRow.IsRecordingsRetentionDaysNull())
   {
  	m_RecordingsRetentionDays  = dataRow.RecordingsRetentionDays;
  	m_RecordingsRetentionDays_Is_Null = false;
   }
   else
   {
     m_RecordingsRetentionDays_Is_Null = true;
   }


   if(!dataRow.IsRecordingsStorageSizeInMBNull())
   {
  	m_RecordingsStorageSizeInMB  = dataRow.RecordingsStorageSizeInMB;
  	m_RecordingsStorageSizeInMB_Is_Null = false;
   }
   else
   {
     m_RecordingsStorageSizeInMB_Is_Null = true;
   }


   if(!dataRow.IsVoiceMessageRetentionDaysNull())
   {
  	m_VoiceMessageRetentionDays  = dataRow.VoiceMessageRetentionDays;
  	m_VoiceMessageRetentionDays_Is_Null = false;
   }
   else
   {
     m_VoiceMessageRetentionDays_Is_Null = true;
   }


    // The last five columns are also copied directly, with no null branch.
    m_VoiceMessageQuotaInMegaBytes  = dataRow.VoiceMessageQuotaInMegaBytes;
    m_RecFileHandling  = dataRow.RecFileHandling;
    m_GroupVoiceMessageQuotaInMegaBytes  = dataRow.GroupVoiceMessageQuotaInMegaBytes;
    m_ServerDefaultAppMode  = dataRow.ServerDefaultAppMode;
    m_ServerDefaultVoiceTranscriptionEnabled  = dataRow.ServerDefaultVoiceTranscriptionEnabled;
    

  }

  /// <summary>
  /// Builds a new row from the fields. The row is only created, not added to dataTable, so the
  /// caller must add it, as AddToDataSet does. Each nullable column is set either to DBNull through
  /// its SetXNull method or to the field value; the other columns get the field value as is.
  /// </summary>
  public virtual DataSetGlobalConfig.GlobalConfigRow CreateDataRow(DataSetGlobalConfig.GlobalConfigDataTable dataTable)
  {
    
    // NewGlobalConfigRow returns a Detached row that carries the table's column defaults. Each
    // assignment below overrides its default, so only unassigned columns such as EntryID keep what
    // the table supplies.
    DataSetGlobalConfig.GlobalConfigRow newDataRow=dataTable.NewGlobalConfigRow();

    newDataRow.NumberRangeStart = m_NumberRangeStart;
    
    newDataRow.NumberRangeEnd = m_NumberRangeEnd;
    
    // Example: with m_DefaultVoiceMailFile_Is_Null true the row gets DBNull even if
    // m_DefaultVoiceMailFile holds text; with it false the string is copied.
    if(m_DefaultVoiceMailFile_Is_Null)
    {
      newDataRow.SetDefaultVoiceMailFileNull();
    }
    else
    {
  	newDataRow.DefaultVoiceMailFile = m_DefaultVoiceMailFile;
  	
    }

    if(m_DefaultRedialListLen_Is_Null)
    {
      newDataRow.SetDefaultRedialListLenNull();
    }
    else
    {
  	newDataRow.DefaultRedialListLen = m_DefaultRedialListLen;
  	
    }

    if(m_DefaultPhoneCallListLen_Is_Null)
    {
      newDataRow.SetDefaultPhoneCallListLenNull();
    }
    else
    {
  	newDataRow.DefaultPhoneCallListLen = m_DefaultPhoneCallListLen;
  	
    }

    if(m_LCROwnProviderRateId_Is_Null)
    {
      newDataRow.SetLCROwnProviderRateIdNull();
    }
    else
    {
  	newDataRow.LCROwnProviderRateId = m_LCROwnProviderRateId;
  	
    }

    newDataRow.LCREnabled = m_LCREnabled;
    
    if(m_HoldMusicFile_Is_Null)
    {
      newDataRow.SetHoldMusicFileNull();
    }
    else
    {
  	newDataRow.HoldMusicFile = m_HoldMusicFile;
  	
    }

    newDataRow.LogCDRMode = m_LogCDRMode;
    
    if(m_CDRFileFolder_Is_Null)
    {
      newDataRow.SetCDRFileFolderNull();
    }
    else
    {
  	newDataRow.CDRFileFolder = m_CDRFileFolder;
  	
    }

    if(m_MaxCDRFileSize_Is_Null)
    {
      newDataRow.SetMaxCDRFileSizeNull();
    }
    else
    {
  	newDataRow.MaxCDRFileSize = m_MaxCDRFileSize;
  	
    }

    if(m_DefaultSkinFileName_Is_Null)
    {
      newDataRow.SetDefaultSkinFileNameNull();
    }
    else
    {
  	newDataRow.DefaultSkinFileName = m_DefaultSkinFileName;
  	
    }

    if(m_ChargingUnitValue_Is_Null)
    {
      newDataRow.SetChargingUnitValueNull();
    }
    else
    {
  	newDataRow.ChargingUnitValue = m_ChargingUnitValue;
  	
    }

    if(m_ChargingUnitCurrency_Is_Null)
    {
      newDataRow.SetChargingUnitCurrencyNull();
    }
    else
    {
  	newDataRow.ChargingUnitCurrency = m_ChargingUnitCurrency;
  	
    }

    newDataRow.VoicemailRetrievalDefaultSSL = m_VoicemailRetrievalDefaultSSL;
    
    if(m_LastCallId_Is_Null)
    {
      newDataRow.SetLastCallIdNull();
    }
    else
    {
  	newDataRow.LastCallId = m_LastCallId;
  	
    }

    if(m_LastCDRFileId_Is_Null)
    {
      newDataRow.SetLastCDRFileIdNull();
    }
    else
    {
  	newDataRow.LastCDRFileId = m_LastCDRFileId;
  	
    }

    if(m_HoldmusicVolume_Is_Null)
    {
      newDataRow.SetHoldmusicVolumeNull();
    }
    else
    {
  	newDataRow.HoldmusicVolume = m_HoldmusicVolume;
  	
    }

    newDataRow.SIPAuthMode = m_SIPAuthMode;
    
    newDataRow.LoginDeviceType = m_LoginDeviceType;
    
    if(m_NonDeliverableNumber_Is_Null)
    {
      newDataRow.SetNonDeliverableNumberNull();
    }
    else
    {
  	newDataRow.NonDeliverableNumber = m_NonDeliverableNumber;
  	
    }

    if(m_CDRDBConn_Is_Null)
    {
      newDataRow.SetCDRDBConnNull();
    }
    else
    {
  	newDataRow.CDRDBConn = m_CDRDBConn;
  	
    }

    newDataRow.HiddenCDRNumberDigits = m_HiddenCDRNumberDigits;
    
    // skip AutoGen-Field EntryID because of AutoInc
    
    if(m_RecDirections_Is_Null)
    {
      newDataRow.SetRecDirectionsNull();
    }
    else
    {
  	newDataRow.RecDirections = m_RecDirections;
  	
    }

    if(m_RecAutoNumbers_Is_Null)
    {
      newDataRow.SetRecAutoNumbersNull();
    }
    else
    {
  	newDataRow.RecAutoNumbers = m_RecAutoNumbers;
  	
    }

    if(m_RecAll_Is_Null)
    {
      newDataRow.SetRecAllNull();
    }
    else
    {
  	newDataRow.RecAll = m_RecAll;
  	
    }

    if(m_RecDTMFOff_Is_Null)
    {
      newDataRow.SetRecDTMFOffNull();
    }
    else
    {
  	newDataRow.RecDTMFOff = m_RecDTMFOff;
  	
    }

    if(m_RecDTMFOn_Is_Null)
    {
      newDataRow.SetRecDTMFOnNull();
    }
    else
    {
  	newDataRow.RecDTMFOn = m_RecDTMFOn;
  	
    }

    if(m_RecCodec_Is_Null)
    {
      newDataRow.SetRecCodecNull();
    }
    else
    {
  	newDataRow.RecCodec = m_RecCodec;
  	
    }

    if(m_RecFolder_Is_Null)
    {
      newDataRow.SetRecFolderNull();
    }
    else
    {
  	newDataRow.RecFolder = m_RecFolder;
  	
    }

    if(m_RecEnabled_Is_Null)
    {
      newDataRow.SetRecEnabledNull();
    }
    else
    {
  	newDataRow.RecEnabled = m_RecEnabled;
  	
    }

    if(m_DefaultSIPRealm_Is_Null)
    {
      newDataRow.SetDefaultSIPRealmNull();
    }
    else
    {
  	newDataRow.DefaultSIPRealm = m_DefaultSIPRealm;
  	
    }

    if(m_VoiceMailRecCodec_Is_Null)
    {
      newDataRow.SetVoiceMailRecCodecNull();
    }
    else
    {
  	newDataRow.VoiceMailRecCodec = m_VoiceMailRecCodec;
  	
    }

    if(m_DefaultConversationRecordingPath_Is_Null)
    {
      newDataRow.SetDefaultConversationRecordingPathNull();
    }
    else
    {
  	newDataRow.DefaultConversationRecordingPath = m_DefaultConversationRecordingPath;
  	
    }

    if(m_StunServer_Is_Null)
    {
      newDataRow.SetStunServerNull();
    }
    else
    {
  	newDataRow.StunServer = m_StunServer;
  	
    }

    if(m_StunServerPort_Is_Null)
    {
      newDataRow.SetStunServerPortNull();
    }
    else
    {
  	newDataRow.StunServerPort = m_StunServerPort;
  	
    }

    newDataRow.MediaEncryptionType = m_MediaEncryptionType;
    
    newDataRow.TransparentCodecModeDisabled = m_TransparentCodecModeDisabled;
    
    newDataRow.Default_CodecG711 = m_Default_CodecG711;
    
    newDataRow.Default_CodecG711_A_law = m_Default_CodecG711_A_law;
    
    newDataRow.Default_CodecG722 = m_Default_CodecG722;
    
    newDataRow.Default_CodecG729 = m_Default_CodecG729;
    
    newDataRow.Default_CodecT38 = m_Default_CodecT38;
    
    newDataRow.Default_CodecTransparentMode = m_Default_CodecTransparentMode;
    
    newDataRow.DefaultPasswordPolicyEnabled = m_DefaultPasswordPolicyEnabled;
    
    newDataRow.DefaultInitialPasswordExpiration = m_DefaultInitialPasswordExpiration;
    
    newDataRow.MaxFailedLoginAttempts = m_MaxFailedLoginAttempts;
    
    newDataRow.CDRFileRotation = m_CDRFileRotation;
    
    if(m_CDRFileRotationLastWrite_Is_Null)
    {
      newDataRow.SetCDRFileRotationLastWriteNull();
    }
    else
    {
  	newDataRow.CDRFileRotationLastWrite = m_CDRFileRotationLastWrite;
  	
    }

    if(m_CDRFileRotationPostfix_Is_Null)
    {
      newDataRow.SetCDRFileRotationPostfixNull();
    }
    else
    {
  	newDataRow.CDRFileRotationPostfix = m_CDRFileRotationPostfix;
  	
    }

    newDataRow.TenantDomain = m_TenantDomain;
    
    newDataRow.CDRRetentionDays = m_CDRRetentionDays;
    
    newDataRow.MessagingSystem = m_MessagingSystem;
    
    if(m_RecordingsRetentionDays_Is_Null)
    {
      newDataRow.SetRecordingsRetentionDaysNull();
    }
    else
    {
  	newDataRow.RecordingsRetentionDays = m_RecordingsRetentionDays;
  	
    }

    if(m_RecordingsStorageSizeInMB_Is_Null)
    {
      newDataRow.SetRecordingsStorageSizeInMBNull();
    }
    else
    {
  	newDataRow.RecordingsStorageSizeInMB = m_RecordingsStorageSizeInMB;
  	
    }

    if(m_VoiceMessageRetentionDays_Is_Null)
    {
      newDataRow.SetVoiceMessageRetentionDaysNull();
    }
    else
    {
  	newDataRow.VoiceMessageRetentionDays = m_VoiceMessageRetentionDays;
  	
    }

    newDataRow.VoiceMessageQuotaInMegaBytes = m_VoiceMessageQuotaInMegaBytes;
    
    newDataRow.RecFileHandling = m_RecFileHandling;
    
    newDataRow.GroupVoiceMessageQuotaInMegaBytes = m_GroupVoiceMessageQuotaInMegaBytes;
    
    newDataRow.ServerDefaultAppMode = m_ServerDefaultAppMode;
    
    newDataRow.ServerDefaultVoiceTranscriptionEnabled = m_ServerDefaultVoiceTranscriptionEnabled;
    

    // The row is returned without being recorded anywhere. Another CreateDataRow or AddToDataSet
    // call on the same entry produces a second, independent row.
    return newDataRow;
  }


  /// <summary>
  /// Applies the fields with SetNull true, so a set _Is_Null flag clears the matching row column.
  /// </summary>
  internal virtual void ExecuteChanges(ref DataSetGlobalConfig.GlobalConfigRow dataRow)
  {
    ExecuteChanges(ref dataRow, true);
  }

  /// <summary>
  /// Copies fields into an existing row, assigning a column only when its value differs, so a fully
  /// matching row is not written to and keeps its RowState. For nullable columns, a present value
  /// is written when the row is DBNull or different. An absent value clears the row column only
  /// when SetNull is true. Example: m_HoldmusicVolume_Is_Null true and row HoldmusicVolume 7 gives
  /// DBNull with SetNull true, and leaves 7 with SetNull false.
  /// </summary>
  internal virtual void ExecuteChanges(ref DataSetGlobalConfig.GlobalConfigRow dataRow, bool SetNull)
  {
    // The cast runs before the try block. A row whose table belongs to another DataSet type
    // therefore throws InvalidCastException without RejectChanges, and a null dataRow throws
    // NullReferenceException here.
    DataSetGlobalConfig ds=(DataSetGlobalConfig)dataRow.Table.DataSet;
  
    try
    {
				// Non-nullable columns are compared directly. A null m_NumberRangeStart makes
				// Equals throw NullReferenceException, which the catch below turns into a rollback
				// of the row.
				if(!m_NumberRangeStart.Equals(dataRow.NumberRangeStart))
		  		{
					dataRow.NumberRangeStart  = m_NumberRangeStart;
				}
  				if(!m_NumberRangeEnd.Equals(dataRow.NumberRangeEnd))
		  		{
					dataRow.NumberRangeEnd  = m_NumberRangeEnd;
				}
  				if(!m_DefaultVoiceMailFile_Is_Null)
	  			{
					// IsDefaultVoiceMailFileNull is tested first because reading the typed
					// property of a DBNull column throws; the || stops before that getter when the
					// column is null.
					if(dataRow.IsDefaultVoiceMailFileNull() || (!m_DefaultVoiceMailFile.Equals(dataRow.DefaultVoiceMailFile)))
		  			{
	  					dataRow.DefaultVoiceMailFile  = m_DefaultVoiceMailFile;
					}
				}
				else
				{
					if(!dataRow.IsDefaultVoiceMailFileNull())
					{
					  // With SetNull false, an absent field value means keep the row value rather
					  // than clear it, so only columns that the entry actually carries get
					  // changed.
					  if(SetNull)
					  {
					    dataRow.SetDefaultVoiceMailFileNull();
					  }
					}
  				}
  
  				if(!m_DefaultRedialListLen_Is_Null)
	  			{
					// Example: field 20 and row 10 assigns 20; field 20 and row DBNull also
					// assigns 20; field 20 and row 20 writes nothing.
					if(dataRow.IsDefaultRedialListLenNull() || (!m_DefaultRedialListLen.Equals(dataRow.DefaultRedialListLen)))
		  			{
	  					dataRow.DefaultRedialListLen  = m_DefaultRedialListLen;
					}
				}
				else
				{
					if(!dataRow.IsDefaultRedialListLenNull())
					{
					  if(SetNull)
					  {
					    dataRow.SetDefaultRedialListLenNull();
					  }
					}
  				}
  
  				if(!m_DefaultPhoneCallListLen_Is_Null)
	  			{
					if(dataRow.IsDefaultPhoneCallListLenNull() || (!m_DefaultPhoneCallListLen.Equals(dataRow.DefaultPhoneCallListLen)))
		  			{
	  					dataRow.DefaultPhoneCallListLen  = m_DefaultPhoneCallListLen;
					}
				}
				else
				{
					if(!dataRow.IsDefaultPhoneCallListLenNull())
					{
					  if(SetNull)
					  {
					    dataRow.SetDefaultPhoneCallListLenNull();
					  }
					}
  				}
  
  				if(!m_LCROwnProviderRateId_Is_Null)
	  			{
					if(dataRow.IsLCROwnProviderRateIdNull() || (!m_LCROwnProviderRateId.Equals(dataRow.LCROwnProviderRateId)))
		  			{
	  					dataRow.LCROwnProviderRateId  = m_LCROwnProviderRateId;
					}
				}
				else
				{
					if(!dataRow.IsLCROwnProviderRateIdNull())
					{
					  if(SetNull)
					  {
					    dataRow.SetLCROwnProviderRateIdNull();
					  }
					}
  				}
  				if(!m_LCREnabled.Equals(dataRow.LCREnabled))
		  		{
					dataRow.LCREnabled  = m_LCREnabled;
				}
  				if(!m_HoldMusicFile_Is_Null)
	  			{
					if(dataRow.IsHoldMusicFileNull() || (!m_HoldMusicFile.Equals(dataRow.HoldMusicFile)))
		  			{
	  					dataRow.HoldMusicFile  = m_HoldMusicFile;
					}
				}
				else
				{
					if(!dataRow.IsHoldMusicFileNull())
					{
					  if(SetNull)
					  {
					    dataRow.SetHoldMusicFileNull();
					  }
					}
  				}
  				if(!m_LogCDRMode.Equals(dataRow.LogCDRMode))
		  		{
					dataRow.LogCDRMode  = m_LogCDRMode;
				}
  				if(!m_CDRFileFolder_Is_Null)
	  			{
					if(dataRow.IsCDRFileFolderNull() || (!m_CDRFileFolder.Equals(dataRow.CDRFileFolder)))
		  			{
	  					dataRow.CDRFileFolder  = m_CDRFileFolder;
					}
				}
				else
				{
					if(!dataRow.IsCDRFileFolderNull())
					{
					  if(SetNull)
					  {
					    dataRow.SetCDRFileFolderNull();
					  }
					}
  				}
  
  				if(!m_MaxCDRFileSize_Is_Null)
	  			{
					if(dataRow.IsMaxCDRFileSizeNull() || (!m_MaxCDRFileSize.Equals(dataRow.MaxCDRFileSize)))
		  			{
	  					dataRow.MaxCDRFileSize  = m_MaxCDRFileSize;
					}
				}
				else
				{
					if(!dataRow.IsMaxCDRFileSizeNull())
					{
					  if(SetNull)
					  {
					    dataRow.SetMaxCDRFileSizeNull();
					  }
					}
  				}
  
  				if(!m_DefaultSkinFileName_Is_Null)
	  			{
					if(dataRow.IsDefaultSkinFileNameNull() || (!m_DefaultSkinFileName.Equals(dataRow.DefaultSkinFileName)))
		  			{
	  					dataRow.DefaultSkinFileName  = m_DefaultSkinFileName;
					}
				}
				else
				{
					if(!dataRow.IsDefaultSkinFileNameNull())
					{
					  if(SetNull)
					  {
					    dataRow.SetDefaultSkinFileNameNull();
					  }
					}
  				}
  
  				if(!m_ChargingUnitValue_Is_Null)
	  			{
					// float.Equals counts NaN as equal to NaN, so a NaN field over a NaN row value
					// is not rewritten.
					if(dataRow.IsChargingUnitValueNull() || (!m_ChargingUnitValue.Equals(dataRow.ChargingUnitValue)))
		  			{
	  					dataRow.ChargingUnitValue  = m_ChargingUnitValue;
					}
				}
				else
				{
					if(!dataRow.IsChargingUnitValueNull())
					{
					  if(SetNull)
					  {
					    dataRow.SetChargingUnitValueNull();
					  }
					}
  				}
  
  				if(!m_ChargingUnitCurrency_Is_Null)
	  			{
					if(dataRow.IsChargingUnitCurrencyNull() || (!m_ChargingUnitCurrency.Equals(dataRow.ChargingUnitCurrency)))
		  			{
	  					dataRow.ChargingUnitCurrency  = m_ChargingUnitCurrency;
					}
				}
				else
				{
					if(!dataRow.IsChargingUnitCurrencyNull())
					{
					  if(SetNull)
					  {
					    dataRow.SetChargingUnitCurrencyNull();
					  }
					}
  				}
  				if(!m_VoicemailRetrievalDefaultSSL.Equals(dataRow.VoicemailRetrievalDefaultSSL))
		  		{
					dataRow.VoicemailRetrievalDefaultSSL  = m_VoicemailRetrievalDefaultSSL;
				}
  				if(!m_LastCallId_Is_Null)
	  			{
					if(dataRow.IsLastCallIdNull() || (!m_LastCallId.Equals(dataRow.LastCallId)))
		  			{
	  					dataRow.LastCallId  = m_LastCallId;
					}
				}
				else
				{
					if(!dataRow.IsLastCallIdNull())
					{
					  if(SetNull)
					  {
					    dataRow.SetLastCallIdNull();
					  }
					}
  				}
  
  				if(!m_LastCDRFileId_Is_Null)
	  			{
					if(dataRow.IsLastCDRFileIdNull() || (!m_LastCDRFileId.Equals(dataRow.LastCDRFileId)))
		  			{
	  					dataRow.LastCDRFileId  = m_LastCDRFileId;
					}
				}
				else
				{
					if(!dataRow.IsLastCDRFileIdNull())
					{
					  if(SetNull)
					  {
					    dataRow.SetLastCDRFileIdNull();
					  }
					}
  				}
  
  				if(!m_HoldmusicVolume_Is_Null)
	  			{
					if(dataRow.IsHoldmusicVolumeNull() || (!m_HoldmusicVolume.Equals(dataRow.HoldmusicVolume)))
		  			{
	  					dataRow.HoldmusicVolume  = m_HoldmusicVolume;
					}
				}
				else
				{
					if(!dataRow.IsHoldmusicVolumeNull())
					{
					  if(SetNull)
					  {
					    dataRow.SetHoldmusicVolumeNull();
					  }
					}
  				}
  				// Byte columns are compared by value after boxing through Equals; a different byte
  				// always triggers the assignment.
  				if(!m_SIPAuthMode.Equals(dataRow.SIPAuthMode))
		  		{
					dataRow.SIPAuthMode  = m_SIPAuthMode;
				}
  				if(!m_LoginDeviceType.Equals(dataRow.LoginDeviceType))
		  		{
					dataRow.LoginDeviceType  = m_LoginDeviceType;
				}
  				if(!m_NonDeliverableNumber_Is_Null)
	  			{
					if(dataRow.IsNonDeliverableNumberNull() || (!m_NonDeliverableNumber.Equals(dataRow.NonDeliverableNumber)))
		  			{
	  					dataRow.NonDeliverableNumber  = m_NonDeliverableNumber;
					}
				}
				else
				{
					if(!dataRow.IsNonDeliverableNumberNull())
					{
					  if(SetNull)
					  {
					    dataRow.SetNonDeliverableNumberNull();
					  }
					}
  				}
  
  				if(!m_CDRDBConn_Is_Null)
	  			{
					if(dataRow.IsCDRDBConnNull() || (!m_CDRDBConn.Equals(dataRow.CDRDBConn)))
		  			{
	  					dataRow.CDRDBConn  = m_CDRDBConn;
					}
				}
				else
				{
					if(!dataRow.IsCDRDBConnNull())
					{
					  if(SetNull)
					  {
					    dataRow.SetCDRDBConnNull();
					  }
					}
  				}
  				if(!m_HiddenCDRNumberDigits.Equals(dataRow.HiddenCDRNumberDigits))
		  		{
					dataRow.HiddenCDRNumberDigits  = m_HiddenCDRNumberDigits;
				}
				  // no update of AutoGen-Field EntryID because id is AutoInc 
  				if(!m_RecDirections_Is_Null)
	  			{
					if(dataRow.IsRecDirectionsNull() || (!m_RecDirections.Equals(dataRow.RecDirections)))
		  			{
	  					dataRow.RecDirections  = m_RecDirections;
					}
				}
				else
				{
					if(!dataRow.IsRecDirectionsNull())
					{
					  if(SetNull)
					  {
					    dataRow.SetRecDirectionsNull();
					  }
					}
  				}
  
  				if(!m_RecAutoNumbers_Is_Null)
	  			{
					if(dataRow.IsRecAutoNumbersNull() || (!m_RecAutoNumbers.Equals(dataRow.RecAutoNumbers)))
		  			{
	  					dataRow.RecAutoNumbers  = m_RecAutoNumbers;
					}
				}
				else
				{
					if(!dataRow.IsRecAutoNumbersNull())
					{
					  if(SetNull)
					  {
					    dataRow.SetRecAutoNumbersNull();
					  }
					}
  				}
  
  				if(!m_RecAll_Is_Null)
	  			{
					if(dataRow.IsRecAllNull() || (!m_RecAll.Equals(dataRow.RecAll)))
		  			{
	  					dataRow.RecAll  = m_RecAll;
					}
				}
				else
				{
					if(!dataRow.IsRecAllNull())
					{
					  if(SetNull)
					  {
					    dataRow.SetRecAllNull();
					  }
					}
  				}
  
  				if(!m_RecDTMFOff_Is_Null)
	  			{
					if(dataRow.IsRecDTMFOffNull() || (!m_RecDTMFOff.Equals(dataRow.RecDTMFOff)))
		  			{
	  					dataRow.RecDTMFOff  = m_RecDTMFOff;
					}
				}
				else
				{
					if(!dataRow.IsRecDTMFOffNull())
					{
					  if(SetNull)
					  {
					    dataRow.SetRecDTMFOffNull();
					  }
					}
  				}
  
  				if(!m_RecDTMFOn_Is_Null)
	  			{
					if(dataRow.IsRecDTMFOnNull() || (!m_RecDTMFOn.Equals(dataRow.RecDTMFOn)))
		  			{
	  					dataRow.RecDTMFOn  = m_RecDTMFOn;
					}
				}
				else
				{
					if(!dataRow.IsRecDTMFOnNull())
					{
					  if(SetNull)
					  {
					    dataRow.SetRecDTMFOnNull();
					  }
					}
  				}
  
  				if(!m_RecCodec_Is_Null)
	  			{
					if(dataRow.IsRecCodecNull() || (!m_RecCodec.Equals(dataRow.RecCodec)))
		  			{
	  					dataRow.RecCodec  = m_RecCodec;
					}
				}
				else
				{
					if(!dataRow.IsRecCodecNull())
					{
					  if(SetNull)
					  {
					    dataRow.SetRecCodecNull();
					  }
					}
  				}
  
  				if(!m_RecFolder_Is_Null)
	  			{
					if(dataRow.IsRecFolderNull() || (!m_RecFolder.Equals(dataRow.RecFolder)))
		  			{
	  					dataRow.RecFolder  = m_RecFolder;
					}
				}
				else
				{
					if(!dataRow.IsRecFolderNull())
					{
					  if(SetNull)
					  {
					    dataRow.SetRecFolderNull();
					  }
					}
  				}
  
  				if(!m_RecEnabled_Is_Null)
	  			{
					if(dataRow.IsRecEnabledNull() || (!m_RecEnabled.Equals(dataRow.RecEnabled)))
		  			{
	  					dataRow.RecEnabled  = m_RecEnabled;
					}
				}
				else
				{
					if(!dataRow.IsRecEnabledNull())
					{
					  if(SetNull)
					  {
					    dataRow.SetRecEnabledNull();
					  }
					}
  				}
  
  				if(!m_DefaultSIPRealm_Is_Null)
	  			{
					if(dataRow.IsDefaultSIPRealmNull() || (!m_DefaultSIPRealm.Equals(dataRow.DefaultSIPRealm)))
		  			{
	  					dataRow.DefaultSIPRealm  = m_DefaultSIPRealm;
					}
				}
				else
				{
					if(!dataRow.IsDefaultSIPRealmNull())
					{
					  if(SetNull)
					  {
					    dataRow.SetDefaultSIPRealmNull();
					  }
					}
  				}
  
  				if(!m_VoiceMailRecCodec_Is_Null)
	  			{
					if(dataRow.IsVoiceMailRecCodecNull() || (!m_VoiceMailRecCodec.Equals(dataRow.VoiceMailRecCodec)))
		  			{
	  					dataRow.VoiceMailRecCodec  = m_VoiceMailRecCodec;
					}
				}
				else
				{
					if(!dataRow.IsVoiceMailRecCodecNull())
					{
					  if(SetNull)
					  {
					    dataRow.SetVoiceMailRecCodecNull();
					  }
					}
  				}
  
  				if(!m_DefaultConversationRecordingPath_Is_Null)
	  			{
					if(dataRow.IsDefaultConversationRecordingPathNull() || (!m_DefaultConversationRecordingPath.Equals(dataRow.DefaultConversationRecordingPath)))
		  			{
	  					dataRow.DefaultConversationRecordingPath  = m_DefaultConversationRecordingPath;
					}
				}
				else
				{
					if(!dataRow.IsDefaultConversationRecordingPathNull())
					{
					  if(SetNull)
					  {
					    dataRow.SetDefaultConversationRecordingPathNull();
					  }
					}
  				}
  
  				if(!m_StunServer_Is_Null)
	  			{
					if(dataRow.IsStunServerNull() || (!m_StunServer.Equals(dataRow.StunServer)))
		  			{
	  					dataRow.StunServer  = m_StunServer;
					}
				}
				else
				{
					if(!dataRow.IsStunServerNull())
					{
					  if(SetNull)
					  {
					    dataRow.SetStunServerNull();
					  }
					}
  				}
  
  				if(!m_StunServerPort_Is_Null)
	  			{
					if(dataRow.IsStunServerPortNull() || (!m_StunServerPort.Equals(dataRow.StunServerPort)))
		  			{
	  					dataRow.StunServerPort  = m_StunServerPort;
					}
				}
				else
				{
					if(!dataRow.IsStunServerPortNull())
					{
					  if(SetNull)
					  {
					    dataRow.SetStunServerPortNull();
					  }
					}
  				}
  				// Columns from MediaEncryptionType to CDRFileRotation have no null handling and
  				// are compared and written directly.
  				if(!m_MediaEncryptionType.Equals(dataRow.MediaEncryptionType))
		  		{
					dataRow.MediaEncryptionType  = m_MediaEncryptionType;
				}
  				if(!m_TransparentCodecModeDisabled.Equals(dataRow.TransparentCodecModeDisabled))
		  		{
					dataRow.TransparentCodecModeDisabled  = m_TransparentCodecModeDisabled;
				}
  				if(!m_Default_CodecG711.Equals(dataRow.Default_CodecG711))
		  		{
					dataRow.Default_CodecG711  = m_Default_CodecG711;
				}
  				if(!m_Default_CodecG711_A_law.Equals(dataRow.Default_CodecG711_A_law))
		  		{
					dataRow.Default_CodecG711_A_law  = m_Default_CodecG711_A_law;
				}
  				if(!m_Default_CodecG722.Equals(dataRow.Default_CodecG722))
		  		{
					dataRow.Default_CodecG722  = m_Default_CodecG722;
				}
  				if(!m_Default_CodecG729.Equals(dataRow.Default_CodecG729))
		  		{
					dataRow.Default_CodecG729  = m_Default_CodecG729;
				}
  				if(!m_Default_CodecT38.Equals(dataRow.Default_CodecT38))
		  		{
					dataRow.Default_CodecT38  = m_Default_CodecT38;
				}
  				if(!m_Default_CodecTransparentMode.Equals(dataRow.Default_CodecTransparentMode))
		  		{
					dataRow.Default_CodecTransparentMode  = m_Default_CodecTransparentMode;
				}
  				if(!m_DefaultPasswordPolicyEnabled.Equals(dataRow.DefaultPasswordPolicyEnabled))
		  		{
					dataRow.DefaultPasswordPolicyEnabled  = m_DefaultPasswordPolicyEnabled;
				}
  				if(!m_DefaultInitialPasswordExpiration.Equals(dataRow.DefaultInitialPasswordExpiration))
		  		{
					dataRow.DefaultInitialPasswordExpiration  = m_DefaultInitialPasswordExpiration;
				}
  				if(!m_MaxFailedLoginAttempts.Equals(dataRow.MaxFailedLoginAttempts))
		  		{
					dataRow.MaxFailedLoginAttempts  = m_MaxFailedLoginAttempts;
				}
  				if(!m_CDRFileRotation.Equals(dataRow.CDRFileRotation))
		  		{
					dataRow.CDRFileRotation  = m_CDRFileRotation;
				}
  				if(!m_CDRFileRotationLastWrite_Is_Null)
	  			{
					// DateTime.Equals compares ticks only, so a field and a row value that differ
					// only in DateTimeKind count as equal and the row keeps its value.
					if(dataRow.IsCDRFileRotationLastWriteNull() || (!m_CDRFileRotationLastWrite.Equals(dataRow.CDRFileRotationLastWrite)))
		  			{
	  					dataRow.CDRFileRotationLastWrite  = m_CDRFileRotationLastWrite;
					}
				}
				else
				{
					if(!dataRow.IsCDRFileRotationLastWriteNull())
					{
					  if(SetNull)
					  {
					    dataRow.SetCDRFileRotationLastWriteNull();
					  }
					}
  				}
  
  				if(!m_CDRFileRotationPostfix_Is_Null)
	  			{
					if(dataRow.IsCDRFileRotationPostfixNull() || (!m_CDRFileRotationPostfix.Equals(dataRow.CDRFileRotationPostfix)))
		  			{
	  					dataRow.CDRFileRotationPostfix  = m_CDRFileRotationPostfix;
					}
				}
				else
				{
					if(!dataRow.IsCDRFileRotationPostfixNull())
					{
					  if(SetNull)
					  {
					    dataRow.SetCDRFileRotationPostfixNull();
					  }
					}
  				}
  
  				// A null m_TenantDomain throws here and leads to the rollback in the catch block.
  				if(!m_TenantDomain.Equals(dataRow.TenantDomain))
		  		{
					dataRow.TenantDomain  = m_TenantDomain;
				}
  				if(!m_CDRRetentionDays.Equals(dataRow.CDRRetentionDays))
		  		{
					dataRow.CDRRetentionDays  = m_CDRRetentionDays;
				}
  				if(!m_MessagingSystem.Equals(dataRow.MessagingSystem))
		  		{
					dataRow.MessagingSystem  = m_MessagingSystem;
				}
  				if(!m_RecordingsRetentionDays_Is_Null)
	  			{
					if(dataRow.IsRecordingsRetentionDaysNull() || (!m_RecordingsRetentionDays.Equals(dataRow.RecordingsRetentionDays)))
		  			{
	  					dataRow.RecordingsRetentionDays  = m_RecordingsRetentionDays;
					}
				}
				else
				{
					if(!dataRow.IsRecordingsRetentionDaysNull())
					{
					  if(SetNull)
					  {
					    dataRow.SetRecordingsRetentionDaysNull();
					  }
					}
  				}
  
  				if(!m_RecordingsStorageSizeInMB_Is_Null)
	  			{
					if(dataRow.IsRecordingsStorageSizeInMBNull() || (!m_RecordingsStorageSizeInMB.Equals(dataRow.RecordingsStorageSizeInMB)))
		  			{
	  					dataRow.RecordingsStorageSizeInMB  = m_RecordingsStorageSizeInMB;
					}
				}
				else
				{
					if(!dataRow.IsRecordingsStorageSizeInMBNull())
					{
					  if(SetNull)
					  {
					    dataRow.SetRecordingsStorageSizeInMBNull();
					  }
					}
  				}
  
  				if(!m_VoiceMessageRetentionDays_Is_Null)
	  			{
					if(dataRow.IsVoiceMessageRetentionDaysNull() || (!m_VoiceMessageRetentionDays.Equals(dataRow.VoiceMessageRetentionDays)))
		  			{
	  					dataRow.VoiceMessageRetentionDays  = m_VoiceMessageRetentionDays;
					}
				}
				else
				{
					if(!dataRow.IsVoiceMessageRetentionDaysNull())
					{
					  if(SetNull)
					  {
					    dataRow.SetVoiceMessageRetentionDaysNull();
					  }
					}
  				}
  				// The remaining columns are compared and written directly, with no null handling.
  				if(!m_VoiceMessageQuotaInMegaBytes.Equals(dataRow.VoiceMessageQuotaInMegaBytes))
		  		{
					dataRow.VoiceMessageQuotaInMegaBytes  = m_VoiceMessageQuotaInMegaBytes;
				}
  				if(!m_RecFileHandling.Equals(dataRow.RecFileHandling))
		  		{
					dataRow.RecFileHandling  = m_RecFileHandling;
				}
  				if(!m_GroupVoiceMessageQuotaInMegaBytes.Equals(dataRow.GroupVoiceMessageQuotaInMegaBytes))
		  		{
					dataRow.GroupVoiceMessageQuotaInMegaBytes  = m_GroupVoiceMessageQuotaInMegaBytes;
				}
  				if(!m_ServerDefaultAppMode.Equals(dataRow.ServerDefaultAppMode))
		  		{
					dataRow.ServerDefaultAppMode  = m_ServerDefaultAppMode;
				}
  				if(!m_ServerDefaultVoiceTranscriptionEnabled.Equals(dataRow.ServerDefaultVoiceTranscriptionEnabled))
		  		{
					dataRow.ServerDefaultVoiceTranscriptionEnabled  = m_ServerDefaultVoiceTranscriptionEnabled;
				}
  

    }
    catch(Exception)
    {
      // RejectChanges undoes every uncommitted change on the row since its last AcceptChanges, not
      // only the changes made in this call. A row still in the Added state is removed from its
      // table and becomes Detached.
      if(dataRow!=null) 
      {
        dataRow.RejectChanges();
      }
      // throw; rethrows the original exception with its stack trace after the rollback.
      throw;
    }
    
  }

  /// <summary>
  /// Returns the bound row after the entry's fields have been applied to it.
  /// </summary>
  public virtual DataSetGlobalConfig.GlobalConfigRow GetBoundDataRow()
  {
    return GetBoundDataRow(true);
  }

  /// <summary>
  /// Looks the row up in DataRowStore.Instance by m_DataRowId. A Detached row, for example one
  /// removed from its table or a new row rolled back by RejectChanges, raises
  /// SDBConcurrencyException. applyChanges runs ExecuteChanges with SetNull true, but not on a
  /// Deleted row, whose current values can no longer be read or written.
  /// </summary>
  public virtual DataSetGlobalConfig.GlobalConfigRow GetBoundDataRow(bool applyChanges)
  {
    DataSetGlobalConfig.GlobalConfigRow dataRow = (DataSetGlobalConfig.GlobalConfigRow)DataRowStore.Instance[m_DataRowId].dataRow;
    if(dataRow.RowState == DataRowState.Detached)
    {
      throw new SDBConcurrencyException("TGlobalConfigEntry is no longer valid.",false);
    }
    // Skipping a Deleted row lets Delete and UpdateDataSet reach an already deleted row without
    // DeletedRowInaccessibleException.
    if(applyChanges && dataRow.RowState != DataRowState.Deleted)
    {
      ExecuteChanges(ref dataRow);
    }
    return dataRow;
  }
  

  /// <summary>
  /// Returns the DataSet holding the bound row, without applying fields or checking RowState. Any
  /// exception from the lookup, the member chain or the cast is replaced by
  /// SDBConcurrencyException, and the original exception is not kept as an inner exception.
  /// </summary>
  public virtual DataSetGlobalConfig GetBoundDataSet()
  {
    try
    {
      return (DataSetGlobalConfig)DataRowStore.Instance[m_DataRowId].dataRow.Table.DataSet;
    }
    catch(Exception)
    {
      throw new SDBConcurrencyException("TGlobalConfigEntry is no longer valid.",false);
    }
  }
  /// <summary>
  /// Builds a row in a throwaway DataSetGlobalConfig. The row is never added to that table, stays
  /// Detached and is not registered in DataRowStore, so it is a standalone copy of the fields.
  /// </summary>
  public virtual DataSetGlobalConfig.GlobalConfigRow GetUnboundDataRow()
  {
    DataSetGlobalConfig dataSet = new DataSetGlobalConfig();
    return CreateDataRow(dataSet.GlobalConfig);
  }

  /// <summary>
  /// Creates a row from the fields and adds it to dataSet's GlobalConfig table in the Added state.
  /// The entry does not become bound to the new row, since m_DataRowId is left unchanged, so later
  /// edits to the entry do not reach this row. The dataSet reference is not reassigned.
  /// </summary>
  public virtual DataSetGlobalConfig.GlobalConfigRow AddToDataSet(ref DataSetGlobalConfig dataSet)
  {
    DataSetGlobalConfig.GlobalConfigRow newDataRow = CreateDataRow(dataSet.GlobalConfig);
    // Adding can throw if the new row violates a constraint of the table, in which case the row is
    // not added.
    dataSet.GlobalConfig.AddGlobalConfigRow(newDataRow);
    return newDataRow;
  }

  /// <summary>
  /// Applies the fields to the bound row, then deletes it. A row in the Added state is removed
  /// outright by DataRow.Delete and becomes Detached, so later GetBoundDataRow calls for this entry
  /// throw SDBConcurrencyException. Other rows stay in the table marked Deleted until changes are
  /// accepted.
  /// </summary>
  public virtual void Delete()
  {
    DataSetGlobalConfig.GlobalConfigRow dataRow = GetBoundDataRow();
    dataRow.Delete();
  }

  
  /// <summary>
  /// Has no body, so the enum's SetForeignKey loop has no effect on entries of this type.
  /// </summary>
  public virtual void SetForeignKey()
  {
  }
  
}
  // All Entries
  
  [System.Runtime.Serialization.DataMemberAttribute()]
  public TGlobalConfigEntry[] GlobalConfigEntries;
  /// <summary>
  /// Entries whose bound rows UpdateDataSet marks deleted. Every row-based constructor sets this to
  /// an empty array, and it is serialized alongside GlobalConfigEntries, which holds the entries to
  /// insert or update.
  /// </summary>
  [System.Runtime.Serialization.DataMemberAttribute()]
  public TGlobalConfigEntry[] GlobalConfigDeletedEntries;

}



}
