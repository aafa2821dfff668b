/*
 * Maps the CallbackOnBusyList entity to the CallbackOnBusyList table for Entity Framework 6,
 * setting its key, column names, SQL types, nullability and string lengths. The parameterless
 * constructor passes "dbo" to the schema constructor, so both constructors build the same
 * configuration and only the schema can differ.
 */
namespace IpPbx.Configuration.Controller.Mapping
{
    using System.Data.Entity.ModelConfiguration;
    using Model;
    
    
    /// <summary>
    /// EntityTypeConfiguration for CallbackOnBusyList.
    /// </summary>
    public class CallbackOnBusyListMap : EntityTypeConfiguration<CallbackOnBusyList>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CallbackOnBusyListMap"/> class.
        /// </summary>
        public CallbackOnBusyListMap() : this("dbo")
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CallbackOnBusyListMap"/> class.
        /// </summary>
        /// <param name="schema">The schema to use.</param>
        public CallbackOnBusyListMap(string schema)
        {
            this.ToTable("CallbackOnBusyList", schema);
            HasKey(x => x.CallbackOnBusyListId);

            // The key is an identity column, so SQL Server assigns it on insert and EF reads it
            // back into CallbackOnBusyListId; EF leaves out of the INSERT any value the caller
            // sets on a new entity.
            this.Property(x => x.CallbackOnBusyListId).HasColumnName(@"CallbackOnBusyListID").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity);
            this.Property(x => x.UserId).HasColumnName(@"UserID").HasColumnType("int").IsRequired();
            // Name must be non-null and at most 50 characters; a 51-character name fails EF
            // validation on SaveChanges before any SQL is sent.
            this.Property(x => x.Name).HasColumnName(@"Name").HasColumnType("nvarchar").IsRequired().HasMaxLength(50);
            this.Property(x => x.DisplayName).HasColumnName(@"DisplayName").HasColumnType("nvarchar").IsOptional().HasMaxLength(100);
            this.Property(x => x.Created).HasColumnName(@"Created").HasColumnType("datetime").IsRequired();
            this.Property(x => x.Updated).HasColumnName(@"Updated").HasColumnType("datetime").IsRequired();
            this.Property(x => x.Imported).HasColumnName(@"Imported").HasColumnType("datetime").IsOptional();
            this.Property(x => x.MaxCount).HasColumnName(@"MaxCount").HasColumnType("int").IsRequired();
        }
    }
}
