namespace Export.Database.Model
{
    // PublicNumberProvisioning
    [System.CodeDom.Compiler.GeneratedCode("EF.Reverse.POCO.Generator", "2.37.2.0")]
    public class PublicNumberProvisioning
    {
        [System.ComponentModel.DataAnnotations.RequiredAttribute()]
        [System.ComponentModel.DataAnnotations.DisplayAttribute(Name = "Public number ID")]
        public int PublicNumberId { get; set; } // PublicNumberId (Primary key)
        
        [System.ComponentModel.DataAnnotations.RequiredAttribute()]
        [System.ComponentModel.DataAnnotations.DisplayAttribute(Name = "Provisioning tasks ID")]
        public int ProvisioningTasksId { get; set; } // ProvisioningTasksId (Primary key)
        
        // Foreign keys
        public virtual ProvisioningTask ProvisioningTask { get; set; } // FK_PublicNumberProvisioning_ProvisioningTasks

        public PublicNumberProvisioning()
        {
        }
    }

}
