/*
 * Entity for one entry of a SpecialRelationList, tied to it by SpecialRelationListId and the
 * SpecialRelationList navigation; Required on these int properties always passes, because a
 * non-nullable int is never null.
 */
using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
	public class SpecialRelation
	{

		[Required]
		[Display(Name = "Special relation ID")]
		public int SpecialRelationId { get; set; }

		[Required]
		[Display(Name = "Special relation list ID")]
		public int SpecialRelationListId { get; set; }

		[Required]
		[Display(Name = "Special relation number")]
		public int SpecialRelationNumber { get; set; }

		[Required]
		[Display(Name = "Partner user ID")]
		public int PartnerUserId { get; set; }

		[Required]
		[Display(Name = "Relation type")]
		public int RelationType { get; set; }

		[Display(Name = "Timestamp")]
		public byte[] Timestamp { get; set; }

		public virtual SpecialRelationList SpecialRelationList { get; set; }
	}
}
