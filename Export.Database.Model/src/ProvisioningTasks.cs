namespace Export.Database.Model
{
    // ProvisioningTask
    [System.CodeDom.Compiler.GeneratedCode("EF.Reverse.POCO.Generator", "2.37.2.0")]
    public class ProvisioningTask
    {
        [System.ComponentModel.DataAnnotations.RequiredAttribute()]
        [System.ComponentModel.DataAnnotations.DisplayAttribute(Name = "Id")]
        public int Id { get; set; } // Id (Primary key)
        
        [System.ComponentModel.DataAnnotations.RequiredAttribute()]
        [System.ComponentModel.DataAnnotations.DisplayAttribute(Name = "Task type")]
        public int TaskType { get; set; } // TaskType
        
        [System.ComponentModel.DataAnnotations.RequiredAttribute()]
        [System.ComponentModel.DataAnnotations.DisplayAttribute(Name = "Task state")]
        public int TaskState { get; set; } // TaskState
        
        [System.ComponentModel.DataAnnotations.DisplayAttribute(Name = "Task result")]
        public int? TaskResult { get; set; } // TaskResult
        
        [System.ComponentModel.DataAnnotations.MaxLengthAttribute(250)]
        [System.ComponentModel.DataAnnotations.StringLengthAttribute(250)]
        [System.ComponentModel.DataAnnotations.DisplayAttribute(Name = "Item")]
        public string Item { get; set; } // Item (length: 250)
        
        [System.ComponentModel.DataAnnotations.DisplayAttribute(Name = "Request document")]
        public string RequestDocument { get; set; } // RequestDocument
        
        [System.ComponentModel.DataAnnotations.DisplayAttribute(Name = "Response docment")]
        public string ResponseDocment { get; set; } // ResponseDocment
        
        [System.ComponentModel.DataAnnotations.DisplayAttribute(Name = "Back end task ID")]
        public int? BackEndTaskId { get; set; } // BackEndTaskId
        
        [System.ComponentModel.DataAnnotations.RequiredAttribute()]
        [System.ComponentModel.DataAnnotations.DataTypeAttribute(System.ComponentModel.DataAnnotations.DataType.DateTime)]
        [System.ComponentModel.DataAnnotations.DisplayAttribute(Name = "Created at")]
        public System.DateTimeOffset CreatedAt { get; set; } // CreatedAt
        
        [System.ComponentModel.DataAnnotations.DataTypeAttribute(System.ComponentModel.DataAnnotations.DataType.DateTime)]
        [System.ComponentModel.DataAnnotations.DisplayAttribute(Name = "Sent at")]
        public System.DateTimeOffset? SentAt { get; set; } // SentAt
        
        [System.ComponentModel.DataAnnotations.DataTypeAttribute(System.ComponentModel.DataAnnotations.DataType.DateTime)]
        [System.ComponentModel.DataAnnotations.DisplayAttribute(Name = "Finished at")]
        public System.DateTimeOffset? FinishedAt { get; set; } // FinishedAt
        
        [System.ComponentModel.DataAnnotations.MaxLengthAttribute(250)]
        [System.ComponentModel.DataAnnotations.StringLengthAttribute(250)]
        [System.ComponentModel.DataAnnotations.DisplayAttribute(Name = "Description")]
        public string Description { get; set; } // Description (length: 250)
        
        [System.ComponentModel.DataAnnotations.MaxLengthAttribute(250)]
        [System.ComponentModel.DataAnnotations.StringLengthAttribute(250)]
        [System.ComponentModel.DataAnnotations.DisplayAttribute(Name = "Display result")]
        public string DisplayResult { get; set; } // DisplayResult (length: 250)
        
        [System.ComponentModel.DataAnnotations.DisplayAttribute(Name = "History")]
        public string History { get; set; } // History
        
        [System.ComponentModel.DataAnnotations.MaxLengthAttribute(150)]
        [System.ComponentModel.DataAnnotations.StringLengthAttribute(150)]
        [System.ComponentModel.DataAnnotations.DisplayAttribute(Name = "User principal name")]
        public string UserPrincipalName { get; set; } // UserPrincipalName (length: 150)
        
        // Reverse navigation
        public virtual System.Collections.Generic.ICollection<PortProvisioning> PortProvisionings { get; set; } // PortProvisioning.FK_PortProvisioning_ProvisioningTasks
        public virtual System.Collections.Generic.ICollection<PublicNumberProvisioning> PublicNumberProvisionings { get; set; } // PublicNumberProvisioning.FK_PublicNumberProvisioning_ProvisioningTasks

        public ProvisioningTask()
        {
            PortProvisionings = new System.Collections.Generic.List<PortProvisioning>();
            PublicNumberProvisionings = new System.Collections.Generic.List<PublicNumberProvisioning>();
        }
    }

    // ProvisioningTasks
    [System.CodeDom.Compiler.GeneratedCode("EF.Reverse.POCO.Generator", "2.37.2.0")]
    public class ProvisioningTaskMap : System.Data.Entity.ModelConfiguration.EntityTypeConfiguration<ProvisioningTask>
    {
        public ProvisioningTaskMap()
            : this("dbo")
        {
        }
 
        public ProvisioningTaskMap(string schema)
        {
            ToTable("ProvisioningTasks", schema);
            HasKey(x => x.Id);
            Property(x => x.Id).HasColumnName(@"Id").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity);
            Property(x => x.TaskType).HasColumnName(@"TaskType").HasColumnType("int").IsRequired();
            Property(x => x.TaskState).HasColumnName(@"TaskState").HasColumnType("int").IsRequired();
            Property(x => x.TaskResult).HasColumnName(@"TaskResult").HasColumnType("int").IsOptional();
            Property(x => x.Item).HasColumnName(@"Item").HasColumnType("nvarchar").IsOptional().HasMaxLength(250);
            Property(x => x.RequestDocument).HasColumnName(@"RequestDocument").HasColumnType("nvarchar(max)").IsOptional();
            Property(x => x.ResponseDocment).HasColumnName(@"ResponseDocment").HasColumnType("nvarchar(max)").IsOptional();
            Property(x => x.BackEndTaskId).HasColumnName(@"BackEndTaskId").HasColumnType("int").IsOptional();
            Property(x => x.CreatedAt).HasColumnName(@"CreatedAt").HasColumnType("datetimeoffset").IsRequired();
            Property(x => x.SentAt).HasColumnName(@"SentAt").HasColumnType("datetimeoffset").IsOptional();
            Property(x => x.FinishedAt).HasColumnName(@"FinishedAt").HasColumnType("datetimeoffset").IsOptional();
            Property(x => x.Description).HasColumnName(@"Description").HasColumnType("nvarchar").IsOptional().HasMaxLength(250);
            Property(x => x.DisplayResult).HasColumnName(@"DisplayResult").HasColumnType("nvarchar").IsOptional().HasMaxLength(250);
            Property(x => x.History).HasColumnName(@"History").HasColumnType("nvarchar(max)").IsOptional();
            Property(x => x.UserPrincipalName).HasColumnName(@"UserPrincipalName").HasColumnType("nvarchar").IsOptional().HasMaxLength(150);
        }
    }

}
