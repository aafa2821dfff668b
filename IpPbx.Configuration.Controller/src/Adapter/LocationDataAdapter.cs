/*
 * Reads and updates location records through an Entity Framework context that each public method
 * opens with CreateContext and disposes before returning. Any exception is passed to
 * HandleException, and whatever that returns is thrown. GetLocation and GetDefaultLocationId only
 * query. UpdateLocation copies the caller's values onto the stored location and matches its public
 * access prefixes by their Prefix string. It reports every pending change through the callbacks
 * before SaveChanges writes them.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Info;

namespace IpPbx.Configuration.Controller.Adapter
{
    public class LocationDataAdapter : Common.Controller
    {
        public LocationDataAdapter() {}
        
        public LocationDataAdapter(string connectionString) : base(connectionString)
        {
            ConnectionString = connectionString;
        }
        
        public Location GetLocation(int locationId)
        {
            Location result;
            try
            {
                using (IpPbxContext dbContext = CreateContext())
                {
                    // Automatic change detection is turned off because these queries only read.
                    // The entity that comes back is detached once the context is disposed.
                    dbContext.Configuration.AutoDetectChangesEnabled = false;
                    // Returns null when no location has the given id.
                    result = dbContext.Locations.FirstOrDefault(x => x.LocationID == locationId);
                    return result;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }
        
        public int GetDefaultLocationId()
        {
            int result = -1;
            try
            {
                using (IpPbxContext dbContext = CreateContext())
                {
                    dbContext.Configuration.AutoDetectChangesEnabled = false;
                    // The configured default is used only when this global config row exists and
                    // holds an integer value.
                    var item = dbContext.GlobalConfigItems.FirstOrDefault(x => x.Section == "CDS" && x.SubSection == "GlobalConfig" && x.KeyName == "DefaultLocation");
                    if (item != null && item.ValueInt.HasValue)
                    {
                        result = item.ValueInt.Value;
                    }
                    else 
                    {
                        // The fallback is the smallest LocationID, so ids 3, 5 and 9 give 3. On an
                        // empty table FirstOrDefault yields 0, so the initial -1 is never
                        // returned.
                        result = dbContext.Locations.Select(x => x.LocationID).OrderBy(x => x).FirstOrDefault();
                    }
                    return result;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }
        
        public Location UpdateLocation(Location location, Action<ChangeInfo> onChange, Action<PublicAccessPrefix> onAdd, Action<PublicAccessPrefix> onRemove)
        {
            Location result;
            try
            {
                using (IpPbxContext dbContext = CreateContext())
                {
                    // Include loads the stored prefixes so the set comparison below works on the
                    // persisted list. An unknown id returns null before any callback is invoked.
                    var foundLocation = dbContext.Locations.Where(x => x.LocationID == location.LocationID).Include(x => x.PublicAccessPrefixes).FirstOrDefault();
                    if (foundLocation == null)
                    {
                        return null;
                    }

                    // Copies the incoming object's values onto the tracked entity. The prefix
                    // collection is reconciled separately below.
                    dbContext.Entry(foundLocation).CurrentValues.SetValues(location);

                    // Prefixes are matched only by their Prefix text. For stored {"0","9"} and
                    // incoming {"9","00"}, "0" is removed, "00" is added, and "9" is left as
                    // stored.
                    var removedPrefixes = foundLocation.PublicAccessPrefixes.Where(x => !location.PublicAccessPrefixes.Any(y => y.Prefix == x.Prefix)).ToList();
                    var newPrefixes = location.PublicAccessPrefixes.Where(x => !foundLocation.PublicAccessPrefixes.Any(y => y.Prefix == x.Prefix)).ToList();
                    // Links each new prefix to the tracked location so it is inserted under that
                    // location.
                    newPrefixes.ForEach(x => x.Location = foundLocation);

                    dbContext.PublicAccessPrefixes.RemoveRange(removedPrefixes);
                    dbContext.PublicAccessPrefixes.AddRange(newPrefixes);

                    // The change tracker is read before SaveChanges because saving resets entries
                    // to Unchanged. That would lose the Modified state and the original values
                    // reported here.
                    foreach (var addedEntry in dbContext.ChangeTracker.Entries<Location>().Where(x => x.State == System.Data.Entity.EntityState.Modified))
                    {
                        // Raises one change entry per changed property of the modified location, with old
                        // and new values as strings, or null for null values.
                        foreach (var propName in addedEntry.CurrentValues.PropertyNames)
                        {
                            if (addedEntry.State == EntityState.Modified && !addedEntry.Property(propName).IsModified)
                                continue;

                            onChange(new ChangeInfo
                                     {
                                         ItemId = foundLocation.LocationID,
                                         Type = KindOfChange.UPDATE,
                                         ItemName = foundLocation.Name,
                                         ItemAttributeName = propName,
                                         ParentName = String.Empty,
                                         NewValue = addedEntry.CurrentValues[propName]?.ToString(),
                                         OldValue = addedEntry.OriginalValues[propName]?.ToString()
                                     });
                        }
                    }

                    // Deletions are reported before additions. onRemove and onAdd run before
                    // SaveChanges, so they have already been called if saving then fails.
                    foreach (var addedEntry in dbContext.ChangeTracker.Entries<PublicAccessPrefix>().Where(x => x.State == System.Data.Entity.EntityState.Deleted))
                    {
                        onChange(new ChangeInfo
                                 {
                                     ItemId = foundLocation.LocationID,
                                     Type = KindOfChange.DELETE,
                                     ItemName = foundLocation.Name,
                                     ItemAttributeName = "Prefix",
                                     ParentName = String.Empty,
                                     OldValue = addedEntry.Entity.Prefix,
                                 });
                        onRemove(addedEntry.Entity);
                    }

                    // These added prefixes are not saved yet, so only their Prefix text is
                    // reported, not any key the store would generate.
                    foreach (var addedEntry in dbContext.ChangeTracker.Entries<PublicAccessPrefix>().Where(x => x.State == System.Data.Entity.EntityState.Added))
                    {
                        onChange(new ChangeInfo
                                 {
                                     ItemId = foundLocation.LocationID,
                                     Type = KindOfChange.ADD,
                                     ItemName = foundLocation.Name,
                                     ItemAttributeName = "Prefix",
                                     ParentName = String.Empty,
                                     NewValue = addedEntry.Entity.Prefix,
                                 });
                        onAdd(addedEntry.Entity);
                    }


                    dbContext.SaveChanges();

                    // Returns the caller's object, not the tracked entity. Its newly added
                    // prefixes now point at the tracked location.
                    result = location;
                    return result;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }
    }
}
