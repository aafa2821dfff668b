namespace Export.Database.Model
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    using Export.Database;
    using Export.Model;
    using Export.Database.Migrations;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("EF.Reverse.POCO.Generator", "2.37.2.0")]
    public class AudioCodesLivePlatform
    {
        [Required()]
        [Display(Name="Id")]
        public int Id { get; set; } // Id (Primary key)

        [Required()]
        [Display(Name="Msa pplication ID")]
        public System.Guid MsApplicationId { get; set; } // MSApplicationId

        [Required()]
        [Display(Name="Mst enant ID")]
        public System.Guid MsTenantId { get; set; } // MSTenantId

        [Display(Name="Customer guid")]
        public System.Guid? CustomerGuid { get; set; } // CustomerGuid

        [Display(Name="Credentials ID")]
        public int? CredentialsId { get; set; } // CredentialsId

        // Relationships

        /// <summary>
        /// Parent Credential pointed by [AudioCodesLivePlatform].([CredentialsId]) (AudioCodesLivePlatform_CredentialsId_Credentials_Id)
        /// </summary>
        public virtual Credential Credential { get; set; } // AudioCodesLivePlatform_CredentialsId_Credentials_Id

        public AudioCodesLivePlatform()
        {
        }
    }
}
