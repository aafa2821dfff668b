namespace Export.Database.Model
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    using Export.Database;
    using Export.Model;
    using Export.Database.Migrations;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("EF.Reverse.POCO.Generator", "2.37.2.0")]
    public class AdminNote
    {
        [Required()]
        [Display(Name="Id")]
        public int Id { get; set; } // Id (Primary key)

        [Required(AllowEmptyStrings=true)]
        [Display(Name="Created by")]
        [MaxLength(50)]
        [StringLength(50)]
        public string CreatedBy { get; set; } // CreatedBy (length: 50)

        [Required()]
        [DataType(System.ComponentModel.DataAnnotations.DataType.DateTime)]
        [Display(Name="Created at")]
        public System.DateTimeOffset CreatedAt { get; set; } // CreatedAt

        [Display(Name="Last modified by")]
        [MaxLength(80)]
        [StringLength(80)]
        public string LastModifiedBy { get; set; } // LastModifiedBy (length: 80)

        [DataType(System.ComponentModel.DataAnnotations.DataType.DateTime)]
        [Display(Name="Last modified at")]
        public System.DateTimeOffset? LastModifiedAt { get; set; } // LastModifiedAt

        [Required(AllowEmptyStrings=true)]
        [Display(Name="Note")]
        [MaxLength(1000)]
        [StringLength(1000)]
        public string Note { get; set; } // Note (length: 1000)

        public AdminNote()
        {
        }
    }
}
