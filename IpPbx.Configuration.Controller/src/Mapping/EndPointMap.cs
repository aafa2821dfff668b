/*
 * Maps the EndPoint entity to the EndPoint table, with a store-generated identity key and length
 * limits on the address parts; Host is the only string property configured as required.
 */
using System.Data.Entity.ModelConfiguration;
using System.ComponentModel.DataAnnotations.Schema;
using IpPbx.Configuration.Model.Entities;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class EndPointMap : EntityTypeConfiguration<EndPoint>
    {
        public EndPointMap()
        {
            // Primary Key
            HasKey(t => t.EndPointId);
            // Identity means the database assigns EndPointId on insert and EF reads it back after
            // SaveChanges, so any value set on a new entity before inserting is not written.
            Property(t => t.EndPointId).HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);

            // Properties
            Property(t => t.Protocol)
                .HasMaxLength(20);

            Property(t => t.Host)
                .IsRequired()
                .HasMaxLength(128);

            Property(t => t.Path)
                .HasMaxLength(128);

            // Table & Column Mappings
            ToTable("EndPoint");
            Property(t => t.EndPointId).HasColumnName("EndPointId");
            Property(t => t.Protocol).HasColumnName("Protocol");
            Property(t => t.Host).HasColumnName("Host");
            Property(t => t.Path).HasColumnName("Path");
            Property(t => t.Port).HasColumnName("Port");
        }
    }
}
