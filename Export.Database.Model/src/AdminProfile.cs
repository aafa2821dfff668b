namespace Export.Database.Model
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    using Export.Database;
    using Export.Model;
    using Export.Database.Migrations;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("EF.Reverse.POCO.Generator", "2.37.2.0")]
    public class AdminProfile
    {
        [Required()]
        [Display(Name="Admin profile ID")]
        public int AdminProfileId { get; set; } // AdminProfileID (Primary key)

        [Required(AllowEmptyStrings=true)]
        [Display(Name="Name")]
        [MaxLength(100)]
        [StringLength(100)]
        public string Name { get; set; } // Name (length: 100)

        [Required()]
        [Display(Name="Hidden")]
        public bool Hidden { get; set; } // Hidden

        [Required()]
        [Display(Name="System profile")]
        public bool SystemProfile { get; set; } // SystemProfile

        [Required()]
        [Display(Name="Type")]
        public short Type { get; set; } // Type

        [Display(Name="Description")]
        [MaxLength(250)]
        [StringLength(250)]
        public string Description { get; set; } // Description (length: 250)

        [Display(Name="Display name")]
        [MaxLength(128)]
        [StringLength(128)]
        public string DisplayName { get; set; } // DisplayName (length: 128)

        [Required()]
        [Display(Name="Required security level")]
        public short RequiredSecurityLevel { get; set; } // RequiredSecurityLevel

        // Reverse navigation

        /// <summary>
        /// Child AdminProfileEntries where [AdminProfileEntry].[AdminProfileID] point to this entity (FK_AdminProfileEntry_AdminProfiles)
        /// </summary>
        public virtual System.Collections.Generic.ICollection<AdminProfileEntry> AdminProfileEntries { get; set; } // AdminProfileEntry.FK_AdminProfileEntry_AdminProfiles

        /// <summary>
        /// Child AdminUsers where [AdminUsers].[AdminProfileID] point to this entity (FK_AdminUsers_AdminProfiles)
        /// </summary>
        public virtual System.Collections.Generic.ICollection<AdminUser> AdminUsers { get; set; } // AdminUsers.FK_AdminUsers_AdminProfiles

        /// <summary>
        /// Child Users where [Usersrs].[AdminProfileID] point to this entity (FK_Usersrs_AdminProfiles)
        /// </summary>
        public virtual System.Collections.Generic.ICollection<User> Users { get; set; } // Usersrs.FK_Usersrs_AdminProfiles

        public AdminProfile()
        {
            AdminProfileEntries = new System.Collections.Generic.List<AdminProfileEntry>();
            AdminUsers = new System.Collections.Generic.List<AdminUser>();
            Users = new System.Collections.Generic.List<User>();
        }
    }
}
