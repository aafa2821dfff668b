/*
 * Maps the favorite list entity onto the NameKeyList table, requiring the user, a name of at most
 * 50 characters, the maximum favorite count and both timestamps. The relationship at the end makes
 * each favorite belong to exactly one list through its FavoriteListId foreign key, with no
 * navigation property from the favorite back to the list.
 */
using System.Data.Entity.ModelConfiguration;
using System.ComponentModel.DataAnnotations.Schema;
using IpPbx.Web.Controller.Entities;

namespace IpPbx.Web.Controller.Mapping
{
    public class FavoriteListEntityMap : EntityTypeConfiguration<FavoriteListEntity>
    {
        #region Constructors

        public FavoriteListEntityMap()
        {
            // Primary Key
            HasKey(t => t.FavoriteListId);

            // Properties
            Property(t => t.UserId)
                .IsRequired();

            Property(t => t.Name)
                .IsRequired()
                .HasMaxLength(50);

            Property(t => t.MaxFavoriteCount)
                .IsRequired();

            Property(t => t.Created)
                .IsRequired();

            Property(t => t.Updated)
                .IsRequired();

            // Table & Column Mappings
            ToTable("NameKeyList");
            // FavoriteListId is stored in NameKeyListID and generated by the database on insert,
            // so a new list needs no key value set before saving.
            Property(t => t.FavoriteListId).HasColumnName("NameKeyListID").HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            Property(t => t.UserId).HasColumnName("UserID");
            Property(t => t.Name).HasColumnName("Name");
            // The count property and its column use different names: MaxFavoriteCount lives in
            // MaxNameKeyCount.
            Property(t => t.MaxFavoriteCount).HasColumnName("MaxNameKeyCount");
            Property(t => t.Created).HasColumnName("Created");
            Property(t => t.Updated).HasColumnName("Updated");

            // Relationships
            HasMany(t => t.Favorites)
                .WithRequired()
                .HasForeignKey(d => d.FavoriteListId);

        }
        #endregion
    }
}
