/*
 * Maps the TabList entity to its table using Entity Framework fluent configuration. It follows the
 * same pattern as the other list mappings, with a general MaxCount limit and a row-version column.
 * The parameterless constructor hands "dbo" to the schema constructor, which holds all the column
 * rules.
 */
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Web.Model.Mapping;
using System.ComponentModel.DataAnnotations.Schema;

namespace IpPbx.Configuration.Controller.Mapping
{
    /// <summary>
    /// "TabList" Table mapping
    /// </summary>
    public class TabListMap : EntityTypeConfiguration<TabList>
    {
        public TabListMap() : this("dbo") { }

        public TabListMap(string schema)
        {
            ToTable("TabList", schema);
            // Single-column key, generated by the database as an identity and read back after
            // insert.
            HasKey(x => x.TabListId);
            Property(x => x.TabListId)
                .HasColumnName("TabListID")
                .HasColumnType("int")
                .IsRequired()
                .HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            Property(x => x.UserId)
                .HasColumnName("UserID")
                .HasColumnType("int")
                .IsRequired();
            // Name is required up to 50 characters and DisplayName is optional up to 100; EF
            // validation rejects longer values at SaveChanges.
            Property(x => x.Name)
                .HasColumnName("Name")
                .HasColumnType("nvarchar")
                .IsRequired()
                .HasMaxLength(50);
            Property(x => x.DisplayName)
                .HasColumnName("DisplayName")
                .HasColumnType("nvarchar")
                .IsOptional()
                .HasMaxLength(100);
            Property(x => x.Created)
                .HasColumnName("Created")
                .HasColumnType("datetime")
                .IsRequired();
            Property(x => x.Updated)
                .HasColumnName("Updated")
                .HasColumnType("datetime")
                .IsRequired();
            Property(x => x.Imported)
                .HasColumnName("Imported")
                .HasColumnType("datetime")
                .IsOptional();
            Property(x => x.MaxCount)
                .HasColumnName("MaxCount")
                .HasColumnType("int")
                .IsRequired();
            // Row-version concurrency token: EF compares it on update and delete and throws
            // DbUpdateConcurrencyException when the row has changed since it was read.
            Property(x => x.Timestamp)
                .HasColumnName("Timestamp")
                .HasColumnType("timestamp")
                .IsOptional()
                .IsRowVersion();
        }
    }
}
