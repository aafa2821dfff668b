namespace Export.Database.Model
{
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    using Export.Database;
    using Export.Model;
    using Export.Database.Migrations;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("EF.Reverse.POCO.Generator", "2.37.2.0")]
    public class AdminProfileEntry
    {
        [Required()]
        [Display(Name="Admin profile entry ID")]
        public int AdminProfileEntryId { get; set; } // AdminProfileEntryID (Primary key)

        [Required()]
        [Display(Name="Admin profile ID")]
        public int AdminProfileId { get; set; } // AdminProfileID

        [Required(AllowEmptyStrings=true)]
        [Display(Name="Apir ole name")]
        [MaxLength(30)]
        [StringLength(30)]
        public string ApiRoleName { get; set; } // APIRoleName (length: 30)

        // Relationships

        /// <summary>
        /// Parent AdminProfile pointed by [AdminProfileEntry].([AdminProfileId]) (FK_AdminProfileEntry_AdminProfiles)
        /// </summary>
        public virtual AdminProfile AdminProfile { get; set; } // FK_AdminProfileEntry_AdminProfiles

        public AdminProfileEntry()
        {
        }
    }
}
