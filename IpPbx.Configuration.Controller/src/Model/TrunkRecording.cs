/*
 * Entity for a recorded trunk call: its direction, file, UTC start and end, the trunk name, and
 * three parties each given as address, canonical address and name. The trailing nullable fields
 * track follow-up processing through last and next actions, their times and a retry count. Every
 * party string and FileName accept empty but not null, and each is capped by matching MaxLength
 * and StringLength values.
 */
using IpPbx.Configuration.Model;
using IpPbx.Configuration.Model.DataAnnotations;
using IpPbx.Web.Model.DataAnotations;
using IpPbx.Configuration.Model.Parameters;
using IpPbx.LORVENIA.Provisioning.Model;
using System;
using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
	public class TrunkRecording
	{

		[Required]
		[Display(Name = "Trunk recording ID")]
		public int TrunkRecordingId { get; set; }

		[Required]
		[Display(Name = "Call direction")]
		public CallDirection CallDirection { get; set; }

		[Required]
		[Display(Name = "Call ID")]
		public int CallId { get; set; }

		/// <summary>
		/// FileName holds up to 128 characters and may be empty.
		/// </summary>
		[Required(AllowEmptyStrings = true)]
		[MaxLength(128), StringLength(128)]
		[Display(Name = "File name")]
		public string FileName { get; set; }

		/// <summary>
		/// Marked with DateTimeKind Utc; these two use DateTime, while the action times below use
		/// DateTimeOffset.
		/// </summary>
		[Required]
		[Display(Name = "Start time utc")]
		[DataType(DataType.DateTime)]
		[DateTimeKind(DateTimeKind.Utc)]
		public DateTime StartTimeUtc { get; set; }

		[Required]
		[Display(Name = "End time utc")]
		[DataType(DataType.DateTime)]
		[DateTimeKind(DateTimeKind.Utc)]
		public DateTime EndTimeUtc { get; set; }

		[Required(AllowEmptyStrings = true)]
		[MaxLength(50), StringLength(50)]
		[Display(Name = "Trunk name")]
		public string TrunkName { get; set; }

		[Required(AllowEmptyStrings = true)]
		[MaxLength(50), StringLength(50)]
		[Display(Name = "Origination address")]
		public string OriginationAddress { get; set; }

		[Required(AllowEmptyStrings = true)]
		[MaxLength(50), StringLength(50)]
		[Display(Name = "Origination address canonical")]
		public string OriginationAddressCanonical { get; set; }

		[Required(AllowEmptyStrings = true)]
		[MaxLength(50), StringLength(50)]
		[Display(Name = "Origination name")]
		public string OriginationName { get; set; }

		[Required(AllowEmptyStrings = true)]
		[MaxLength(50), StringLength(50)]
		[Display(Name = "Internal address")]
		public string InternalAddress { get; set; }

		[Required(AllowEmptyStrings = true)]
		[MaxLength(50), StringLength(50)]
		[Display(Name = "Internal address canonical")]
		public string InternalAddressCanonical { get; set; }

		[Required(AllowEmptyStrings = true)]
		[MaxLength(50), StringLength(50)]
		[Display(Name = "Internal name")]
		public string InternalName { get; set; }

		[Required(AllowEmptyStrings = true)]
		[MaxLength(50), StringLength(50)]
		[Display(Name = "Remote address")]
		public string RemoteAddress { get; set; }

		[Required(AllowEmptyStrings = true)]
		[MaxLength(50), StringLength(50)]
		[Display(Name = "Remote address canonical")]
		public string RemoteAddressCanonical { get; set; }

		[Required(AllowEmptyStrings = true)]
		[MaxLength(50), StringLength(50)]
		[Display(Name = "Remote name")]
		public string RemoteName { get; set; }

		/// <summary>
		/// FileId and SourceFile are optional; SourceFile allows up to 260 characters.
		/// </summary>
		[Display(Name = "File ID")]
		public Guid? FileId { get; set; }

		[MaxLength(260), StringLength(260)]
		[Display(Name = "Source file")]
		public string SourceFile { get; set; }

		/// <summary>
		/// No length attribute, so validation places no bound on LastMessage.
		/// </summary>
		[Display(Name = "Last message")]
		public string LastMessage { get; set; }

		/// <summary>
		/// Last and next action are nullable enums, so a recording may have neither; each sits
		/// beside a time field with the same prefix.
		/// </summary>
		[Display(Name = "Last action")]
		public TrunkRecordingAction? LastAction { get; set; }

		[Display(Name = "Next action")]
		public TrunkRecordingAction? NextAction { get; set; }

		[Display(Name = "Last action at")]
		[DataType(DataType.DateTime)]
		public DateTimeOffset? LastActionAt { get; set; }

		[Display(Name = "Next action at")]
		[DataType(DataType.DateTime)]
		public DateTimeOffset? NextActionAt { get; set; }

		/// <summary>
		/// Nullable, so null and zero are distinct values; no attribute limits the count.
		/// </summary>
		[Display(Name = "Action retries")]
		public int? ActionRetries { get; set; }
	}
}
