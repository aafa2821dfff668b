/*
 * Maps the favourite entity onto the NameKeyListEntry table and renames every property to its
 * column there. Entity Framework reads this configuration when it builds the model, so queries and
 * saves of favourites use these names, lengths and key rules.
 */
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

            // Dial number and label must not be null and are limited to 256 characters, so any
            // code that writes favourites has to put in at least an empty string.
            Property(t => t.DialNumber).IsRequired().HasMaxLength(256);
            Property(t => t.Label).IsRequired().HasMaxLength(256);

            ToTable("NameKeyListEntry");
            // The key is an identity column, so the database assigns the id on insert and any id
            // set on a new entity is ignored.
            Property(t => t.FavoriteId).HasColumnName("NameKeyListEntryID").HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            Property(t => t.FavoriteListId).HasColumnName("NameKeyListID");
            Property(t => t.FavoriteNumber).HasColumnName("NameKeyNumber");
            Property(t => t.DialNumber).HasColumnName("DialNumber");
            Property(t => t.Label).HasColumnName("Label");
            Property(t => t.DeleteForDial).HasColumnName("DeleteForDial");
            Property(t => t.DialImmediately).HasColumnName("DialImmediately");
            Property(t => t.DirectCall).HasColumnName("DirectCall");
            // A favourite bound to a phonebook user keeps that user's entity reference.
            Property(t => t.EmployeeId).HasColumnName("IpPbxEntityID");
            Property(t => t.EmployeeEntityType).HasColumnName("IpPbxEntityType");
            Property(t => t.EmployeeSiteId).HasColumnName("IpPbxSiteID");
        }
    }
}
