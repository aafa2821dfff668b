/*
 * Maps the HotKeyList entity to a table of the same name through Entity Framework's fluent
 * configuration, setting column names, SQL types, nullability and string lengths. The
 * parameterless constructor passes "dbo" to the schema-taking one, so all column rules live in one
 * place. The settings take effect only once this configuration is added to the model builder
 * before the model is built.
 */
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Web.Model.Mapping;
using System.ComponentModel.DataAnnotations.Schema;

namespace IpPbx.Configuration.Controller.Mapping
{
    /// <summary>
    /// "HotKeyList" Table mapping
    /// </summary>
    public class HotKeyListMap : EntityTypeConfiguration<HotKeyList>
    {
        /// <summary>
        /// Defaults the schema to "dbo"; pass another schema name to map the same table elsewhere.
        /// </summary>
        public HotKeyListMap() : this("dbo") { }

        public HotKeyListMap(string schema)
        {
            ToTable("HotKeyList", schema);
            HasKey(x => x.HotKeyListId);
            // The database fills this key on insert, so EF leaves it out of the INSERT and reads
            // the new value back.
            Property(x => x.HotKeyListId)
                .HasColumnName("HotKeyListID")
                .HasColumnType("int")
                .IsRequired()
                .HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            Property(x => x.UserId)
                .HasColumnName("UserID")
                .HasColumnType("int")
                .IsRequired();
            // Name is required and capped at 50 characters, so EF validation rejects a null or
            // longer Name at SaveChanges before any SQL is sent.
            Property(x => x.Name)
                .HasColumnName("Name")
                .HasColumnType("nvarchar")
                .IsRequired()
                .HasMaxLength(50);
            Property(x => x.DisplayName)
                .HasColumnName("DisplayName")
                .HasColumnType("nvarchar")
                .IsOptional()
                .HasMaxLength(100);
            Property(x => x.Created)
                .HasColumnName("Created")
                .HasColumnType("datetime")
                .IsRequired();
            Property(x => x.Updated)
                .HasColumnName("Updated")
                .HasColumnType("datetime")
                .IsRequired();
            Property(x => x.Imported)
                .HasColumnName("Imported")
                .HasColumnType("datetime")
                .IsOptional();
            Property(x => x.MaxHotKeyCount)
                .HasColumnName("MaxHotKeyCount")
                .HasColumnType("int")
                .IsRequired();
        }
    }
}
