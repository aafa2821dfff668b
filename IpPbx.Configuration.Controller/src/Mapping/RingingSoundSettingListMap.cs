/*
 * Maps the RingingSoundSettingList entity to the RingingSoundSettingList table for Entity
 * Framework 6. The mapping has an identity key, per-user name fields, audit datetimes, a MaxCount
 * limit and a rowversion column for optimistic concurrency. The parameterless constructor uses the
 * dbo schema.
 */
namespace IpPbx.Configuration.Controller.Mapping
{
    using System.Data.Entity.ModelConfiguration;
    using Model;
    
    
    /// <summary>
    /// EntityTypeConfiguration for RingingSoundSettingList.
    /// </summary>
    public class RingingSoundSettingListMap : EntityTypeConfiguration<RingingSoundSettingList>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RingingSoundSettingListMap"/> class.
        /// </summary>
        public RingingSoundSettingListMap() : this("dbo")
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RingingSoundSettingListMap"/> class.
        /// </summary>
        /// <param name="schema">The schema to use.</param>
        public RingingSoundSettingListMap(string schema)
        {
            this.ToTable("RingingSoundSettingList", schema);
            HasKey(x => x.RingingSoundSettingListId);

            this.Property(x => x.RingingSoundSettingListId).HasColumnName(@"RingingSoundSettingListID").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity);
            this.Property(x => x.UserId).HasColumnName(@"UserID").HasColumnType("int").IsRequired();
            this.Property(x => x.Name).HasColumnName(@"Name").HasColumnType("nvarchar").IsRequired().HasMaxLength(50);
            this.Property(x => x.DisplayName).HasColumnName(@"DisplayName").HasColumnType("nvarchar").IsOptional().HasMaxLength(100);
            // Created and Updated are required, while Imported may be NULL. None of them has a
            // database-generated option here, so EF sends whatever values the entity holds.
            this.Property(x => x.Created).HasColumnName(@"Created").HasColumnType("datetime").IsRequired();
            this.Property(x => x.Updated).HasColumnName(@"Updated").HasColumnType("datetime").IsRequired();
            this.Property(x => x.Imported).HasColumnName(@"Imported").HasColumnType("datetime").IsOptional();
            this.Property(x => x.MaxCount).HasColumnName(@"MaxCount").HasColumnType("int").IsRequired();
            // IsRowVersion makes Timestamp a concurrency token that SQL Server computes. EF adds
            // its original value to the WHERE clause of each update and delete, and if another
            // writer changed the row first, no row matches and SaveChanges throws
            // DbUpdateConcurrencyException.
            this.Property(x => x.Timestamp).HasColumnName(@"Timestamp").HasColumnType("timestamp").IsOptional().IsRowVersion();
        }
    }
}
