/*
 * Maps the persistent script variable entity to the PersistentScriptVariables table in Entity
 * Framework's code-first model, naming each column and fixing its SQL type, nullability and
 * length. The parameterless constructor chains to the schema constructor with "dbo", so both paths
 * build the same mapping and differ only in the schema used.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;

using IpPbx.Configuration.Model.Entities;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class PersistentScriptVariableMap : EntityTypeConfiguration<PersistentScriptVariable>
    {
        public PersistentScriptVariableMap() : this("dbo")
        {}

        public PersistentScriptVariableMap(string schema)
        {
            ToTable("PersistentScriptVariables", schema);
            // Id is the key and an identity column, so the database assigns it on insert and a
            // value set on the entity before saving is not written.
            HasKey(x => x.Id);

            Property(x => x.Id).HasColumnName(@"Id").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            // UserId, GroupId and Namespace are all optional, so a variable can be stored with
            // none of them set; besides the key, only Scope and Name are required.
            Property(x => x.UserId).HasColumnName(@"UserId").HasColumnType("int").IsOptional();
            Property(x => x.GroupId).HasColumnName(@"GroupId").HasColumnType("int").IsOptional();
            Property(x => x.Namespace).HasColumnName(@"Namespace").HasColumnType("nvarchar").IsOptional().HasMaxLength(128);
            Property(x => x.Scope).HasColumnName(@"Scope").HasColumnType("int").IsRequired();
            Property(x => x.Name).HasColumnName(@"Name").HasColumnType("nvarchar").IsRequired().HasMaxLength(50);
            Property(x => x.Value).HasColumnName(@"Value").HasColumnType("nvarchar").IsOptional().HasMaxLength(1024);
            Property(x => x.CreatedAt).HasColumnName(@"CreatedAt").HasColumnType("datetime2").IsOptional();
            Property(x => x.ModifiedAt).HasColumnName(@"ModifiedAt").HasColumnType("datetime2").IsOptional();
            Property(x => x.CreatedByName).HasColumnName(@"CreatedByName").HasColumnType("nvarchar").IsOptional().HasMaxLength(80);
            Property(x => x.CreatedByNumber).HasColumnName(@"CreatedByNumber").HasColumnType("nvarchar").IsOptional().HasMaxLength(80);
            Property(x => x.ModifiedByName).HasColumnName(@"ModifiedByName").HasColumnType("nvarchar").IsOptional().HasMaxLength(80);
            Property(x => x.ModifiedByNumber).HasColumnName(@"ModifiedByNumber").HasColumnType("nvarchar").IsOptional().HasMaxLength(80);
        }
    }
}
