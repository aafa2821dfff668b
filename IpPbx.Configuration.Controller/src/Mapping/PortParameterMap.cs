/*
 * Maps the port parameter entity to the PortParameters table, where each row is one named setting
 * of a port whose value sits in one of several typed columns. ValueType is required, while every
 * Value column is optional and may be null.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;

using IpPbx.Configuration.Controller.Model;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class PortParameterMap : EntityTypeConfiguration<PortParameter>
    {
        public PortParameterMap() : this("dbo")
        {}

        public PortParameterMap(string schema)
        {
            ToTable("PortParameters", schema);
            HasKey(x => x.EntryId);

            // EntryId is the identity key, so the database numbers the rows; PortId only links a
            // row to its port and is not part of the key, so one port can have many parameters.
            Property(x => x.EntryId).HasColumnName(@"EntryID").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            Property(x => x.PortId).HasColumnName(@"PortID").HasColumnType("int").IsRequired();
            Property(x => x.Name).HasColumnName(@"Name").HasColumnType("nvarchar").IsRequired().HasMaxLength(40);
            Property(x => x.ValueType).HasColumnName(@"ValueType").HasColumnType("smallint").IsRequired();
            Property(x => x.ValueString).HasColumnName(@"ValueString").HasColumnType("nvarchar").IsOptional().HasMaxLength(256);
            // ValueText is a non-Unicode text column with its length set to the largest int value,
            // unlike ValueString, which stops at 256 characters.
            Property(x => x.ValueText).HasColumnName(@"ValueText").HasColumnType("text").IsOptional().IsUnicode(false).HasMaxLength(2147483647);
            Property(x => x.ValueInt).HasColumnName(@"ValueInt").HasColumnType("int").IsOptional();
            Property(x => x.ValueDecimal).HasColumnName(@"ValueDecimal").HasColumnType("decimal").IsOptional().HasPrecision(18,4);
            Property(x => x.ValueGuid).HasColumnName(@"ValueGuid").HasColumnType("uniqueidentifier").IsOptional();
            Property(x => x.ValueBinary).HasColumnName(@"ValueBinary").HasColumnType("varbinary").IsOptional().HasMaxLength(128);
            Property(x => x.ValueBit).HasColumnName(@"ValueBit").HasColumnType("bit").IsOptional();

            // Foreign keys
            HasRequired(a => a.Port).WithMany(b => b.PortParameters).HasForeignKey(c => c.PortId).WillCascadeOnDelete(false);
        }
    }
}
