/*
 * Maps the AdminUserIdentity entity onto the AdminUserIdentityView database object, in the dbo
 * schema by default, telling Entity Framework which columns identify a row and which values are
 * required.
 */
using IpPbx.Configuration.Controller.Model;
using System.Data.Entity.ModelConfiguration;
using System.ComponentModel.DataAnnotations.Schema;


namespace IpPbx.Configuration.Controller.Mapping
{
    // AdminUserIdentityView
    public class AdminUserIdentityViewMap : EntityTypeConfiguration<AdminUserIdentity>
    {
        public AdminUserIdentityViewMap() : this("dbo")
        {
        }

        public AdminUserIdentityViewMap(string schema)
        {
            // The object is named as a view, so Entity Framework reads from it like a table, and
            // the key declared below exists only in this model.
            ToTable("AdminUserIdentityView", schema);
            // Five columns together form the key, so one admin user appears once per combination
            // of tenant domain and admin profile; the profile name and security level are part of
            // the key as well.
            HasKey(x => new {x.AdminUserId , x.TenantDomain, x.AdminProfileId, x.AdminProfileName, x.RequiredSecurityLevel});
            Property(x => x.AdminUserId).HasColumnName("AdminUserID").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            // WindowsIdentitiy is the only column that may be null, and it is not part of the key.
            Property(x => x.WindowsIdentitiy).HasColumnName("WindowsIdentitiy").HasColumnType("nvarchar").IsOptional().HasMaxLength(128);
            Property(x => x.TenantDomain).HasColumnName("TenantDomain").HasColumnType("nvarchar").IsRequired().HasMaxLength(120).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.AdminProfileId).HasColumnName("AdminProfileId").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.AdminProfileName).HasColumnName("AdminProfileName").HasColumnType("nvarchar").IsRequired().HasMaxLength(100).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.RequiredSecurityLevel).HasColumnName("RequiredSecurityLevel").HasColumnType("smallint").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
        }
    }
}
