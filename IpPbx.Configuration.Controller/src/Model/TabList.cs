/*
 * Entity for a user's named list of Tab entries, shaped like SpecialRelationList; the constructor
 * starts Tabs empty, so a new list has no null collection unless one is assigned.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
	public class TabList
	{
		public TabList()
		{
			this.Tabs = new List<Tab>();
		}

		[Required]
		[Display(Name = "Tab list ID")]
		public int TabListId { get; set; }

		[Required]
		[Display(Name = "User ID")]
		public int UserId { get; set; }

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

		/// <summary>
		/// Nullable, unlike Created and Updated, which are required values.
		/// </summary>
		[Display(Name = "Imported")]
		[DataType(DataType.DateTime)]
		public DateTime? Imported { get; set; }

		/// <summary>
		/// No attribute bounds MaxCount or ties it to the number of Tabs.
		/// </summary>
		[Required]
		[Display(Name = "Max count")]
		public int MaxCount { get; set; }

		[Display(Name = "Timestamp")]
		public byte[] Timestamp { get; set; }

		public virtual ICollection<Tab> Tabs { get; set; }
	}
}
