using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using IpPbx.Web.Controller.Entities;

namespace IpPbx.Web.Controller.Mapping
{
    /// <summary>
    /// Favourites are the entries of a favourite list, stored in NameKeyListEntry.
    /// </summary>
    public class FavoriteEntityMap : EntityTypeConfiguration<FavoriteEntity>
    {
        public FavoriteEntityMap()
        {
            HasKey(t => t.FavoriteId);

            Property(t => t.DialNumber).IsRequired().HasMaxLength(256);
            Property(t => t.Label).IsRequired().HasMaxLength(256);

            ToTable("NameKeyListEntry");
            Property(t => t.FavoriteId).HasColumnName("NameKeyListEntryID").HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            Property(t => t.FavoriteListId).HasColumnName("NameKeyListID");
            Property(t => t.FavoriteNumber).HasColumnName("NameKeyNumber");
            Property(t => t.DialNumber).HasColumnName("DialNumber");
            Property(t => t.Label).HasColumnName("Label");
        }
    }
}
