/*
 * Configures Entity Framework to store UserPhoneCall entities in the UserPhoneCalls table, giving
 * each property its column name, SQL type, maximum length and whether it may be null. The default
 * constructor places the table in the dbo schema, and the other constructor accepts any schema.
 */
using System.Data.Entity.ModelConfiguration;
using System.ComponentModel.DataAnnotations.Schema;
using IpPbx.Configuration.Model.Entities;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class UserPhoneCallMap : EntityTypeConfiguration<UserPhoneCall>
    {
        public UserPhoneCallMap()
            : this("dbo")
        {
        }

        public UserPhoneCallMap(string schema)
        {
            this.ToTable("UserPhoneCalls", schema);
            // Entity Framework treats each call and user pair as one entity, so the same
            // IpPbxPhoneCallId can belong to several users. Unlike the list view map, State,
            // DateTime and Viewed stay out of the key and can be updated.
            this.HasKey(x => new { x.IpPbxPhoneCallId, x.UserId });

            // Both key parts are set to None, so Entity Framework sends the values supplied on the
            // entity when inserting instead of waiting for the database to produce them.
            this.Property(x => x.IpPbxPhoneCallId).HasColumnName("IpPbxPhoneCallID").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            this.Property(x => x.UserId).HasColumnName("UserID").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            this.Property(x => x.CallingNumber).HasColumnName("CallingNumber").HasColumnType("nvarchar").IsOptional().HasMaxLength(50);
            this.Property(x => x.CallingName).HasColumnName("CallingName").HasColumnType("nvarchar").IsOptional().HasMaxLength(80);
            this.Property(x => x.State).HasColumnName("State").HasColumnType("smallint").IsRequired();
            // This column is SQL datetime, so values before 1753 cannot be stored, whereas
            // StartTime and EndTime use datetime2.
            this.Property(x => x.DateTime).HasColumnName("DateTime").HasColumnType("datetime").IsRequired();
            this.Property(x => x.Viewed).HasColumnName("Viewed").HasColumnType("bit").IsRequired();
            this.Property(x => x.CalledNumber).HasColumnName("CalledNumber").HasColumnType("nvarchar").IsOptional().HasMaxLength(50);
            this.Property(x => x.CalledName).HasColumnName("CalledName").HasColumnType("nvarchar").IsOptional().HasMaxLength(150);
            this.Property(x => x.ConnectedNumber).HasColumnName("ConnectedNumber").HasColumnType("nvarchar").IsOptional().HasMaxLength(50);
            this.Property(x => x.ConnectedName).HasColumnName("ConnectedName").HasColumnType("nvarchar").IsOptional().HasMaxLength(150);
            this.Property(x => x.StartTime).HasColumnName("StartTime").HasColumnType("datetime2").IsOptional();
            this.Property(x => x.EndTime).HasColumnName("EndTime").HasColumnType("datetime2").IsOptional();
            this.Property(x => x.CallingNumberCanonical).HasColumnName("CallingNumberCanonical").HasColumnType("nvarchar").IsOptional().HasMaxLength(50);
            this.Property(x => x.CalledNumberCanonical).HasColumnName("CalledNumberCanonical").HasColumnType("nvarchar").IsOptional().HasMaxLength(50);
            this.Property(x => x.ConnectedNumberCanonical).HasColumnName("ConnectedNumberCanonical").HasColumnType("nvarchar").IsOptional().HasMaxLength(50);
        }
    }
}
