/*
 * Maps group-to-internal-number contact rows to the GroupInternalContactNumbers table for Entity
 * Framework 6. Every mapped column is part of the composite key and none is generated by the
 * database. The application therefore supplies all five values, and EF tells rows apart only by
 * the full tuple.
 */
namespace IpPbx.Configuration.Controller.Mapping
{
    using System.Data.Entity.ModelConfiguration;
    using Model;
    using Serializer;
   
    
    /// <summary>
    /// EntityTypeConfiguration for GroupInternalContactNumber.
    /// </summary>
    public class GroupInternalContactNumberMap : EntityTypeConfiguration<GroupInternalContactNumber>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GroupInternalContactNumberMap"/> class.
        /// </summary>
        public GroupInternalContactNumberMap() : this("dbo")
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="GroupInternalContactNumberMap"/> class.
        /// </summary>
        /// <param name="schema">The schema to use.</param>
        public GroupInternalContactNumberMap(string schema)
        {
            this.ToTable("GroupInternalContactNumbers", schema);
            // Name, Number and Hide are key members, so EF will not let a tracked entity change
            // them. Switching Hide from false to true, for example, means removing the row and
            // adding a new one.
            HasKey((x)=> new {x.GroupId, x.InternalNumberId, x.Name, x.Number, x.Hide });

            this.Property(x => x.GroupId).HasColumnName(@"GroupID").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            this.Property(x => x.InternalNumberId).HasColumnName(@"InternalNumberID").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            this.Property(x => x.Name).HasColumnName(@"Name").HasColumnType("nvarchar").IsRequired().HasMaxLength(80).HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            // Number is non-Unicode varchar limited to 30 characters, much shorter than the 256
            // allowed for public numbers, so a longer string fails validation on save.
            this.Property(x => x.Number).HasColumnName(@"Number").HasColumnType("varchar").IsRequired().IsUnicode(false).HasMaxLength(30).HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            this.Property(x => x.Hide).HasColumnName(@"Hide").HasColumnType("bit").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
        }
    }
}
