/*
 * Maps the provisioning task entity to the ProvisioningTasks table, where each row holds a task's
 * type, state and result as int columns, its request and response documents, its timestamps and
 * its display text. Port and public number provisioning rows point at a task through
 * ProvisioningTasksId, as set up in their own maps.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;

using IpPbx.Configuration.Controller.Model;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class ProvisioningTaskMap : EntityTypeConfiguration<ProvisioningTask>
    {
        public ProvisioningTaskMap() : this("dbo")
        {}

        public ProvisioningTaskMap(string schema)
        {
            ToTable("ProvisioningTasks", schema);
            HasKey(x => x.Id);

            // Id is an identity key assigned by the database on insert, and the
            // ProvisioningTasksId foreign keys in the port and public number provisioning maps
            // refer to it.
            Property(x => x.Id).HasColumnName(@"Id").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            Property(x => x.TaskType).HasColumnName(@"TaskType").HasColumnType("int").IsRequired();
            Property(x => x.TaskState).HasColumnName(@"TaskState").HasColumnType("int").IsRequired();
            Property(x => x.TaskResult).HasColumnName(@"TaskResult").HasColumnType("int").IsOptional();
            Property(x => x.Item).HasColumnName(@"Item").HasColumnType("nvarchar").IsOptional().HasMaxLength(250);
            Property(x => x.RequestDocument).HasColumnName(@"RequestDocument").HasColumnType("nvarchar(max)").IsOptional();
            Property(x => x.ResponseDocment).HasColumnName(@"ResponseDocment").HasColumnType("nvarchar(max)").IsOptional();
            Property(x => x.BackEndTaskId).HasColumnName(@"BackEndTaskId").HasColumnType("int").IsOptional();
            // CreatedAt is the only required timestamp; SentAt and FinishedAt are optional and
            // stay null until set, and all three use datetimeoffset so the offset is stored with
            // the time.
            Property(x => x.CreatedAt).HasColumnName(@"CreatedAt").HasColumnType("datetimeoffset").IsRequired();
            Property(x => x.SentAt).HasColumnName(@"SentAt").HasColumnType("datetimeoffset").IsOptional();
            Property(x => x.FinishedAt).HasColumnName(@"FinishedAt").HasColumnType("datetimeoffset").IsOptional();
            Property(x => x.Description).HasColumnName(@"Description").HasColumnType("nvarchar").IsOptional().HasMaxLength(250);
            Property(x => x.DisplayResult).HasColumnName(@"DisplayResult").HasColumnType("nvarchar").IsOptional().HasMaxLength(250);
            Property(x => x.History).HasColumnName(@"History").HasColumnType("nvarchar(max)").IsOptional();
            Property(x => x.UserPrincipalName).HasColumnName(@"UserPrincipalName").HasColumnType("nvarchar").IsOptional().HasMaxLength(150);
        }
    }
}
