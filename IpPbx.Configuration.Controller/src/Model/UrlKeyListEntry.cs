/*
 * Entity for one URL key in a UrlKeyList, joined by UrlKeyListId and the UrlKeyList navigation.
 * Its command line, current directory, label and user bitmap are strings of up to 256 characters
 * that may be empty but not null.
 */
using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
	public class UrlKeyListEntry
	{

		[Required]
		[Display(Name = "Url key list entry ID")]
		public int UrlKeyListEntryId { get; set; }

		[Required]
		[Display(Name = "Url key list ID")]
		public int UrlKeyListId { get; set; }

		[Required]
		[Display(Name = "Url key number")]
		public int UrlKeyNumber { get; set; }

		[Required(AllowEmptyStrings = true)]
		[MaxLength(256), StringLength(256)]
		[Display(Name = "Command line")]
		public string CommandLine { get; set; }

		[Required(AllowEmptyStrings = true)]
		[MaxLength(256), StringLength(256)]
		[Display(Name = "Current directory")]
		public string CurrentDirectory { get; set; }

		[Required(AllowEmptyStrings = true)]
		[MaxLength(256), StringLength(256)]
		[Display(Name = "Label")]
		public string Label { get; set; }

		/// <summary>
		/// Timestamp has no Required attribute, so it may be null, unlike the string fields around
		/// it.
		/// </summary>
		[Display(Name = "Timestamp")]
		public byte[] Timestamp { get; set; }

		[Required(AllowEmptyStrings = true)]
		[MaxLength(256), StringLength(256)]
		[Display(Name = "User bitmap")]
		public string UserBitmap { get; set; }

		public virtual UrlKeyList UrlKeyList { get; set; }
	}
}
