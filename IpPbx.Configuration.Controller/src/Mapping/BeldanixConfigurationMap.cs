/*
 * Maps the configuration entity onto the BeldanixConfiguration table, one row per ConfigName. The
 * table goes into schema dbo when the parameterless constructor is used.
 */
using IpPbx.Configuration.Model.Entities;
using System.Data.Entity.ModelConfiguration;

namespace IpPbx.Configuration.Controller.Mapping
{
	public class BeldanixConfigurationMap : EntityTypeConfiguration<BeldanixConfiguration>
	{
		public BeldanixConfigurationMap() : this("dbo") { }
		public BeldanixConfigurationMap(string schema)
		{
			ToTable("BeldanixConfiguration", schema);
			// ConfigName, up to 150 characters and supplied by the caller, is the key;
			// BeldanixCertificateInfo keeps its own ConfigName with up to 250 characters.
			HasKey(x => x.ConfigName);

			Property(x => x.ConfigName).HasColumnName("ConfigName").HasColumnType("nvarchar").IsRequired().HasMaxLength(150).HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
			// ServerName carries neither IsRequired nor IsOptional, so its nullability follows
			// Entity Framework's default for its property type.
			Property(x => x.ServerName).HasColumnName("ServerName").HasColumnType("nvarchar").HasMaxLength(150);
			// Both mode values are stored as required int columns.
			Property(x => x.ServerNameMode).HasColumnName("ServerNameMode").HasColumnType("int").IsRequired();
			Property(x => x.TlsCertificateMode).HasColumnName("TlsCertificateMode").HasColumnType("int").IsRequired();
			// PublicIpAddress and LetsEncryptEmail may be null, with limits of 50 and 150
			// characters.
			Property(x => x.PublicIpAddress).HasColumnName("PublicIpAddress").HasColumnType("nvarchar").IsOptional().HasMaxLength(50);
			Property(x => x.LetsEncryptEmail).HasColumnName("LetsEncryptEmail").HasColumnType("nvarchar").IsOptional().IsFixedLength().HasMaxLength(150);
			}
	}
}
