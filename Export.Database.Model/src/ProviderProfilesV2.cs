namespace Export.Database.Model
{
    // ProviderProfilesV2
    [System.CodeDom.Compiler.GeneratedCode("EF.Reverse.POCO.Generator", "2.37.2.0")]
    public class ProviderProfilesV2
    {
        [System.ComponentModel.DataAnnotations.RequiredAttribute()]
        [System.ComponentModel.DataAnnotations.DisplayAttribute(Name = "Provider profile ID")]
        public int ProviderProfileId { get; set; } // ProviderProfileID (Primary key)
        
        [System.ComponentModel.DataAnnotations.RequiredAttribute(AllowEmptyStrings = true)]
        [System.ComponentModel.DataAnnotations.MaxLengthAttribute(30)]
        [System.ComponentModel.DataAnnotations.StringLengthAttribute(30)]
        [System.ComponentModel.DataAnnotations.DisplayAttribute(Name = "Provider ID")]
        public string ProviderId { get; set; } // ProviderID (length: 30)
        
        [System.ComponentModel.DataAnnotations.RequiredAttribute(AllowEmptyStrings = true)]
        [System.ComponentModel.DataAnnotations.MaxLengthAttribute(30)]
        [System.ComponentModel.DataAnnotations.StringLengthAttribute(30)]
        [System.ComponentModel.DataAnnotations.DisplayAttribute(Name = "Provider name")]
        public string ProviderName { get; set; } // ProviderName (length: 30)
        
        [System.ComponentModel.DataAnnotations.RequiredAttribute(AllowEmptyStrings = true)]
        [System.ComponentModel.DataAnnotations.MaxLengthAttribute(20)]
        [System.ComponentModel.DataAnnotations.StringLengthAttribute(20)]
        [System.ComponentModel.DataAnnotations.DisplayAttribute(Name = "Profile type")]
        public string ProfileType { get; set; } // ProfileType (length: 20)
        
        [System.ComponentModel.DataAnnotations.RequiredAttribute()]
        [System.ComponentModel.DataAnnotations.DisplayAttribute(Name = "File ID")]
        public int FileId { get; set; } // FileID
        
        [System.ComponentModel.DataAnnotations.RequiredAttribute(AllowEmptyStrings = true)]
        [System.ComponentModel.DataAnnotations.MaxLengthAttribute(2147483647)]
        [System.ComponentModel.DataAnnotations.StringLengthAttribute(2147483647)]
        [System.ComponentModel.DataAnnotations.DisplayAttribute(Name = "Node")]
        public string Node { get; set; } // Node (length: 2147483647)
        
        [System.ComponentModel.DataAnnotations.RequiredAttribute()]
        [System.ComponentModel.DataAnnotations.DisplayAttribute(Name = "Port bundle type")]
        public int PortBundleType { get; set; } // PortBundleType
        
        [System.ComponentModel.DataAnnotations.RequiredAttribute()]
        [System.ComponentModel.DataAnnotations.DisplayAttribute(Name = "Removed")]
        public bool Removed { get; set; } // Removed
        
        [System.ComponentModel.DataAnnotations.RequiredAttribute()]
        [System.ComponentModel.DataAnnotations.DisplayAttribute(Name = "Origin")]
        public int Origin { get; set; } // Origin
        
        [System.ComponentModel.DataAnnotations.DataTypeAttribute(System.ComponentModel.DataAnnotations.DataType.DateTime)]
        [System.ComponentModel.DataAnnotations.DisplayAttribute(Name = "Origin date")]
        public System.DateTimeOffset? OriginDate { get; set; } // OriginDate
        
        public ProviderProfilesV2()
        {
            Removed = false;
            Origin = 0;
        }
    }

    // ProviderProfilesV2
    [System.CodeDom.Compiler.GeneratedCode("EF.Reverse.POCO.Generator", "2.37.2.0")]
    public class ProviderProfilesV2Map : System.Data.Entity.ModelConfiguration.EntityTypeConfiguration<ProviderProfilesV2>
    {
        public ProviderProfilesV2Map()
            : this("dbo")
        {
        }
 
        public ProviderProfilesV2Map(string schema)
        {
            ToTable("ProviderProfilesV2", schema);
            HasKey(x => x.ProviderProfileId);
            Property(x => x.ProviderProfileId).HasColumnName(@"ProviderProfileID").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity);
            Property(x => x.ProviderId).HasColumnName(@"ProviderID").HasColumnType("varchar").IsRequired().IsUnicode(false).HasMaxLength(30);
            Property(x => x.ProviderName).HasColumnName(@"ProviderName").HasColumnType("varchar").IsRequired().IsUnicode(false).HasMaxLength(30);
            Property(x => x.ProfileType).HasColumnName(@"ProfileType").HasColumnType("varchar").IsRequired().IsUnicode(false).HasMaxLength(20);
            Property(x => x.FileId).HasColumnName(@"FileID").HasColumnType("int").IsRequired();
            Property(x => x.Node).HasColumnName(@"Node").HasColumnType("text").IsRequired().IsUnicode(false).HasMaxLength(2147483647);
            Property(x => x.PortBundleType).HasColumnName(@"PortBundleType").HasColumnType("int").IsRequired();
            Property(x => x.Removed).HasColumnName(@"Removed").HasColumnType("bit").IsRequired();
            Property(x => x.Origin).HasColumnName(@"Origin").HasColumnType("int").IsRequired();
            Property(x => x.OriginDate).HasColumnName(@"OriginDate").HasColumnType("datetimeoffset").IsOptional();
        }
    }

}
