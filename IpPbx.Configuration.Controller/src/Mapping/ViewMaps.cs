/*
 * Tells Entity Framework 6 how to read several database views and tables: the name, the schema
 * ("dbo" unless another is passed) and the key of each. Views have no key of their own, so the key
 * declared here is what Entity Framework uses to tell rows apart and to track them. Two rows with
 * the same key values would be read as the same entity.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;

namespace IpPbx.Configuration.Controller.Mapping
{
    // Read views of the web administration and the scale unit tables.

    public class UserWebInfoMap : EntityTypeConfiguration<UserWebInfo>
    {
        public UserWebInfoMap() : this("dbo") { }

        public UserWebInfoMap(string schema)
        {
            ToTable("UserWebInfoView", schema);
            HasKey(x => x.UserID);
            // None stops Entity Framework from treating the key as database-generated; the value
            // comes from the view's row.
            Property(x => x.UserID).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
        }
    }

    public class GroupMemberWebInfoMap : EntityTypeConfiguration<GroupMemberWebInfo>
    {
        public GroupMemberWebInfoMap() : this("dbo") { }

        public GroupMemberWebInfoMap(string schema)
        {
            ToTable("GroupMemberWebInfoView", schema);
            // With this composite key a row stands for one user in one group, so the same user can
            // appear once for each group they belong to.
            HasKey(x => new { x.GroupID, x.UserID });
        }
    }

    public class SignalRelationWebInfoMap : EntityTypeConfiguration<SignalRelationWebInfo>
    {
        public SignalRelationWebInfoMap() : this("dbo") { }

        public SignalRelationWebInfoMap(string schema)
        {
            ToTable("SignalRelationWebInfoView", schema);
            HasKey(x => x.SigRelID);
            Property(x => x.SigRelID).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
        }
    }

    public class GroupMessageCountMap : EntityTypeConfiguration<GroupMessageCount>
    {
        public GroupMessageCountMap() : this("dbo") { }

        public GroupMessageCountMap(string schema)
        {
            ToTable("GroupMessageCounts", schema);
            // The message counts follow the same pattern: one row per user and group, with both
            // key values given rather than generated.
            HasKey(x => new { x.UserId, x.GroupId });
            Property(x => x.UserId).HasColumnName("UserID").HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.GroupId).HasColumnName("GroupID").HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
        }
    }

    public class FirmwareLorveniaMap : EntityTypeConfiguration<FirmwareLorvenia>
    {
        public FirmwareLorveniaMap() : this("dbo") { }

        public FirmwareLorveniaMap(string schema)
        {
            ToTable("FirmwareLorvenia", schema);
            HasKey(x => x.Id);
            // Unlike the views, this table's Id is assigned by the database on insert.
            Property(x => x.Id).HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
        }
    }

    public class VendorPackageMap : EntityTypeConfiguration<VendorPackage>
    {
        public VendorPackageMap() : this("dbo") { }

        public VendorPackageMap(string schema)
        {
            ToTable("VendorPackage", schema);
            // A package is identified by its id and version together.
            HasKey(x => new { x.PackageId, x.Version });
        }
    }

    public class SchemaVersionMap : EntityTypeConfiguration<SchemaVersion>
    {
        public SchemaVersionMap() : this("dbo") { }

        public SchemaVersionMap(string schema)
        {
            ToTable("SchemaVersion", schema);
            // The version number is itself the key and is set by whoever inserts the row, so each
            // version can be recorded only once.
            HasKey(x => x.Version);
            Property(x => x.Version).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
        }
    }
}
