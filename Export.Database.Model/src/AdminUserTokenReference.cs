namespace Export.Database.Model
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    using Export.Database;
    using Export.Model;
    using Export.Database.Migrations;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("EF.Reverse.POCO.Generator", "2.37.2.0")]
    public class AdminUserTokenReference
    {
        [Required()]
        [Display(Name="Admin user ID")]
        public int AdminUserId { get; set; } // AdminUserId (Primary key)

        [Required()]
        [Display(Name="User ID")]
        public int UserId { get; set; } // UserId (Primary key)

        [Required()]
        [Display(Name="Reference")]
        public System.Guid Reference { get; set; } // Reference

        [Required()]
        [Display(Name="Key")]
        [MaxLength(77)]
        public byte[] Key { get; set; } // Key (length: 77)

        // Relationships

        /// <summary>
        /// Parent AdminUser pointed by [AdminUserTokenReferences].([AdminUserId]) (FK_AdminUserTokenReferences_AdminUsers)
        /// </summary>
        public virtual AdminUser AdminUser { get; set; } // FK_AdminUserTokenReferences_AdminUsers

        public AdminUserTokenReference()
        {
            UserId = 0;
        }
    }
}
