namespace Export.Database.Model
{
    // PublicAccessPrefix
    [System.CodeDom.Compiler.GeneratedCode("EF.Reverse.POCO.Generator", "2.37.2.0")]
    public class PublicAccessPrefix
    {
        [System.ComponentModel.DataAnnotations.RequiredAttribute()]
        [System.ComponentModel.DataAnnotations.DisplayAttribute(Name = "Public access prefix ID")]
        public int PublicAccessPrefixId { get; set; } // PublicAccessPrefixID (Primary key)
        
        [System.ComponentModel.DataAnnotations.RequiredAttribute(AllowEmptyStrings = true)]
        [System.ComponentModel.DataAnnotations.MaxLengthAttribute(10)]
        [System.ComponentModel.DataAnnotations.StringLengthAttribute(10)]
        [System.ComponentModel.DataAnnotations.DisplayAttribute(Name = "Prefix")]
        public string Prefix { get; set; } // Prefix (length: 10)
        
        [System.ComponentModel.DataAnnotations.RequiredAttribute()]
        [System.ComponentModel.DataAnnotations.DisplayAttribute(Name = "Location ID")]
        public int LocationId { get; set; } // LocationID
        
        // Foreign keys
        public virtual Location Location { get; set; } // FK_PublicAccessPrefix_Locations

        public PublicAccessPrefix()
        {
        }
    }

    // PublicAccessPrefix
    [System.CodeDom.Compiler.GeneratedCode("EF.Reverse.POCO.Generator", "2.37.2.0")]
    public class PublicAccessPrefixMap : System.Data.Entity.ModelConfiguration.EntityTypeConfiguration<PublicAccessPrefix>
    {
        public PublicAccessPrefixMap()
            : this("dbo")
        {
        }
 
        public PublicAccessPrefixMap(string schema)
        {
            ToTable("PublicAccessPrefix", schema);
            HasKey(x => x.PublicAccessPrefixId);
            Property(x => x.PublicAccessPrefixId).HasColumnName(@"PublicAccessPrefixID").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity);
            Property(x => x.Prefix).HasColumnName(@"Prefix").HasColumnType("varchar").IsRequired().IsUnicode(false).HasMaxLength(10);
            Property(x => x.LocationId).HasColumnName(@"LocationID").HasColumnType("int").IsRequired();

            // Foreign keys
            HasRequired(a => a.Location).WithMany(b => b.PublicAccessPrefixes).HasForeignKey(c => c.LocationId).WillCascadeOnDelete(false); // FK_PublicAccessPrefix_Locations
        }
    }

}
