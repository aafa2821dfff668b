/*
 * Maps the public number provisioning entity to the PublicNumberProvisioning table, linking a
 * public number to its provisioning task.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;

using IpPbx.Configuration.Controller.Model;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class PublicNumberProvisioningMap : EntityTypeConfiguration<PublicNumberProvisioning>
    {
        public PublicNumberProvisioningMap() : this("dbo")
        {}

        public PublicNumberProvisioningMap(string schema)
        {
            ToTable("PublicNumberProvisioning", schema);
            HasKey(x => x.PublicNumberId);

            // PublicNumberId is the key and is not database-generated, so the caller supplies it,
            // and each public number can have at most one row here.
            Property(x => x.PublicNumberId).HasColumnName(@"PublicNumberId").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.ProvisioningTasksId).HasColumnName(@"ProvisioningTasksId").HasColumnType("int").IsRequired();

            // Foreign keys
            HasRequired(a => a.ProvisioningTask).WithMany(b => b.PublicNumberProvisionings).HasForeignKey(c => c.ProvisioningTasksId);
        }
    }
}
