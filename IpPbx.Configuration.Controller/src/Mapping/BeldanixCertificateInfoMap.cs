/*
 * Maps the certificate entity onto the BeldanixCertificateInfo table for Entity Framework, fixing
 * each column's name, SQL type, length limit and whether it may be null. The parameterless
 * constructor places the table in the dbo schema, and the other constructor lets the caller choose
 * the schema.
 */
using IpPbx.Configuration.Controller.Model;
using System.Data.Entity.ModelConfiguration;

namespace IpPbx.Configuration.Controller.Mapping
{
	public class BeldanixCertificateInfoMap : EntityTypeConfiguration<BeldanixCertificate>
	{
			public BeldanixCertificateInfoMap() : this("dbo") { }
			public BeldanixCertificateInfoMap(string schema)
			{
				ToTable("BeldanixCertificateInfo", schema);
			HasKey(x => x.Id);

				// Id is an identity column, so the database assigns it on insert and any value set
				// on the entity beforehand is not written.
				Property(x => x.Id).HasColumnName("Id").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity);
				Property(x => x.ConfigName).HasColumnName("ConfigName").HasColumnType("nvarchar").IsRequired().HasMaxLength(250);
				Property(x => x.Name).HasColumnName("Name").HasColumnType("nvarchar").IsRequired().HasMaxLength(150);
				Property(x => x.ThumbPrint).HasColumnName("ThumbPrint").HasColumnType("nvarchar").IsRequired().HasMaxLength(50);
				// StoreName and StoreLocation are kept as required int columns rather than as
				// text.
				Property(x => x.StoreName).HasColumnName("StoreName").HasColumnType("int").IsRequired();
				Property(x => x.StoreLocation).HasColumnName("StoreLocation").HasColumnType("int").IsRequired();
				Property(x => x.Issuer).HasColumnName("Issuer").HasColumnType("nvarchar").IsRequired().HasMaxLength(250);
				Property(x => x.ValidUntil).HasColumnName("ValidUntil").HasColumnType("datetimeoffset").IsRequired();
			}
	}
}
