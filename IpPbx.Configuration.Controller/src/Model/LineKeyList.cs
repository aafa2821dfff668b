/*
 * Models a user's line key list. It is a named, timestamped container with a cap on its entry
 * count, holding LineKeyListEntry items. Its attributes mirror those of the hot key list model.
 */
using System.ComponentModel.DataAnnotations;
using IpPbx.Web.Model.DataAnotations;
using System;
using System.Collections.Generic;

namespace IpPbx.Configuration.Controller.Model
{
    public class LineKeyList
    {
        [Required]
        [Display(Name = "Line key list ID")]
        public int LineKeyListID { get; set; }

        [Required]
        [Display(Name = "User ID")]
        public int UserID { get; set; }

        /// <summary>
        /// Null fails here but "" passes; a set value may be at most 50 characters.
        /// </summary>
        [Required(AllowEmptyStrings = true)]
        [MaxLength(50)]
        [StringLength(50)]
        [Display(Name = "Name")]
        public string Name { get; set; }

        [MaxLength(100)]
        [StringLength(100)]
        [Display(Name = "Display name")]
        public string DisplayName { get; set; }

        /// <summary>
        /// Created alone carries the DateTimeKind(Utc) marker; Updated and Imported don't.
        /// </summary>
        [Required]
        [DataType(DataType.DateTime)]
        [Display(Name = "Created")]
        [DateTimeKind(DateTimeKind.Utc)]
        public DateTime Created { get; set; }

        [Required]
        [DataType(DataType.DateTime)]
        [Display(Name = "Updated")]
        public DateTime Updated { get; set; }

        [DataType(DataType.DateTime)]
        [Display(Name = "Imported")]
        public DateTime? Imported { get; set; }

        /// <summary>
        /// This class does not check the cap against the size of LineKeyListEntries.
        /// </summary>
        [Required]
        [Display(Name = "Max line key count")]
        public int MaxLineKeyCount { get; set; }

        public virtual ICollection<LineKeyListEntry> LineKeyListEntries { get; set; } 

        public LineKeyList()
        {
            // Starts empty so entries can be added right after construction.
            LineKeyListEntries = new List<LineKeyListEntry>();
        }
    }
}
