/*
 * Maps the public number provisioning view entry to PublicNumberProvisioningView, with user,
 * public number and provisioning task columns side by side in each row. ToTable is given the
 * view's name, and a row is identified by user and public number together.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;

using IpPbx.Configuration.Model.Info;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class PublicNumberProvisioningViewMap : EntityTypeConfiguration<PublicNumberProvisioningViewEntry>
    {
        public PublicNumberProvisioningViewMap() : this("dbo")
        {}

        public PublicNumberProvisioningViewMap(string schema)
        {
            ToTable("PublicNumberProvisioningView", schema);
            // The composite key lets one user appear with several numbers and one number with
            // several users, but each user and number pair must occur only once.
            HasKey(z => new {z.UserId, z.PublicNumberId});

            // The key and other required columns are marked not database-generated, so EF treats
            // their values as supplied rather than as generated by the database.
            Property(x => x.UserId).HasColumnName(@"UserID").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.UserName).HasColumnName(@"UserName").HasColumnType("nvarchar").IsRequired().HasMaxLength(80).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.Oid).HasColumnName(@"Oid").HasColumnType("nvarchar").IsOptional().HasMaxLength(50);
            Property(x => x.UniquePrincipalName).HasColumnName(@"UniquePrincipalName").HasColumnType("nvarchar").IsOptional().HasMaxLength(50);
            Property(x => x.FeatureId).HasColumnName(@"FeatureId").HasColumnType("uniqueidentifier").IsOptional();
            Property(x => x.PublicNumberId).HasColumnName(@"PublicNumberID").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.Number).HasColumnName(@"Number").HasColumnType("varchar").IsRequired().IsUnicode(false).HasMaxLength(256).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.IsTeamsNumber).HasColumnName(@"IsTeamsNumber").HasColumnType("bit").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            // Every task column is optional, so an entry that has no task data comes back with
            // nulls in these properties instead of failing to materialize.
            Property(x => x.CreatedAt).HasColumnName(@"CreatedAt").HasColumnType("datetimeoffset").IsOptional();
            Property(x => x.ProvisioningTasksId).HasColumnName(@"ProvisioningTasksId").HasColumnType("int").IsOptional();
            Property(x => x.FinishedAt).HasColumnName(@"FinishedAt").HasColumnType("datetimeoffset").IsOptional();
            Property(x => x.SentAt).HasColumnName(@"SentAt").HasColumnType("datetimeoffset").IsOptional();
            Property(x => x.TaskResult).HasColumnName(@"TaskResult").HasColumnType("int").IsOptional();
            Property(x => x.TaskState).HasColumnName(@"TaskState").HasColumnType("int").IsOptional();
            Property(x => x.TaskType).HasColumnName(@"TaskType").HasColumnType("int").IsOptional();
        }
    }
}
