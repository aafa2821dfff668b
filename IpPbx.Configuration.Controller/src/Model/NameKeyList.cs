using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
    /// <summary>
    /// Represents the name key lists.
    /// </summary>
    public class NameKeyList
    {
        /// <summary>
        /// Gets or sets the name key list ID.
        /// </summary>
        /// <value>
        /// The name key list ID.
        /// </value>
        [Required]
        [Display(Name = "Name key list ID")]
        public int NameKeyListId { get; set; }

        /// <summary>
        /// Gets or sets the user ID.
        /// </summary>
        /// <value>
        /// The user ID.
        /// </value>
        [Required]
        [Display(Name = "User ID")]
        public int UserId { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        [Required(AllowEmptyStrings = true)]
        [MaxLength(50)]
        [StringLength(50)]
        [Display(Name = "Name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the display name.
        /// </summary>
        /// <value>
        /// The display name.
        /// </value>
        [MaxLength(100)]
        [StringLength(100)]
        [Display(Name = "Display name")]
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets or sets the created.
        /// </summary>
        /// <value>
        /// The created.
        /// </value>
        [Required]
        [DataType(DataType.DateTime)]
        [Display(Name = "Created")]
        public DateTime Created { get; set; }

        /// <summary>
        /// Gets or sets the updated.
        /// </summary>
        /// <value>
        /// The updated.
        /// </value>
        [Required]
        [DataType(DataType.DateTime)]
        [Display(Name = "Updated")]
        public DateTime Updated { get; set; }

        /// <summary>
        /// Gets or sets the imported.
        /// </summary>
        /// <value>
        /// The imported.
        /// </value>
        [DataType(DataType.DateTime)]
        [Display(Name = "Imported")]
        public DateTime? Imported { get; set; }

        /// <summary>
        /// The maximum number of entries in name key list.
        /// </summary>
        [Required]
        [Display(Name = "Max name key count")]
        public int MaxNameKeyCount { get; set; }

        /// <summary>
        /// Gets or sets the timestamp.
        /// </summary>
        /// <value>
        /// The timestamp.
        /// </value>
        [Display(Name = "Timestamp")]
        public byte[] Timestamp { get; set; }

        /// <summary>
        /// Gets or sets the name key list entries.
        /// </summary>
        /// <value>
        /// The name key list entries.
        /// </value>
        public virtual ICollection<NameKeyListEntry> NameKeyListEntries { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="NameKeyList"/> class.
        /// </summary>
        public NameKeyList()
        {
            // This default of 150 applies only to lists created in code. Entity Framework runs
            // this constructor before copying in the column values, so a loaded list shows its
            // stored count instead. The limit is not enforced here: adding a 151st entry to
            // NameKeyListEntries with the default in place still succeeds. Any check against
            // MaxNameKeyCount has to be made where entries are added.
            MaxNameKeyCount = 150;
            // The empty collection lets new lists take entries right away. Each entry links back
            // through NameKeyListId and its NameKeyList navigation, and these are not set on the
            // entry by adding it here.
            NameKeyListEntries = new List<NameKeyListEntry>();
        }
    }
}
