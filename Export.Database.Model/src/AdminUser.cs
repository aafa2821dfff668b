namespace Export.Database.Model
{
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    using Export.Database;
    using Export.Model;
    using Export.Database.Migrations;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("EF.Reverse.POCO.Generator", "2.37.2.0")]
    public class AdminUser
    {
        [Required()]
        [Display(Name="Admin user ID")]
        public int AdminUserId { get; set; } // AdminUserID (Primary key)

        [Display(Name="Windows identitiy")]
        [MaxLength(128)]
        [StringLength(128)]
        public string WindowsIdentitiy { get; set; } // WindowsIdentitiy (length: 128)

        [Display(Name="Sid")]
        [MaxLength(128)]
        [StringLength(128)]
        public string Sid { get; set; } // SID (length: 128)

        [Required()]
        [Display(Name="Admin profile ID")]
        public int AdminProfileId { get; set; } // AdminProfileID

        // Reverse navigation

        /// <summary>
        /// Child AdminUserTokenReferences where [AdminUserTokenReferences].[AdminUserId] point to this entity (FK_AdminUserTokenReferences_AdminUsers)
        /// </summary>
        public virtual System.Collections.Generic.ICollection<AdminUserTokenReference> AdminUserTokenReferences { get; set; } // AdminUserTokenReferences.FK_AdminUserTokenReferences_AdminUsers

        // Relationships

        /// <summary>
        /// Parent AdminProfile pointed by [AdminUsers].([AdminProfileId]) (FK_AdminUsers_AdminProfiles)
        /// </summary>
        public virtual AdminProfile AdminProfile { get; set; } // FK_AdminUsers_AdminProfiles

        public AdminUser()
        {
            AdminUserTokenReferences = new System.Collections.Generic.List<AdminUserTokenReference>();
        }
    }
}
