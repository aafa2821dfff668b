/*
 * Entity for a user's named list of SpecialRelation entries, with audit times and a MaxCount. The
 * constructor starts SpecialRelations as an empty list, so entries can be added to a new list
 * without a null check.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
	public class SpecialRelationList
	{
		public SpecialRelationList()
		{
			this.SpecialRelations = new List<SpecialRelation>();
		}

		[Required]
		[Display(Name = "Special relation list ID")]
		public int SpecialRelationListId { get; set; }

		[Required]
		[Display(Name = "User ID")]
		public int UserId { get; set; }

		/// <summary>
		/// Null fails validation but an empty string passes; MaxLength and StringLength both cap it
		/// at 50.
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
		/// No range attribute limits MaxCount, and nothing here checks it against the size of
		/// SpecialRelations.
		/// </summary>
		[Required]
		[Display(Name = "Max count")]
		public int MaxCount { get; set; }

		[Display(Name = "Timestamp")]
		public byte[] Timestamp { get; set; }

		public virtual ICollection<SpecialRelation> SpecialRelations { get; set; }
	}
}
