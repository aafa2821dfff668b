/*
 * Maps the UserIdentity entity onto the UserIdentityView object in a given schema; the
 * parameterless constructor chains to the schema overload with "dbo". UserId is the key, and like
 * the other non-null columns it is marked DatabaseGeneratedOption.None, so EF sends the entity's
 * own values rather than expecting the database to produce them. Each mapped property gets an
 * explicit column name, SQL type and nullability, plus a maximum length for strings. Login,
 * UserEmailAddress and FeatureProfileGlobalId are the only optional columns, so they can be null
 * after a query. The remaining two properties are excluded from the mapping entirely.
 */
using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Controller.Model;

namespace IpPbx.Configuration.Controller.Mapping
{
    /// <summary>
    /// UserIdentity mapping config that is used for EF code first generation
    /// </summary>
    public class UserIdentityMap : EntityTypeConfiguration<UserIdentity>
    {
        /// <summary>
        /// UserIdentityMap mapping configuration constructor 
        /// </summary>	
        public UserIdentityMap()
            : this("dbo")
        {

        }
        /// <summary>
        /// UserIdentityMap mapping configuration constructor 
        /// </summary>	
        /// <param name="schema">Database schema name</param>
        public UserIdentityMap(string schema)
        {
            // ToTable 
            ToTable("UserIdentityView", schema);
            // Primary Key
            this.HasKey(t => t.UserId);

            // Table & Column Mappings
            // Properties
            // UserId - int NOT NULL 
            Property(t => t.UserId)
                .HasColumnName("UserID")
                .HasColumnType("int")
                .IsRequired()
                .HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            // Name - nvarchar NOT NULL 
            Property(t => t.Name)
                .HasColumnName("Name")
                .HasColumnType("nvarchar")
                .IsRequired()
                .HasMaxLength(80)
                .HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            // Login - nvarchar NULL 
            Property(t => t.Login)
                .HasColumnName("Login")
                .HasColumnType("nvarchar")
                .IsOptional()
                .HasMaxLength(80);
            // TenantDomain - nvarchar NOT NULL 
            Property(t => t.TenantDomain)
                .HasColumnName("TenantDomain")
                .HasColumnType("nvarchar")
                .IsRequired()
                .HasMaxLength(120)
                .HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            // AdminProfileId - int NOT NULL 
            Property(t => t.AdminProfileId)
                .HasColumnName("AdminProfileID")
                .HasColumnType("int")
                .IsRequired()
                .HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            // AdminProfileName - nvarchar NOT NULL 
            Property(t => t.AdminProfileName)
                .HasColumnName("AdminProfileName")
                .HasColumnType("nvarchar")
                .IsRequired()
                .HasMaxLength(100)
                .HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            // RequiredSecurityLevel - smallint NOT NULL 
            Property(t => t.RequiredSecurityLevel)
                .HasColumnName("RequiredSecurityLevel")
                .HasColumnType("smallint")
                .IsRequired()
                .HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            // UserEmailAddress - nvarchar NULL 
            Property(t => t.UserEmailAddress)
                .HasColumnName("UserEmailAddress")
                .HasColumnType("nvarchar")
                .IsOptional()
                .HasMaxLength(256);
            // IpPbxLoginAllowed - bit NOT NULL 
            Property(t => t.IpPbxLoginAllowed)
                .HasColumnName("IpPbxLoginAllowed")
                .HasColumnType("bit")
                .IsRequired()
                .HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            // WindowsLoginAllowed - bit NOT NULL 
            Property(t => t.WindowsLoginAllowed)
                .HasColumnName("WindowsLoginAllowed")
                .HasColumnType("bit")
                .IsRequired()
                .HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            // FederatedLoginAllowed - bit NOT NULL 
            Property(t => t.FederatedLoginAllowed)
                .HasColumnName("FederatedLoginAllowed")
                .HasColumnType("bit")
                .IsRequired()
                .HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            // Locked - bit NOT NULL 
            Property(t => t.Locked)
                .HasColumnName("Locked")
                .HasColumnType("bit")
                .IsRequired()
                .HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            // FeatureProfileGlobalId - uniqueidentifier NULL
            Property(t => t.FeatureProfileGlobalId)
                .HasColumnName("FeatureProfileGlobalId")
                .HasColumnType("uniqueidentifier")
                .IsOptional();

            // UniquePrincipalName has no column here, so EF neither selects nor saves it. After a
            // query it holds only what the entity class or calling code assigns. Without this
            // call, EF would map it by convention to a column of the same name and include that
            // column in every query against the view.
            this.Ignore(x => x.UniquePrincipalName);
            // AdminUserId is excluded in the same way. It is not loaded from the view and is not
            // written back, so anything that needs it must fill it after the entity is
            // materialized. It should not be confused with AdminProfileId, which is mapped to the
            // AdminProfileID column.
            this.Ignore(x => x.AdminUserId);
        }
    }
}
