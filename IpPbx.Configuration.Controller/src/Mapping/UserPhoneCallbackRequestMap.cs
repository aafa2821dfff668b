/*
 * Maps UserPhoneCallbackRequest entities onto the UserPhoneCallbackRequests table, placed in dbo
 * unless another schema is passed in. Rows are identified by the pair of phone call and called
 * user, and every column type is set explicitly, with CalledNumber and CalledName the only
 * nullable columns.
 */
using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Model.Entities;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class UserPhoneCallbackRequestMap : EntityTypeConfiguration<UserPhoneCallbackRequest>
    {
        /// <summary>
        /// With no schema given, this delegates to the schema constructor with dbo.
        /// </summary>
        public UserPhoneCallbackRequestMap()
            : this("dbo")
        {
        }

        public UserPhoneCallbackRequestMap(string schema)
        {
            this.ToTable("UserPhoneCallbackRequests", schema);

            // Key order follows the anonymous type, call ID first and called user second; with
            // DatabaseGeneratedOption.None below, callers must set both values before insert.
            this.HasKey(t => new { t.IpPbxPhoneCallId, t.CalledUserId });

            Property(x => x.IpPbxPhoneCallId)
                .HasColumnName("IpPbxPhoneCallID")
                .HasColumnType("int")
                .IsRequired()
                .HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);

            Property(x => x.CalledUserId)
                .HasColumnName("CalledUserID")
                .HasColumnType("int")
                .IsRequired()
                .HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);

            Property(x => x.UserId) //int NOT NULL
                .HasColumnName("UserID")
                .HasColumnType("int")
                .IsRequired();

            Property(x => x.State) //smallint NOT NULL
                .HasColumnName("State")
                .HasColumnType("smallint")
                .IsRequired();

            Property(x => x.CalledNumber) //nvarchar(50) NULL
                .HasColumnName("CalledNumber")
                .HasColumnType("nvarchar")
                .IsOptional()
                .HasMaxLength(50);

            Property(x => x.CalledName) //nvarchar(150) NULL
                .HasColumnName("CalledName")
                .HasColumnType("nvarchar")
                .IsOptional()
                .HasMaxLength(150);

            // SQL datetime has a narrower range than .NET DateTime, so an unset default value
            // fails on insert, and stored times are rounded to about 3 ms.
            Property(x => x.DateTime) //datetime NOT NULL
                .HasColumnName("DateTime")
                .HasColumnType("datetime")
                .IsRequired();
        }
    }
}
