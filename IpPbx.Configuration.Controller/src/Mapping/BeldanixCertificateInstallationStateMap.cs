/*
 * Maps per-certificate installation states onto the BeldanixCertificateInstallationState table, in
 * schema dbo unless another is given. Each row belongs to one row of BeldanixCertificateInfo and
 * is identified by that certificate's id together with a Name.
 */
using IpPbx.Configuration.Controller.Model;
using System.Data.Entity.ModelConfiguration;

namespace IpPbx.Configuration.Controller.Mapping
{
	public class BeldanixCertificateInstallationStateMap : EntityTypeConfiguration<BeldanixCertificateInstallationState>
	{
		public BeldanixCertificateInstallationStateMap() : this("dbo") { }
		public BeldanixCertificateInstallationStateMap(string schema)
		{
			ToTable("BeldanixCertificateInstallationState", schema);
			// The composite key allows one state per Name for each certificate, so inserting the
			// same pair twice violates the key.
			HasKey(x => new { x.CertitficateId, x.Name });

			// CertitficateId is never generated; it must hold the Id of an existing certificate,
			// as the foreign key below requires.
			Property(x => x.CertitficateId).HasColumnName("CertitficateId").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
			Property(x => x.Name).HasColumnName("Name").HasColumnType("nvarchar").IsRequired().HasMaxLength(50).HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
			Property(x => x.InstallationState).HasColumnName("InstallationState").HasColumnType("int").IsRequired();

			// Foreign keys
            HasRequired(a => a.BeldanixCertificate).WithMany(b => b.BeldanixCertificateInstallationStates).HasForeignKey(c => c.CertitficateId);
			}
	}
}
