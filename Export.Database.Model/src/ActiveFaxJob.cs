namespace Export.Database.Model
{
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    using Export.Database;
    using Export.Model;
    using Export.Database.Migrations;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("EF.Reverse.POCO.Generator", "2.37.2.0")]
    public class ActiveFaxJob
    {
        [Required()]
        [Display(Name="Job ID")]
        public int JobId { get; set; }

        public ActiveFaxJob()
        {
        }
    }
}
