/*
 * Maps the UserPhoneCallListViewEntry entity onto the UserPhoneCallListView database object with
 * the Entity Framework fluent API, setting each column's name, SQL type, length and whether it may
 * be null. The parameterless constructor passes "dbo" to the schema constructor, so all
 * configuration lives in one place.
 */
using System.Data.Entity.ModelConfiguration;
using System.ComponentModel.DataAnnotations.Schema;
using IpPbx.Configuration.Model.Entities;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class UserPhoneCallListViewMap : EntityTypeConfiguration<UserPhoneCallListViewEntry>
    {
        /// <summary>
        /// Used when no schema is given, and equivalent to calling the other constructor with
        /// "dbo".
        /// </summary>
        public UserPhoneCallListViewMap()
            : this("dbo")
        {
        }

        public UserPhoneCallListViewMap(string schema)
        {
            this.ToTable("UserPhoneCallListView", schema);
            // Entity Framework identifies an entry by all five values together. Two rows that
            // match on call, user, state, time and viewed flag would resolve to the same tracked
            // object. State and Viewed are key values, so they cannot be changed on a tracked
            // entry.
            this.HasKey(x => new { x.IpPbxPhoneCallId, x.UserId, x.State, x.DateTime, x.Viewed });

            // None means the key values come from the entity rather than from the database.
            this.Property(x => x.IpPbxPhoneCallId).HasColumnName("IpPbxPhoneCallID").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            this.Property(x => x.UserId).HasColumnName("UserID").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            this.Property(x => x.CallingNumber).HasColumnName("CallingNumber").HasColumnType("nvarchar").IsOptional().HasMaxLength(50);
            this.Property(x => x.CallingNumberCanonical).HasColumnName("CallingNumberCanonical").HasColumnType("nvarchar").IsOptional().HasMaxLength(50);
            this.Property(x => x.CallingName).HasColumnName("CallingName").HasColumnType("nvarchar").IsOptional().HasMaxLength(80);
            this.Property(x => x.State).HasColumnName("State").HasColumnType("smallint").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            // The datetime type only holds dates from 1753 onward, unlike StartTime and EndTime
            // below, which use datetime2.
            this.Property(x => x.DateTime).HasColumnName("DateTime").HasColumnType("datetime").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            this.Property(x => x.Viewed).HasColumnName("Viewed").HasColumnType("bit").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            this.Property(x => x.CallbackState).HasColumnName("CallbackState").HasColumnType("int").IsOptional();
            this.Property(x => x.CalledNumber).HasColumnName("CalledNumber").HasColumnType("nvarchar").IsOptional().HasMaxLength(50);
            this.Property(x => x.CalledNumberCanonical).HasColumnName("CalledNumberCanonical").HasColumnType("nvarchar").IsOptional().HasMaxLength(50);
            this.Property(x => x.CalledName).HasColumnName("CalledName").HasColumnType("nvarchar").IsOptional().HasMaxLength(150);
            this.Property(x => x.ConnectedName).HasColumnName("ConnectedName").HasColumnType("nvarchar").IsOptional().HasMaxLength(150);
            this.Property(x => x.ConnectedNumber).HasColumnName("ConnectedNumber").HasColumnType("nvarchar").IsOptional().HasMaxLength(50);
            this.Property(x => x.ConnectedNumberCanonical).HasColumnName("ConnectedNumberCanonical").HasColumnType("nvarchar").IsOptional().HasMaxLength(50);
            this.Property(x => x.StartTime).HasColumnName("StartTime").HasColumnType("datetime2").IsOptional();
            this.Property(x => x.EndTime).HasColumnName("EndTime").HasColumnType("datetime2").IsOptional();
        }
    }
}
