/*
 * Models a user's hot key list: a named, timestamped container that caps how many entries it may
 * hold and keeps its HotKeyListEntry items in a collection. The attributes set display names and
 * validation rules for each field.
 */
using IpPbx.Web.Model.DataAnotations;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
    public class HotKeyList
    {
        [Required]
        [Display(Name = "Hot key list ID")]
        public int HotKeyListId { get; set; }

        [Required]
        [Display(Name = "User ID")]
        public int UserId { get; set; }

        /// <summary>
        /// AllowEmptyStrings = true rejects null but accepts "", and the 50-character cap applies
        /// to any set value.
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
        /// Created and Updated are non-nullable, so their Required checks never fail, while
        /// Imported may stay null.
        /// </summary>
        [Required]
        [DataType(DataType.DateTime)]
        [Display(Name = "Created")]
        public DateTime Created { get; set; }

        [Required]
        [DataType(DataType.DateTime)]
        [Display(Name = "Updated")]
        public DateTime Updated { get; set; }

        [DataType(DataType.DateTime)]
        [Display(Name = "Imported")]
        public DateTime? Imported { get; set; }

        /// <summary>
        /// Nothing in this class enforces the cap against the size of HotKeyListEntries.
        /// </summary>
        [Required]
        [Display(Name = "Max hot key count")]
        public int MaxHotKeyCount { get; set; }

        public virtual ICollection<HotKeyListEntry> HotKeyListEntries { get; set; }

        public HotKeyList()
        {
            // Starts empty so entries can be added right after construction.
            HotKeyListEntries = new List<HotKeyListEntry>();
        }
    }
}
