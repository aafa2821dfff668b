/*
 * Entity for one tab of a TabList, linked by TabListId and the TabList navigation, with a title of
 * up to 256 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
	public class Tab
	{

		[Required]
		[Display(Name = "Tab ID")]
		public int TabId { get; set; }

		[Required]
		[Display(Name = "Tab list ID")]
		public int TabListId { get; set; }

		[Required]
		[Display(Name = "Tab number")]
		public int TabNumber { get; set; }

		/// <summary>
		/// Empty titles pass validation; only null is rejected.
		/// </summary>
		[Required(AllowEmptyStrings = true)]
		[MaxLength(256), StringLength(256)]
		[Display(Name = "Title")]
		public string Title { get; set; }

		[Required]
		[Display(Name = "Group ID")]
		public int GroupId { get; set; }

		[Required]
		[Display(Name = "Page number")]
		public int PageNumber { get; set; }

		public virtual TabList TabList { get; set; }
	}
}
