/*
 * Maps RedialItem onto the RedialItems table, schema dbo by default, with a database-generated Id
 * and a required UserID and DateTime.
 */
using IpPbx.Configuration.Model.Entities;
using System;
using System.Data.Entity.ModelConfiguration;

namespace IpPbx.Configuration.Controller.Mapping
{
	public class RedialItemMap : EntityTypeConfiguration<RedialItem>
	{
		public RedialItemMap() : this("dbo") { }
		public RedialItemMap(string schema)
		{
			ToTable("RedialItems", schema);
			HasKey(x => x.Id);

			Property(x => x.Id).HasColumnName("Id").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity);
			Property(x => x.UserId).HasColumnName("UserID").HasColumnType("int").IsRequired();
			Property(x => x.Number).HasColumnName("Number").HasColumnType("nvarchar").IsOptional().HasMaxLength(50);
			// DateTime uses the older datetime type, while StartTime and EndTime use datetime2,
			// which has a wider range and finer precision; those two may be null.
			Property(x => x.DateTime).HasColumnName("DateTime").HasColumnType("datetime").IsRequired();
			Property(x => x.Name).HasColumnName("Name").HasColumnType("nvarchar").IsOptional().HasMaxLength(80);
			Property(x => x.StartTime).HasColumnName("StartTime").HasColumnType("datetime2").IsOptional();
			Property(x => x.EndTime).HasColumnName("EndTime").HasColumnType("datetime2").IsOptional();
			// NumberCanonical holds at most 20 characters, fewer than the 50 allowed for Number.
			Property(x => x.NumberCanonical).HasColumnName("NumberCanonical").HasColumnType("nvarchar").IsOptional().HasMaxLength(20);
		}
	}
}
