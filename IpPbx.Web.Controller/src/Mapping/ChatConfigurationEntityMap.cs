using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using IpPbx.Web.Controller.Entities;

namespace IpPbx.Web.Controller.Mapping
{
    /// <summary>
    /// Maps the chat service id column of Users; rows are only read and updated here.
    /// </summary>
    public class ChatConfigurationEntityMap : EntityTypeConfiguration<ChatConfigurationEntity>
    {
        public ChatConfigurationEntityMap()
        {
            HasKey(t => t.UserId);

            Property(t => t.ChatUserId).HasMaxLength(256);

            ToTable("Users");
            Property(t => t.UserId).HasColumnName("UserID").HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(t => t.ChatUserId).HasColumnName("ChatUserId");
        }
    }
}
