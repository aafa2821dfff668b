/*
 * Maps the NumberHistoryList entity to its table with Entity Framework fluent configuration. The
 * column layout matches the hot-key list, plus a MaxHistoryCount limit and a row-version column.
 * The parameterless constructor passes "dbo" to the schema constructor. Because of the row
 * version, saving a changed entity fails with a concurrency exception when another writer has
 * updated the row since it was loaded.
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
    /// "NumberHistoryList" Table mapping
    /// </summary>
    public class NumberHistoryListMap : EntityTypeConfiguration<NumberHistoryList>
    {
        public NumberHistoryListMap() : this("dbo") { }

        public NumberHistoryListMap(string schema)
        {
            ToTable("NumberHistoryList", schema);
            HasKey(x => x.NumberHistoryListId);
            // Identity key: EF leaves it out of INSERT statements and reads it back after the row
            // is created.
            Property(x => x.NumberHistoryListId)
                .HasColumnName("NumberHistoryListID")
                .HasColumnType("int")
                .IsRequired()
                .HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            Property(x => x.UserId)
                .HasColumnName("UserID")
                .HasColumnType("int")
                .IsRequired();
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
            Property(x => x.MaxHistoryCount)
                .HasColumnName("MaxHistoryCount")
                .HasColumnType("int")
                .IsRequired();
            // As a row version, this column is generated by the store and sent in the WHERE clause
            // of updates and deletes; if zero rows are affected, EF raises
            // DbUpdateConcurrencyException.
            Property(x => x.Timestamp)
                .HasColumnName("Timestamp")
                .HasColumnType("timestamp")
                .IsOptional()
                .IsRowVersion();
        }
    }
}
