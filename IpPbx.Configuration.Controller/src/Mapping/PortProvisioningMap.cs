/*
 * Maps the port provisioning entity to the PortProvisioning table, linking a port to the
 * provisioning task that covers it.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;

using IpPbx.Configuration.Controller.Model;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class PortProvisioningMap : EntityTypeConfiguration<PortProvisioning>
    {
        public PortProvisioningMap() : this("dbo")
        {}

        public PortProvisioningMap(string schema)
        {
            ToTable("PortProvisioning", schema);
            HasKey(x => x.PortId);

            // PortId is the key and is not database-generated, so the caller must set it, and a
            // port can have at most one row here.
            Property(x => x.PortId).HasColumnName(@"PortId").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.ProvisioningTasksId).HasColumnName(@"ProvisioningTasksId").HasColumnType("int").IsRequired();

            // Foreign keys
            HasRequired(a => a.ProvisioningTask).WithMany(b => b.PortProvisionings).HasForeignKey(c => c.ProvisioningTasksId);
        }
    }
}
