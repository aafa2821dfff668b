using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Controller.Model;

namespace IpPbx.Configuration.Controller.Mapping
{
    /// <summary>
    /// UserIntrusionNumber mapping config that is used for EF code first generation
    /// </summary>
    public class UserIntrusionNumberMap : EntityTypeConfiguration<UserIntrusionNumber>
    {
        /// <summary>
        /// UserIntrusionNumberMap mapping configuration constructor 
        /// </summary>	
        public UserIntrusionNumberMap()
            : this("dbo")
        {

        }
        /// <summary>
        /// UserIntrusionNumberMap mapping configuration constructor 
        /// </summary>	
        /// <param name="schema">Database schema name</param>
        public UserIntrusionNumberMap(string schema)
        {
            // ToTable 
            ToTable("UserIntrusionNumbers", schema);
            // Primary Key
            this.HasKey(t => t.EntryId);

            // Table & Column Mappings
            // Properties
            // EntryId - int identity(1,1) NOT NULL 
            Property(t => t.EntryId)
                .HasColumnName("EntryID")
                .HasColumnType("int")
                .IsRequired()
                .HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity);
            // UserId - int NOT NULL 
            Property(t => t.UserId)
                .HasColumnName("UserID")
                .HasColumnType("int")
                .IsRequired();
            // InternalNumberId - int NOT NULL 
            Property(t => t.InternalNumberId)
                .HasColumnName("InternalNumberID")
                .HasColumnType("int")
                .IsRequired();
        }
    }
}
