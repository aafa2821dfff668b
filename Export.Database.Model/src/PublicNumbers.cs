namespace Export.Database.Model
{
    // PublicNumber
    [System.CodeDom.Compiler.GeneratedCode("EF.Reverse.POCO.Generator", "2.37.2.0")]
    public class PublicNumber
    {
        [System.ComponentModel.DataAnnotations.RequiredAttribute()]
        [System.ComponentModel.DataAnnotations.DisplayAttribute(Name = "Public number ID")]
        public int PublicNumberId { get; set; } // PublicNumberID (Primary key)
        
        [System.ComponentModel.DataAnnotations.RequiredAttribute()]
        [System.ComponentModel.DataAnnotations.DisplayAttribute(Name = "Internal number ID")]
        public int InternalNumberId { get; set; } // InternalNumberID
        
        [System.ComponentModel.DataAnnotations.RequiredAttribute(AllowEmptyStrings = true)]
        [System.ComponentModel.DataAnnotations.MaxLengthAttribute(256)]
        [System.ComponentModel.DataAnnotations.StringLengthAttribute(256)]
        [System.ComponentModel.DataAnnotations.DisplayAttribute(Name = "Number")]
        public string Number { get; set; } // Number (length: 256)
        
        [System.ComponentModel.DataAnnotations.RequiredAttribute()]
        [System.ComponentModel.DataAnnotations.DisplayAttribute(Name = "Hide")]
        public bool Hide { get; set; } // Hide
        
        [System.ComponentModel.DataAnnotations.RequiredAttribute()]
        [System.ComponentModel.DataAnnotations.DisplayAttribute(Name = "Is teams number")]
        public bool IsTeamsNumber { get; set; } // IsTeamsNumber
        
        // Reverse navigation
        public virtual System.Collections.Generic.ICollection<PortPublicNumber> PortPublicNumbers { get; set; } // PortPublicNumbers.FK_PortPublicNumbers_PublicNumbers
        public virtual System.Collections.Generic.ICollection<PreferredPublicNumber> PreferredPublicNumbers { get; set; } // PreferredPublicNumbers.FK_PreferredPublicNumbers_PublicNumbers
        
        // Foreign keys
        public virtual InternalNumber InternalNumber { get; set; } // FK_PublicNumbers_InternalNumbers

        public PublicNumber()
        {
            Hide = false;
            IsTeamsNumber = false;
            PortPublicNumbers = new System.Collections.Generic.List<PortPublicNumber>();
            PreferredPublicNumbers = new System.Collections.Generic.List<PreferredPublicNumber>();
        }
    }

    // PublicNumbers
    [System.CodeDom.Compiler.GeneratedCode("EF.Reverse.POCO.Generator", "2.37.2.0")]
    public class PublicNumberMap : System.Data.Entity.ModelConfiguration.EntityTypeConfiguration<PublicNumber>
    {
        public PublicNumberMap()
            : this("dbo")
        {
        }
 
        public PublicNumberMap(string schema)
        {
            ToTable("PublicNumbers", schema);
            HasKey(x => x.PublicNumberId);
            Property(x => x.PublicNumberId).HasColumnName(@"PublicNumberID").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity);
            Property(x => x.InternalNumberId).HasColumnName(@"InternalNumberID").HasColumnType("int").IsRequired();
            Property(x => x.Number).HasColumnName(@"Number").HasColumnType("varchar").IsRequired().IsUnicode(false).HasMaxLength(256);
            Property(x => x.Hide).HasColumnName(@"Hide").HasColumnType("bit").IsRequired();
            Property(x => x.IsTeamsNumber).HasColumnName(@"IsTeamsNumber").HasColumnType("bit").IsRequired();

            // Foreign keys
            HasRequired(a => a.InternalNumber).WithMany(b => b.PublicNumbers).HasForeignKey(c => c.InternalNumberId).WillCascadeOnDelete(false); // FK_PublicNumbers_InternalNumbers
        }
    }

}
