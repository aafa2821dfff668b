// Typed DataSet DataSetGlobalConfig: the tables and rows its data managers fill from and write to the configuration database.
using System;
using System.Data;

namespace SWConfigDataLib.Datamanager
{
    public partial class DataSetGlobalConfig : TypedDataSet
    {
        /// <summary>
        /// The set has five tables, and the constructor body adds no relation between them, so no
        /// row here reaches another table's rows through a relation. Four of the tables record
        /// "GlobalConfig" under DbTable and carry column subsets of the GlobalConfig schema.
        /// Because each DataTable holds its own rows, a value edited in one of them stays unchanged
        /// in the others.
        /// </summary>
        public DataSetGlobalConfig() : base("DataSetGlobalConfig", new GlobalConfigDataTable(), new GlobalConfigReadOnlyDataTable(), new ServerPropertiesGeneralDataTable(), new ServerPropertiesRecordingDataTable(), new ServerPropertiesSIPDataTable())
        {
        }

        /// <summary>
        /// Looked up by the name "GlobalConfig" on every access. That string must match the name
        /// the table passes to its base constructor, and the other four accessors follow the same
        /// rule with their own names.
        /// </summary>
        public GlobalConfigDataTable GlobalConfig => Table<GlobalConfigDataTable>("GlobalConfig");

        public class GlobalConfigDataTable : TypedTable<GlobalConfigRow>
        {
            /// <summary>
            /// EntryID is written with + here and with ! in the other four tables, and this is the
            /// only one of the five tables that sets no DbTable. Most columns written without ! get
            /// an Is...Null and Set...Null pair on GlobalConfigRow, but RecFileHandling does not.
            /// Several columns have no typed property on the row at all, among them the mail and
            /// SMTP settings, S3Url, S3CredentialId, SMTPCredentialsId and the ...MaxDays and
            /// ...MaxQuota columns.
            /// </summary>
            public GlobalConfigDataTable() : base("GlobalConfig", "EntryID", "EntryID:int+ NumberRangeStart:string! NumberRangeEnd:string! DefaultVoiceMailFile:string VoiceMailRecCodec:byte DefaultRedialListLen:int DefaultPhoneCallListLen:int LCROwnProviderRateId:string LCREnabled:bool! MailServer:string SMTPUser:string SMTPPassword:bytes UseSMTPAuthentication:bool! VoiceMailSenderAddress:string HoldMusicFile:string LogCDRMode:byte! CDRFileFolder:string MaxCDRFileSize:int DefaultSkinFileName:string ChargingUnitValue:float ChargingUnitCurrency:string VoicemailRetrievalDefaultSSL:bool! LastCallId:int LastCDRFileId:int HoldmusicVolume:short SIPAuthMode:byte! LoginDeviceType:byte! NonDeliverableNumber:string CDRDBConn:string HiddenCDRNumberDigits:byte! SmtpWithTls:bool! SmtpPort:int! RecEnabled:bool RecFolder:string RecCodec:byte RecDTMFOn:string RecDTMFOff:string RecAll:bool RecAutoNumbers:string RecDirections:byte RecFileHandling:int RecordingsStorageSizeInMB:int DefaultSIPRealm:string DefaultConversationRecordingPath:string StunServer:string StunServerPort:short MediaEncryptionType:short! TransparentCodecModeDisabled:bool! Default_CodecG711:bool! Default_CodecG711_A_law:bool! Default_CodecG722:bool! Default_CodecG729:bool! Default_CodecT38:bool! Default_CodecTransparentMode:bool! DefaultPasswordPolicyEnabled:byte! DefaultInitialPasswordExpiration:byte! MaxFailedLoginAttempts:short! CDRFileRotation:bool! CDRFileRotationLastWrite:DateTime CDRFileRotationPostfix:DateTime TenantDomain:string! CDRRetentionDays:int! CDRRetentionMaxDays:int! MessagingSystem:int! RecordingsRetentionDays:int RecordingsRetentionMaxDays:int S3Url:string S3CredentialId:int VoiceMessageRetentionDays:int VoiceMessageRetentionMaxDays:int VoiceMessageQuotaInMegaBytes:int! VoiceMessageMaxQuotaInMegaBytes:int! GroupVoiceMessageQuotaInMegaBytes:int! GroupVoiceMessageMaxQuotaInMegaBytes:int! ServerDefaultAppMode:int! ServerDefaultVoiceTranscriptionEnabled:int! SMTPCredentialsId:int MailMode:byte!") { }
            public GlobalConfigRow NewGlobalConfigRow() => NewTypedRow();
            /// <summary>
            /// Goes through DataRowCollection.Add, which throws if the row is already in this table
            /// or belongs to another table. Each row from NewGlobalConfigRow is therefore added
            /// once, and only here.
            /// </summary>
            public void AddGlobalConfigRow(GlobalConfigRow row) => Rows.Add(row);
        }

        /// <summary>
        /// Columns without a property here are read and written through the indexer, as
        /// row["SmtpPort"]. The ...MaxDays and ...MaxQuota values also have typed properties on
        /// GlobalConfigReadOnlyRow.
        /// </summary>
        public class GlobalConfigRow : TypedRow
        {
            /// <summary>
            /// Internal, so rows come from the table, for example through NewGlobalConfigRow, and
            /// are never constructed outside this assembly.
            /// </summary>
            internal GlobalConfigRow(DataRowBuilder builder) : base(builder) { }
            public int EntryID { get => F<int>("EntryID"); set => this["EntryID"] = value; }
            /// <summary>
            /// NumberRangeStart and NumberRangeEnd are strings written with !, and the row has no
            /// null helpers for them.
            /// </summary>
            public string NumberRangeStart { get => F<string>("NumberRangeStart"); set => this["NumberRangeStart"] = value; }
            public string NumberRangeEnd { get => F<string>("NumberRangeEnd"); set => this["NumberRangeEnd"] = value; }
            public string DefaultVoiceMailFile { get => F<string>("DefaultVoiceMailFile"); set => this["DefaultVoiceMailFile"] = value; }
            /// <summary>
            /// A byte column that may be empty. IsVoiceMailRecCodecNull tells an empty value apart,
            /// and because the byte setter cannot take null, SetVoiceMailRecCodecNull is the typed
            /// way to empty the column.
            /// </summary>
            public byte VoiceMailRecCodec { get => F<byte>("VoiceMailRecCodec"); set => this["VoiceMailRecCodec"] = value; }
            public int DefaultRedialListLen { get => F<int>("DefaultRedialListLen"); set => this["DefaultRedialListLen"] = value; }
            public int DefaultPhoneCallListLen { get => F<int>("DefaultPhoneCallListLen"); set => this["DefaultPhoneCallListLen"] = value; }
            public string LCROwnProviderRateId { get => F<string>("LCROwnProviderRateId"); set => this["LCROwnProviderRateId"] = value; }
            /// <summary>
            /// Written with !, like VoicemailRetrievalDefaultSSL below, so unlike RecEnabled it has
            /// no empty state and no null helpers.
            /// </summary>
            public bool LCREnabled { get => F<bool>("LCREnabled"); set => this["LCREnabled"] = value; }
            public string HoldMusicFile { get => F<string>("HoldMusicFile"); set => this["HoldMusicFile"] = value; }
            /// <summary>
            /// Written with !, and the row gives no way to empty it. Like every byte column, it
            /// holds 0 to 255.
            /// </summary>
            public byte LogCDRMode { get => F<byte>("LogCDRMode"); set => this["LogCDRMode"] = value; }
            public string CDRFileFolder { get => F<string>("CDRFileFolder"); set => this["CDRFileFolder"] = value; }
            public int MaxCDRFileSize { get => F<int>("MaxCDRFileSize"); set => this["MaxCDRFileSize"] = value; }
            public string DefaultSkinFileName { get => F<string>("DefaultSkinFileName"); set => this["DefaultSkinFileName"] = value; }
            /// <summary>
            /// Single precision, about seven significant digits. For example, 0.1 is stored as the
            /// nearest float, which reads 0.10000000149011612 once widened to double.
            /// ChargingUnitCurrency is a separate nullable string, so either one can be empty
            /// without the other.
            /// </summary>
            public float ChargingUnitValue { get => F<float>("ChargingUnitValue"); set => this["ChargingUnitValue"] = value; }
            public string ChargingUnitCurrency { get => F<string>("ChargingUnitCurrency"); set => this["ChargingUnitCurrency"] = value; }
            public bool VoicemailRetrievalDefaultSSL { get => F<bool>("VoicemailRetrievalDefaultSSL"); set => this["VoicemailRetrievalDefaultSSL"] = value; }
            /// <summary>
            /// Both ids may be empty, so check IsLastCallIdNull and IsLastCDRFileIdNull before
            /// using them.
            /// </summary>
            public int LastCallId { get => F<int>("LastCallId"); set => this["LastCallId"] = value; }
            public int LastCDRFileId { get => F<int>("LastCDRFileId"); set => this["LastCDRFileId"] = value; }
            /// <summary>
            /// A short holds -32768 to 32767, so a larger int must be cast first. An unchecked cast
            /// of 40000 gives 40000 - 65536 = -25536. The column may also be empty; see
            /// IsHoldmusicVolumeNull.
            /// </summary>
            public short HoldmusicVolume { get => F<short>("HoldmusicVolume"); set => this["HoldmusicVolume"] = value; }
            public byte SIPAuthMode { get => F<byte>("SIPAuthMode"); set => this["SIPAuthMode"] = value; }
            /// <summary>
            /// SIPAuthMode and LoginDeviceType are bytes written with !. They hold 0 to 255 and
            /// have no typed way to be emptied.
            /// </summary>
            public byte LoginDeviceType { get => F<byte>("LoginDeviceType"); set => this["LoginDeviceType"] = value; }
            public string NonDeliverableNumber { get => F<string>("NonDeliverableNumber"); set => this["NonDeliverableNumber"] = value; }
            public string CDRDBConn { get => F<string>("CDRDBConn"); set => this["CDRDBConn"] = value; }
            /// <summary>
            /// A byte written with !, so it holds 0 to 255 and has no typed way to be emptied.
            /// </summary>
            public byte HiddenCDRNumberDigits { get => F<byte>("HiddenCDRNumberDigits"); set => this["HiddenCDRNumberDigits"] = value; }
            /// <summary>
            /// RecEnabled and RecAll below are nullable bools, so each has three states: true,
            /// false or empty, with empty tested by IsRecEnabledNull or IsRecAllNull. The Rec
            /// columns appear again under the same names in ServerPropertiesGeneral and
            /// ServerPropertiesRecording.
            /// </summary>
            public bool RecEnabled { get => F<bool>("RecEnabled"); set => this["RecEnabled"] = value; }
            public string RecFolder { get => F<string>("RecFolder"); set => this["RecFolder"] = value; }
            public byte RecCodec { get => F<byte>("RecCodec"); set => this["RecCodec"] = value; }
            public string RecDTMFOn { get => F<string>("RecDTMFOn"); set => this["RecDTMFOn"] = value; }
            public string RecDTMFOff { get => F<string>("RecDTMFOff"); set => this["RecDTMFOff"] = value; }
            public bool RecAll { get => F<bool>("RecAll"); set => this["RecAll"] = value; }
            public string RecAutoNumbers { get => F<string>("RecAutoNumbers"); set => this["RecAutoNumbers"] = value; }
            public byte RecDirections { get => F<byte>("RecDirections"); set => this["RecDirections"] = value; }
            /// <summary>
            /// RecFileHandling is written without ! in the schema, yet this row has no typed null
            /// check or clear for it.
            /// </summary>
            public int RecFileHandling { get => F<int>("RecFileHandling"); set => this["RecFileHandling"] = value; }
            public int RecordingsStorageSizeInMB { get => F<int>("RecordingsStorageSizeInMB"); set => this["RecordingsStorageSizeInMB"] = value; }
            /// <summary>
            /// DefaultSIPRealm and DefaultConversationRecordingPath are nullable strings, each with
            /// a check and a clear among the pairs below.
            /// </summary>
            public string DefaultSIPRealm { get => F<string>("DefaultSIPRealm"); set => this["DefaultSIPRealm"] = value; }
            public string DefaultConversationRecordingPath { get => F<string>("DefaultConversationRecordingPath"); set => this["DefaultConversationRecordingPath"] = value; }
            /// <summary>
            /// StunServer and StunServerPort are nullable independently, so one can be set while
            /// the other is empty; check both.
            /// </summary>
            public string StunServer { get => F<string>("StunServer"); set => this["StunServer"] = value; }
            public short StunServerPort { get => F<short>("StunServerPort"); set => this["StunServerPort"] = value; }
            /// <summary>
            /// MediaEncryptionType and the codec flags after it are written with !, and the row
            /// gives no way to empty them, so each flag is always true or false.
            /// </summary>
            public short MediaEncryptionType { get => F<short>("MediaEncryptionType"); set => this["MediaEncryptionType"] = value; }
            public bool TransparentCodecModeDisabled { get => F<bool>("TransparentCodecModeDisabled"); set => this["TransparentCodecModeDisabled"] = value; }
            public bool Default_CodecG711 { get => F<bool>("Default_CodecG711"); set => this["Default_CodecG711"] = value; }
            public bool Default_CodecG711_A_law { get => F<bool>("Default_CodecG711_A_law"); set => this["Default_CodecG711_A_law"] = value; }
            public bool Default_CodecG722 { get => F<bool>("Default_CodecG722"); set => this["Default_CodecG722"] = value; }
            public bool Default_CodecG729 { get => F<bool>("Default_CodecG729"); set => this["Default_CodecG729"] = value; }
            public bool Default_CodecT38 { get => F<bool>("Default_CodecT38"); set => this["Default_CodecT38"] = value; }
            public bool Default_CodecTransparentMode { get => F<bool>("Default_CodecTransparentMode"); set => this["Default_CodecTransparentMode"] = value; }
            /// <summary>
            /// Declared byte, not bool, so these two columns hold any value from 0 to 255.
            /// </summary>
            public byte DefaultPasswordPolicyEnabled { get => F<byte>("DefaultPasswordPolicyEnabled"); set => this["DefaultPasswordPolicyEnabled"] = value; }
            public byte DefaultInitialPasswordExpiration { get => F<byte>("DefaultInitialPasswordExpiration"); set => this["DefaultInitialPasswordExpiration"] = value; }
            public short MaxFailedLoginAttempts { get => F<short>("MaxFailedLoginAttempts"); set => this["MaxFailedLoginAttempts"] = value; }
            /// <summary>
            /// This flag is written with !, while the two DateTime columns after it may be empty
            /// and have Is...Null and Set...Null pairs.
            /// </summary>
            public bool CDRFileRotation { get => F<bool>("CDRFileRotation"); set => this["CDRFileRotation"] = value; }
            public DateTime CDRFileRotationLastWrite { get => F<DateTime>("CDRFileRotationLastWrite"); set => this["CDRFileRotationLastWrite"] = value; }
            public DateTime CDRFileRotationPostfix { get => F<DateTime>("CDRFileRotationPostfix"); set => this["CDRFileRotationPostfix"] = value; }
            /// <summary>
            /// TenantDomain and the ints that follow are written with ! and have no null helpers,
            /// except RecordingsRetentionDays and VoiceMessageRetentionDays.
            /// </summary>
            public string TenantDomain { get => F<string>("TenantDomain"); set => this["TenantDomain"] = value; }
            /// <summary>
            /// The matching CDRRetentionMaxDays column has no property here;
            /// GlobalConfigReadOnlyRow exposes it.
            /// </summary>
            public int CDRRetentionDays { get => F<int>("CDRRetentionDays"); set => this["CDRRetentionDays"] = value; }
            public int MessagingSystem { get => F<int>("MessagingSystem"); set => this["MessagingSystem"] = value; }
            public int RecordingsRetentionDays { get => F<int>("RecordingsRetentionDays"); set => this["RecordingsRetentionDays"] = value; }
            public int VoiceMessageRetentionDays { get => F<int>("VoiceMessageRetentionDays"); set => this["VoiceMessageRetentionDays"] = value; }
            /// <summary>
            /// The personal and group voice message quotas are ints written with !. Their
            /// ...MaxQuotaInMegaBytes partners are typed only on GlobalConfigReadOnlyRow.
            /// </summary>
            public int VoiceMessageQuotaInMegaBytes { get => F<int>("VoiceMessageQuotaInMegaBytes"); set => this["VoiceMessageQuotaInMegaBytes"] = value; }
            public int GroupVoiceMessageQuotaInMegaBytes { get => F<int>("GroupVoiceMessageQuotaInMegaBytes"); set => this["GroupVoiceMessageQuotaInMegaBytes"] = value; }
            public int ServerDefaultAppMode { get => F<int>("ServerDefaultAppMode"); set => this["ServerDefaultAppMode"] = value; }
            /// <summary>
            /// Declared int, not bool, so it can hold any int value, not just two states.
            /// </summary>
            public int ServerDefaultVoiceTranscriptionEnabled { get => F<int>("ServerDefaultVoiceTranscriptionEnabled"); set => this["ServerDefaultVoiceTranscriptionEnabled"] = value; }
            /// <summary>
            /// The pairs below are listed alphabetically, not in schema order. Each Is...Null
            /// reports whether the column holds DBNull, and each Set...Null writes DBNull.Value,
            /// the DataRow marker for an empty value. For value-type columns this is the only typed
            /// way to empty them, since their setters cannot take null. Because the typed
            /// properties read through F, check the Is...Null method before reading a column that
            /// may be empty.
            /// </summary>
            public bool IsCDRDBConnNull() => IsNull("CDRDBConn");
            public void SetCDRDBConnNull() => this["CDRDBConn"] = DBNull.Value;
            public bool IsCDRFileFolderNull() => IsNull("CDRFileFolder");
            public void SetCDRFileFolderNull() => this["CDRFileFolder"] = DBNull.Value;
            /// <summary>
            /// The two CDR rotation DateTime columns can be emptied, while the CDRFileRotation flag
            /// itself cannot.
            /// </summary>
            public bool IsCDRFileRotationLastWriteNull() => IsNull("CDRFileRotationLastWrite");
            public void SetCDRFileRotationLastWriteNull() => this["CDRFileRotationLastWrite"] = DBNull.Value;
            public bool IsCDRFileRotationPostfixNull() => IsNull("CDRFileRotationPostfix");
            public void SetCDRFileRotationPostfixNull() => this["CDRFileRotationPostfix"] = DBNull.Value;
            public bool IsChargingUnitCurrencyNull() => IsNull("ChargingUnitCurrency");
            public void SetChargingUnitCurrencyNull() => this["ChargingUnitCurrency"] = DBNull.Value;
            public bool IsChargingUnitValueNull() => IsNull("ChargingUnitValue");
            public void SetChargingUnitValueNull() => this["ChargingUnitValue"] = DBNull.Value;
            public bool IsDefaultConversationRecordingPathNull() => IsNull("DefaultConversationRecordingPath");
            public void SetDefaultConversationRecordingPathNull() => this["DefaultConversationRecordingPath"] = DBNull.Value;
            public bool IsDefaultPhoneCallListLenNull() => IsNull("DefaultPhoneCallListLen");
            public void SetDefaultPhoneCallListLenNull() => this["DefaultPhoneCallListLen"] = DBNull.Value;
            public bool IsDefaultRedialListLenNull() => IsNull("DefaultRedialListLen");
            public void SetDefaultRedialListLenNull() => this["DefaultRedialListLen"] = DBNull.Value;
            public bool IsDefaultSIPRealmNull() => IsNull("DefaultSIPRealm");
            public void SetDefaultSIPRealmNull() => this["DefaultSIPRealm"] = DBNull.Value;
            public bool IsDefaultSkinFileNameNull() => IsNull("DefaultSkinFileName");
            public void SetDefaultSkinFileNameNull() => this["DefaultSkinFileName"] = DBNull.Value;
            public bool IsDefaultVoiceMailFileNull() => IsNull("DefaultVoiceMailFile");
            public void SetDefaultVoiceMailFileNull() => this["DefaultVoiceMailFile"] = DBNull.Value;
            public bool IsHoldMusicFileNull() => IsNull("HoldMusicFile");
            public void SetHoldMusicFileNull() => this["HoldMusicFile"] = DBNull.Value;
            public bool IsHoldmusicVolumeNull() => IsNull("HoldmusicVolume");
            public void SetHoldmusicVolumeNull() => this["HoldmusicVolume"] = DBNull.Value;
            public bool IsLCROwnProviderRateIdNull() => IsNull("LCROwnProviderRateId");
            public void SetLCROwnProviderRateIdNull() => this["LCROwnProviderRateId"] = DBNull.Value;
            public bool IsLastCDRFileIdNull() => IsNull("LastCDRFileId");
            public void SetLastCDRFileIdNull() => this["LastCDRFileId"] = DBNull.Value;
            public bool IsLastCallIdNull() => IsNull("LastCallId");
            public void SetLastCallIdNull() => this["LastCallId"] = DBNull.Value;
            public bool IsMaxCDRFileSizeNull() => IsNull("MaxCDRFileSize");
            public void SetMaxCDRFileSizeNull() => this["MaxCDRFileSize"] = DBNull.Value;
            public bool IsNonDeliverableNumberNull() => IsNull("NonDeliverableNumber");
            public void SetNonDeliverableNumberNull() => this["NonDeliverableNumber"] = DBNull.Value;
            /// <summary>
            /// Emptying RecAll or RecEnabled gives the third state beside true and false.
            /// </summary>
            public bool IsRecAllNull() => IsNull("RecAll");
            public void SetRecAllNull() => this["RecAll"] = DBNull.Value;
            public bool IsRecAutoNumbersNull() => IsNull("RecAutoNumbers");
            public void SetRecAutoNumbersNull() => this["RecAutoNumbers"] = DBNull.Value;
            public bool IsRecCodecNull() => IsNull("RecCodec");
            public void SetRecCodecNull() => this["RecCodec"] = DBNull.Value;
            public bool IsRecDTMFOffNull() => IsNull("RecDTMFOff");
            public void SetRecDTMFOffNull() => this["RecDTMFOff"] = DBNull.Value;
            public bool IsRecDTMFOnNull() => IsNull("RecDTMFOn");
            public void SetRecDTMFOnNull() => this["RecDTMFOn"] = DBNull.Value;
            public bool IsRecDirectionsNull() => IsNull("RecDirections");
            public void SetRecDirectionsNull() => this["RecDirections"] = DBNull.Value;
            public bool IsRecEnabledNull() => IsNull("RecEnabled");
            public void SetRecEnabledNull() => this["RecEnabled"] = DBNull.Value;
            public bool IsRecFolderNull() => IsNull("RecFolder");
            public void SetRecFolderNull() => this["RecFolder"] = DBNull.Value;
            /// <summary>
            /// RecordingsRetentionDays and VoiceMessageRetentionDays are the only retention columns
            /// of this row that can be emptied.
            /// </summary>
            public bool IsRecordingsRetentionDaysNull() => IsNull("RecordingsRetentionDays");
            public void SetRecordingsRetentionDaysNull() => this["RecordingsRetentionDays"] = DBNull.Value;
            public bool IsRecordingsStorageSizeInMBNull() => IsNull("RecordingsStorageSizeInMB");
            public void SetRecordingsStorageSizeInMBNull() => this["RecordingsStorageSizeInMB"] = DBNull.Value;
            public bool IsStunServerNull() => IsNull("StunServer");
            public void SetStunServerNull() => this["StunServer"] = DBNull.Value;
            public bool IsStunServerPortNull() => IsNull("StunServerPort");
            public void SetStunServerPortNull() => this["StunServerPort"] = DBNull.Value;
            public bool IsVoiceMailRecCodecNull() => IsNull("VoiceMailRecCodec");
            public void SetVoiceMailRecCodecNull() => this["VoiceMailRecCodec"] = DBNull.Value;
            public bool IsVoiceMessageRetentionDaysNull() => IsNull("VoiceMessageRetentionDays");
            public void SetVoiceMessageRetentionDaysNull() => this["VoiceMessageRetentionDays"] = DBNull.Value;
        }

        /// <summary>
        /// Projects the retention and quota columns of GlobalConfig, including the ...MaxDays and
        /// ...MaxQuota values that GlobalConfigRow has no properties for.
        /// </summary>
        public GlobalConfigReadOnlyDataTable GlobalConfigReadOnly => Table<GlobalConfigReadOnlyDataTable>("GlobalConfigReadOnly");

        public class GlobalConfigReadOnlyDataTable : TypedTable<GlobalConfigReadOnlyRow>
        {
            /// <summary>
            /// DbTable is set to "GlobalConfig", so this table stands for that database table under
            /// another name. EntryID is written with !, not +, and the table has no New or Add
            /// helpers.
            /// </summary>
            public GlobalConfigReadOnlyDataTable() : base("GlobalConfigReadOnly", "EntryID", "EntryID:int! CDRRetentionDays:int! CDRRetentionMaxDays:int! RecordingsRetentionDays:int RecordingsRetentionMaxDays:int VoiceMessageRetentionDays:int VoiceMessageRetentionMaxDays:int VoiceMessageQuotaInMegaBytes:int! VoiceMessageMaxQuotaInMegaBytes:int! GroupVoiceMessageQuotaInMegaBytes:int! GroupVoiceMessageMaxQuotaInMegaBytes:int!") { ExtendedProperties["DbTable"] = "GlobalConfig"; }
        }

        /// <summary>
        /// Despite the name, every property here has a setter, and nothing in this class refuses a
        /// write.
        /// </summary>
        public class GlobalConfigReadOnlyRow : TypedRow
        {
            internal GlobalConfigReadOnlyRow(DataRowBuilder builder) : base(builder) { }
            public int EntryID { get => F<int>("EntryID"); set => this["EntryID"] = value; }
            public int CDRRetentionDays { get => F<int>("CDRRetentionDays"); set => this["CDRRetentionDays"] = value; }
            /// <summary>
            /// CDRRetentionMaxDays is written with !, as are the four quota columns below. The
            /// recordings and voice message retention pairs may be empty.
            /// </summary>
            public int CDRRetentionMaxDays { get => F<int>("CDRRetentionMaxDays"); set => this["CDRRetentionMaxDays"] = value; }
            public int RecordingsRetentionDays { get => F<int>("RecordingsRetentionDays"); set => this["RecordingsRetentionDays"] = value; }
            /// <summary>
            /// May be empty. IsRecordingsRetentionMaxDaysNull tests for that, but the row has no
            /// SetRecordingsRetentionMaxDaysNull, so this column cannot be emptied through a typed
            /// method.
            /// </summary>
            public int RecordingsRetentionMaxDays { get => F<int>("RecordingsRetentionMaxDays"); set => this["RecordingsRetentionMaxDays"] = value; }
            public int VoiceMessageRetentionDays { get => F<int>("VoiceMessageRetentionDays"); set => this["VoiceMessageRetentionDays"] = value; }
            public int VoiceMessageRetentionMaxDays { get => F<int>("VoiceMessageRetentionMaxDays"); set => this["VoiceMessageRetentionMaxDays"] = value; }
            /// <summary>
            /// All four quota columns are written with !, so this row has no null helpers for them.
            /// </summary>
            public int VoiceMessageQuotaInMegaBytes { get => F<int>("VoiceMessageQuotaInMegaBytes"); set => this["VoiceMessageQuotaInMegaBytes"] = value; }
            public int VoiceMessageMaxQuotaInMegaBytes { get => F<int>("VoiceMessageMaxQuotaInMegaBytes"); set => this["VoiceMessageMaxQuotaInMegaBytes"] = value; }
            public int GroupVoiceMessageQuotaInMegaBytes { get => F<int>("GroupVoiceMessageQuotaInMegaBytes"); set => this["GroupVoiceMessageQuotaInMegaBytes"] = value; }
            public int GroupVoiceMessageMaxQuotaInMegaBytes { get => F<int>("GroupVoiceMessageMaxQuotaInMegaBytes"); set => this["GroupVoiceMessageMaxQuotaInMegaBytes"] = value; }
            public bool IsRecordingsRetentionDaysNull() => IsNull("RecordingsRetentionDays");
            public void SetRecordingsRetentionDaysNull() => this["RecordingsRetentionDays"] = DBNull.Value;
            public bool IsRecordingsRetentionMaxDaysNull() => IsNull("RecordingsRetentionMaxDays");
            public bool IsVoiceMessageRetentionDaysNull() => IsNull("VoiceMessageRetentionDays");
            public void SetVoiceMessageRetentionDaysNull() => this["VoiceMessageRetentionDays"] = DBNull.Value;
            /// <summary>
            /// VoiceMessageRetentionMaxDays, by contrast, has both a check and a clear.
            /// </summary>
            public bool IsVoiceMessageRetentionMaxDaysNull() => IsNull("VoiceMessageRetentionMaxDays");
            public void SetVoiceMessageRetentionMaxDaysNull() => this["VoiceMessageRetentionMaxDays"] = DBNull.Value;
        }

        /// <summary>
        /// Holds a subset of the GlobalConfig columns. It leaves out the SIP and codec settings,
        /// RecFileHandling, RecordingsStorageSizeInMB, the mail settings and the retention and
        /// quota columns. It keeps the Rec columns that ServerPropertiesRecording also carries.
        /// </summary>
        public ServerPropertiesGeneralDataTable ServerPropertiesGeneral => Table<ServerPropertiesGeneralDataTable>("ServerPropertiesGeneral");

        public class ServerPropertiesGeneralDataTable : TypedTable<ServerPropertiesGeneralRow>
        {
            /// <summary>
            /// DbTable is "GlobalConfig", and EntryID is written with ! here, not +.
            /// </summary>
            public ServerPropertiesGeneralDataTable() : base("ServerPropertiesGeneral", "EntryID", "EntryID:int! NumberRangeStart:string! NumberRangeEnd:string! DefaultVoiceMailFile:string VoiceMailRecCodec:byte DefaultRedialListLen:int DefaultPhoneCallListLen:int LCROwnProviderRateId:string LCREnabled:bool! HoldMusicFile:string LogCDRMode:byte! CDRFileFolder:string MaxCDRFileSize:int DefaultSkinFileName:string ChargingUnitValue:float ChargingUnitCurrency:string VoicemailRetrievalDefaultSSL:bool! LastCallId:int LastCDRFileId:int HoldmusicVolume:short LoginDeviceType:byte! NonDeliverableNumber:string CDRDBConn:string HiddenCDRNumberDigits:byte! RecEnabled:bool RecFolder:string RecCodec:byte RecDTMFOn:string RecDTMFOff:string RecAll:bool RecAutoNumbers:string RecDirections:byte DefaultConversationRecordingPath:string") { ExtendedProperties["DbTable"] = "GlobalConfig"; }
            public ServerPropertiesGeneralRow NewServerPropertiesGeneralRow() => NewTypedRow();
            /// <summary>
            /// Like AddGlobalConfigRow, this goes through DataRowCollection.Add, so a row can be
            /// added only once, and only to the table that created it.
            /// </summary>
            public void AddServerPropertiesGeneralRow(ServerPropertiesGeneralRow row) => Rows.Add(row);
        }

        /// <summary>
        /// Every column of this table has a typed property with the same name and type as the
        /// matching one on GlobalConfigRow. When copying values between the two, carry empty values
        /// over with the Set...Null methods, since the typed setters cannot write null into
        /// value-type columns.
        /// </summary>
        public class ServerPropertiesGeneralRow : TypedRow
        {
            internal ServerPropertiesGeneralRow(DataRowBuilder builder) : base(builder) { }
            public int EntryID { get => F<int>("EntryID"); set => this["EntryID"] = value; }
            public string NumberRangeStart { get => F<string>("NumberRangeStart"); set => this["NumberRangeStart"] = value; }
            public string NumberRangeEnd { get => F<string>("NumberRangeEnd"); set => this["NumberRangeEnd"] = value; }
            public string DefaultVoiceMailFile { get => F<string>("DefaultVoiceMailFile"); set => this["DefaultVoiceMailFile"] = value; }
            public byte VoiceMailRecCodec { get => F<byte>("VoiceMailRecCodec"); set => this["VoiceMailRecCodec"] = value; }
            public int DefaultRedialListLen { get => F<int>("DefaultRedialListLen"); set => this["DefaultRedialListLen"] = value; }
            public int DefaultPhoneCallListLen { get => F<int>("DefaultPhoneCallListLen"); set => this["DefaultPhoneCallListLen"] = value; }
            public string LCROwnProviderRateId { get => F<string>("LCROwnProviderRateId"); set => this["LCROwnProviderRateId"] = value; }
            public bool LCREnabled { get => F<bool>("LCREnabled"); set => this["LCREnabled"] = value; }
            public string HoldMusicFile { get => F<string>("HoldMusicFile"); set => this["HoldMusicFile"] = value; }
            public byte LogCDRMode { get => F<byte>("LogCDRMode"); set => this["LogCDRMode"] = value; }
            public string CDRFileFolder { get => F<string>("CDRFileFolder"); set => this["CDRFileFolder"] = value; }
            public int MaxCDRFileSize { get => F<int>("MaxCDRFileSize"); set => this["MaxCDRFileSize"] = value; }
            public string DefaultSkinFileName { get => F<string>("DefaultSkinFileName"); set => this["DefaultSkinFileName"] = value; }
            public float ChargingUnitValue { get => F<float>("ChargingUnitValue"); set => this["ChargingUnitValue"] = value; }
            public string ChargingUnitCurrency { get => F<string>("ChargingUnitCurrency"); set => this["ChargingUnitCurrency"] = value; }
            public bool VoicemailRetrievalDefaultSSL { get => F<bool>("VoicemailRetrievalDefaultSSL"); set => this["VoicemailRetrievalDefaultSSL"] = value; }
            public int LastCallId { get => F<int>("LastCallId"); set => this["LastCallId"] = value; }
            public int LastCDRFileId { get => F<int>("LastCDRFileId"); set => this["LastCDRFileId"] = value; }
            public short HoldmusicVolume { get => F<short>("HoldmusicVolume"); set => this["HoldmusicVolume"] = value; }
            public byte LoginDeviceType { get => F<byte>("LoginDeviceType"); set => this["LoginDeviceType"] = value; }
            public string NonDeliverableNumber { get => F<string>("NonDeliverableNumber"); set => this["NonDeliverableNumber"] = value; }
            public string CDRDBConn { get => F<string>("CDRDBConn"); set => this["CDRDBConn"] = value; }
            public byte HiddenCDRNumberDigits { get => F<byte>("HiddenCDRNumberDigits"); set => this["HiddenCDRNumberDigits"] = value; }
            public bool RecEnabled { get => F<bool>("RecEnabled"); set => this["RecEnabled"] = value; }
            public string RecFolder { get => F<string>("RecFolder"); set => this["RecFolder"] = value; }
            public byte RecCodec { get => F<byte>("RecCodec"); set => this["RecCodec"] = value; }
            public string RecDTMFOn { get => F<string>("RecDTMFOn"); set => this["RecDTMFOn"] = value; }
            public string RecDTMFOff { get => F<string>("RecDTMFOff"); set => this["RecDTMFOff"] = value; }
            public bool RecAll { get => F<bool>("RecAll"); set => this["RecAll"] = value; }
            public string RecAutoNumbers { get => F<string>("RecAutoNumbers"); set => this["RecAutoNumbers"] = value; }
            public byte RecDirections { get => F<byte>("RecDirections"); set => this["RecDirections"] = value; }
            public string DefaultConversationRecordingPath { get => F<string>("DefaultConversationRecordingPath"); set => this["DefaultConversationRecordingPath"] = value; }
            /// <summary>
            /// Alphabetical like the GlobalConfigRow pairs, and covering every column this table
            /// writes without !.
            /// </summary>
            public bool IsCDRDBConnNull() => IsNull("CDRDBConn");
            public void SetCDRDBConnNull() => this["CDRDBConn"] = DBNull.Value;
            public bool IsCDRFileFolderNull() => IsNull("CDRFileFolder");
            public void SetCDRFileFolderNull() => this["CDRFileFolder"] = DBNull.Value;
            public bool IsChargingUnitCurrencyNull() => IsNull("ChargingUnitCurrency");
            public void SetChargingUnitCurrencyNull() => this["ChargingUnitCurrency"] = DBNull.Value;
            public bool IsChargingUnitValueNull() => IsNull("ChargingUnitValue");
            public void SetChargingUnitValueNull() => this["ChargingUnitValue"] = DBNull.Value;
            public bool IsDefaultConversationRecordingPathNull() => IsNull("DefaultConversationRecordingPath");
            public void SetDefaultConversationRecordingPathNull() => this["DefaultConversationRecordingPath"] = DBNull.Value;
            public bool IsDefaultPhoneCallListLenNull() => IsNull("DefaultPhoneCallListLen");
            public void SetDefaultPhoneCallListLenNull() => this["DefaultPhoneCallListLen"] = DBNull.Value;
            public bool IsDefaultRedialListLenNull() => IsNull("DefaultRedialListLen");
            public void SetDefaultRedialListLenNull() => this["DefaultRedialListLen"] = DBNull.Value;
            public bool IsDefaultSkinFileNameNull() => IsNull("DefaultSkinFileName");
            public void SetDefaultSkinFileNameNull() => this["DefaultSkinFileName"] = DBNull.Value;
            public bool IsDefaultVoiceMailFileNull() => IsNull("DefaultVoiceMailFile");
            public void SetDefaultVoiceMailFileNull() => this["DefaultVoiceMailFile"] = DBNull.Value;
            public bool IsHoldMusicFileNull() => IsNull("HoldMusicFile");
            public void SetHoldMusicFileNull() => this["HoldMusicFile"] = DBNull.Value;
            public bool IsHoldmusicVolumeNull() => IsNull("HoldmusicVolume");
            public void SetHoldmusicVolumeNull() => this["HoldmusicVolume"] = DBNull.Value;
            public bool IsLCROwnProviderRateIdNull() => IsNull("LCROwnProviderRateId");
            public void SetLCROwnProviderRateIdNull() => this["LCROwnProviderRateId"] = DBNull.Value;
            public bool IsLastCDRFileIdNull() => IsNull("LastCDRFileId");
            public void SetLastCDRFileIdNull() => this["LastCDRFileId"] = DBNull.Value;
            public bool IsLastCallIdNull() => IsNull("LastCallId");
            public void SetLastCallIdNull() => this["LastCallId"] = DBNull.Value;
            public bool IsMaxCDRFileSizeNull() => IsNull("MaxCDRFileSize");
            public void SetMaxCDRFileSizeNull() => this["MaxCDRFileSize"] = DBNull.Value;
            public bool IsNonDeliverableNumberNull() => IsNull("NonDeliverableNumber");
            public void SetNonDeliverableNumberNull() => this["NonDeliverableNumber"] = DBNull.Value;
            public bool IsRecAllNull() => IsNull("RecAll");
            public void SetRecAllNull() => this["RecAll"] = DBNull.Value;
            public bool IsRecAutoNumbersNull() => IsNull("RecAutoNumbers");
            public void SetRecAutoNumbersNull() => this["RecAutoNumbers"] = DBNull.Value;
            public bool IsRecCodecNull() => IsNull("RecCodec");
            public void SetRecCodecNull() => this["RecCodec"] = DBNull.Value;
            public bool IsRecDTMFOffNull() => IsNull("RecDTMFOff");
            public void SetRecDTMFOffNull() => this["RecDTMFOff"] = DBNull.Value;
            public bool IsRecDTMFOnNull() => IsNull("RecDTMFOn");
            public void SetRecDTMFOnNull() => this["RecDTMFOn"] = DBNull.Value;
            public bool IsRecDirectionsNull() => IsNull("RecDirections");
            public void SetRecDirectionsNull() => this["RecDirections"] = DBNull.Value;
            public bool IsRecEnabledNull() => IsNull("RecEnabled");
            public void SetRecEnabledNull() => this["RecEnabled"] = DBNull.Value;
            public bool IsRecFolderNull() => IsNull("RecFolder");
            public void SetRecFolderNull() => this["RecFolder"] = DBNull.Value;
            public bool IsVoiceMailRecCodecNull() => IsNull("VoiceMailRecCodec");
            public void SetVoiceMailRecCodecNull() => this["VoiceMailRecCodec"] = DBNull.Value;
        }

        /// <summary>
        /// Carries the recording columns of GlobalConfig, including RecFileHandling and
        /// RecordingsStorageSizeInMB, which ServerPropertiesGeneral leaves out.
        /// </summary>
        public ServerPropertiesRecordingDataTable ServerPropertiesRecording => Table<ServerPropertiesRecordingDataTable>("ServerPropertiesRecording");

        public class ServerPropertiesRecordingDataTable : TypedTable<ServerPropertiesRecordingRow>
        {
            /// <summary>
            /// DbTable is "GlobalConfig". The table has no New or Add helpers, and its row type
            /// offers typed access only to EntryID.
            /// </summary>
            public ServerPropertiesRecordingDataTable() : base("ServerPropertiesRecording", "EntryID", "EntryID:int! RecEnabled:bool RecFolder:string RecCodec:byte RecDTMFOn:string RecDTMFOff:string RecAll:bool RecAutoNumbers:string RecDirections:byte RecFileHandling:int RecordingsStorageSizeInMB:int DefaultConversationRecordingPath:string") { ExtendedProperties["DbTable"] = "GlobalConfig"; }
        }

        public class ServerPropertiesRecordingRow : TypedRow
        {
            internal ServerPropertiesRecordingRow(DataRowBuilder builder) : base(builder) { }
            /// <summary>
            /// Only EntryID is typed. Every other column is read and written through the indexer,
            /// as row["RecFolder"], and emptied by assigning DBNull.Value. The values follow the
            /// types in the schema string, for example a byte for RecCodec.
            /// </summary>
            public int EntryID { get => F<int>("EntryID"); set => this["EntryID"] = value; }
        }

        /// <summary>
        /// Carries the SIP, STUN, media encryption and default codec columns of GlobalConfig, none
        /// of which ServerPropertiesGeneral declares.
        /// </summary>
        public ServerPropertiesSIPDataTable ServerPropertiesSIP => Table<ServerPropertiesSIPDataTable>("ServerPropertiesSIP");

        public class ServerPropertiesSIPDataTable : TypedTable<ServerPropertiesSIPRow>
        {
            /// <summary>
            /// DbTable is "GlobalConfig". DefaultSIPRealm, StunServer and StunServerPort are the
            /// only columns here written without !.
            /// </summary>
            public ServerPropertiesSIPDataTable() : base("ServerPropertiesSIP", "EntryID", "EntryID:int! SIPAuthMode:byte! DefaultSIPRealm:string StunServer:string StunServerPort:short MediaEncryptionType:short! TransparentCodecModeDisabled:bool! Default_CodecG711:bool! Default_CodecG711_A_law:bool! Default_CodecG722:bool! Default_CodecG729:bool! Default_CodecT38:bool! Default_CodecTransparentMode:bool!") { ExtendedProperties["DbTable"] = "GlobalConfig"; }
        }

        public class ServerPropertiesSIPRow : TypedRow
        {
            internal ServerPropertiesSIPRow(DataRowBuilder builder) : base(builder) { }
            /// <summary>
            /// As in ServerPropertiesRecordingRow, only EntryID is typed. Read the other columns
            /// through the indexer, as row["StunServer"], and compare the value with DBNull.Value
            /// to find an empty one.
            /// </summary>
            public int EntryID { get => F<int>("EntryID"); set => this["EntryID"] = value; }
        }
    }
}
