namespace Export.Database.Model
{
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    using Export.Database;
    using Export.Model;
    using Export.Database.Migrations;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("EF.Reverse.POCO.Generator", "2.37.2.0")]
    public class AdOwner
    {
        [Required()]
        [Display(Name="User ID")]
        public int UserId { get; set; } // UserID (Primary key)

        [Required(AllowEmptyStrings=true)]
        [Display(Name="Owner sid")]
        [MaxLength(50)]
        [StringLength(50)]
        public string OwnerSid { get; set; } // OwnerSID (length: 50)

        // Relationships

        /// <summary>
        /// Parent User pointed by [ADOwner].([UserId]) (FK_ADOwner_User)
        /// </summary>
        public virtual User User { get; set; } // FK_ADOwner_User

        public AdOwner()
        {
        }
    }
}
