/*
 * Maps ChangeLogEntry to the ChangeLog table, keyed by ChangeLogId. User and ItemName are
 * required, and the other text columns have no IsRequired call. Text lengths are capped at 128,
 * except HostName at 50, and every property gets a column name equal to its own name.
 */
using System.Data.Entity.ModelConfiguration;

using IpPbx.Configuration.Model;
using IpPbx.Configuration.Model.Entities;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class ChangeLogMap : EntityTypeConfiguration<ChangeLogEntry>
    {
        public ChangeLogMap()
        {
            // Primary Key
            HasKey(t => t.ChangeLogId);

            // Properties
            Property(t => t.User).IsRequired()
                                 .HasMaxLength(128);

            Property(t => t.ItemName).IsRequired()
                                     .HasMaxLength(128);

            // OriginalValue and ModifiedValue share the 128-character cap, so a longer value fails
            // EF validation on save.
            Property(t => t.OriginalValue).HasMaxLength(128);

            Property(t => t.ModifiedValue).HasMaxLength(128);

            Property(t => t.OwnerName).HasMaxLength(128);

            Property(t => t.AttributeName).HasMaxLength(128);

            Property(t => t.HostName).HasMaxLength(50);


            // Table & Column Mappings
            ToTable("ChangeLog");
            // Date, BillingRelevant and Kind get no length or required setting here, so their
            // column settings come from EF conventions for their types.
            Property(t => t.Date).HasColumnName("Date");
            Property(t => t.BillingRelevant).HasColumnName("BillingRelevant");
            Property(t => t.User).HasColumnName("User");
            Property(t => t.Kind).HasColumnName("Kind");
            Property(t => t.ItemName).HasColumnName("ItemName");
            Property(t => t.OriginalValue).HasColumnName("OriginalValue");
            Property(t => t.ModifiedValue).HasColumnName("ModifiedValue");
            Property(t => t.OwnerName).HasColumnName("OwnerName");
            Property(t => t.AttributeName).HasColumnName("AttributeName");
            Property(t => t.ChangeLogId).HasColumnName("ChangeLogId");
            Property(t => t.HostName).HasColumnName("HostName");
        }
    }
}
