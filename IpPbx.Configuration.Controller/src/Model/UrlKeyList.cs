/*
 * Entity for a user's named list of URL key entries, with audit times and MaxUrlKeyCount. The
 * constructor starts UrlKeyListEntries as an empty list, so entries can be added to a new list
 * without a null check.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
	public class UrlKeyList
	{
		public UrlKeyList()
		{
			this.UrlKeyListEntries = new List<UrlKeyListEntry>();
		}

		[Required]
		[Display(Name = "Url key list ID")]
		public int UrlKeyListId { get; set; }

		[Required]
		[Display(Name = "User ID")]
		public int UserId { get; set; }

		/// <summary>
		/// Null fails validation, an empty string passes, and both length attributes cap Name at
		/// 50.
		/// </summary>
		[Required(AllowEmptyStrings = true)]
		[MaxLength(50), StringLength(50)]
		[Display(Name = "Name")]
		public string Name { get; set; }

		[MaxLength(100), StringLength(100)]
		[Display(Name = "Display name")]
		public string DisplayName { get; set; }

		[Required]
		[Display(Name = "Created")]
		[DataType(DataType.DateTime)]
		public DateTime Created { get; set; }

		[Required]
		[Display(Name = "Updated")]
		[DataType(DataType.DateTime)]
		public DateTime Updated { get; set; }

		[Display(Name = "Imported")]
		[DataType(DataType.DateTime)]
		public DateTime? Imported { get; set; }

		/// <summary>
		/// Nothing here compares MaxUrlKeyCount with the number of entries.
		/// </summary>
		[Required]
		[Display(Name = "Max url key count")]
		public int MaxUrlKeyCount { get; set; }

		[Display(Name = "Timestamp")]
		public byte[] Timestamp { get; set; }

		public virtual ICollection<UrlKeyListEntry> UrlKeyListEntries { get; set; }
	}
}
