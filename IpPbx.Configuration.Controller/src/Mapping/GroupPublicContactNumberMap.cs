/*
 * Maps group-to-public-number contact rows to the GroupPublicContactNumbers table for Entity
 * Framework 6, in the same shape as the internal-number mapping but keyed on PublicNumberId. All
 * five columns form the composite key, and the application supplies their values instead of the
 * database generating them.
 */
namespace IpPbx.Configuration.Controller.Mapping
{
    using System.Data.Entity.ModelConfiguration;
    using Model;
    using Serializer;
   
    
    /// <summary>
    /// EntityTypeConfiguration for GroupPublicContactNumber.
    /// </summary>
    public class GroupPublicContactNumberMap : EntityTypeConfiguration<GroupPublicContactNumber>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GroupPublicContactNumberMap"/> class.
        /// </summary>
        public GroupPublicContactNumberMap() : this("dbo")
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="GroupPublicContactNumberMap"/> class.
        /// </summary>
        /// <param name="schema">The schema to use.</param>
        public GroupPublicContactNumberMap(string schema)
        {
            this.ToTable("GroupPublicContactNumbers", schema);
            // Every column is in the key, so two rows for the same group and number that differ
            // only in Name or Hide are separate entities. EF rejects a change to any of these
            // values on a tracked entity, so an edit needs a delete and a re-insert.
            HasKey((x)=> new {x.GroupId, x.PublicNumberId, x.Name, x.Number, x.Hide });

            this.Property(x => x.GroupId).HasColumnName(@"GroupID").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            this.Property(x => x.PublicNumberId).HasColumnName(@"PublicNumberID").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            this.Property(x => x.Name).HasColumnName(@"Name").HasColumnType("nvarchar").IsRequired().HasMaxLength(80).HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            // Number allows up to 256 non-Unicode characters; a 257-character value fails
            // validation on SaveChanges.
            this.Property(x => x.Number).HasColumnName(@"Number").HasColumnType("varchar").IsRequired().IsUnicode(false).HasMaxLength(256).HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            this.Property(x => x.Hide).HasColumnName(@"Hide").HasColumnType("bit").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
        }
    }
}
