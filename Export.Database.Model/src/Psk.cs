namespace Export.Database.Model
{
    // PSK
    [System.CodeDom.Compiler.GeneratedCode("EF.Reverse.POCO.Generator", "2.37.2.0")]
    public class Psk
    {
        [System.ComponentModel.DataAnnotations.RequiredAttribute()]
        [System.ComponentModel.DataAnnotations.DisplayAttribute(Name = "User ID")]
        public int UserId { get; set; } // UserID (Primary key)
        
        [System.ComponentModel.DataAnnotations.RequiredAttribute()]
        [System.ComponentModel.DataAnnotations.DisplayAttribute(Name = "Type")]
        public short Type { get; set; } // Type (Primary key)
        
        [System.ComponentModel.DataAnnotations.RequiredAttribute()]
        [System.ComponentModel.DataAnnotations.MaxLengthAttribute(250)]
        [System.ComponentModel.DataAnnotations.DisplayAttribute(Name = "Psk")]
        public byte[] Psk_ { get; set; } // PSK (length: 250)
        
        // Foreign keys
        public virtual User User { get; set; } // FK_PSK_Users

        public Psk()
        {
        }
    }

    // PSK
    [System.CodeDom.Compiler.GeneratedCode("EF.Reverse.POCO.Generator", "2.37.2.0")]
    public class PskMap : System.Data.Entity.ModelConfiguration.EntityTypeConfiguration<Psk>
    {
        public PskMap()
            : this("dbo")
        {
        }
 
        public PskMap(string schema)
        {
            ToTable("PSK", schema);
            HasKey(x => new { x.UserId, x.Type });
            Property(x => x.UserId).HasColumnName(@"UserID").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            Property(x => x.Type).HasColumnName(@"Type").HasColumnType("smallint").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            Property(x => x.Psk_).HasColumnName(@"PSK").HasColumnType("varbinary").IsRequired().HasMaxLength(250);

            // Foreign keys
            HasRequired(a => a.User).WithMany(b => b.Psks).HasForeignKey(c => c.UserId); // FK_PSK_Users
        }
    }

}
