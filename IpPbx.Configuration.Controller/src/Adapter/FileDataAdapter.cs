/*
 * Reads and writes file-storage settings and file metadata through a data context that each method
 * creates and disposes within its own call. Location settings are global config items under the
 * "CDS" section: move intervals, movement counts and semicolon-separated category lists for the
 * on-premises and S3 locations. They are read with fallback values and written back under the same
 * keys. Other methods query or update file categories, file hashes, file names and files whose
 * actual and expected locations differ. Every method wraps its work in a try block and throws
 * whatever HandleException returns, so callers see that exception rather than the original one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using SWConfigDataSharedLib.Common;

namespace IpPbx.Configuration.Controller.Adapter
{
    public class FileDataAdapter : Common.Controller
    {
        public FileDataAdapter() { }

        /// <summary>
        /// The connection string goes to the base constructor and is also assigned to
        /// ConnectionString here.
        /// </summary>
        public FileDataAdapter(string connectionString) : base(connectionString)
        {
            this.ConnectionString = connectionString;
        }

        /// <summary>
        /// Builds the location configuration from stored global items and also hands back, through
        /// categoryMapping, the raw category sets keyed by location. The last argument of each
        /// GlobalConfigItems read is the fallback passed for that item: 1 and 60 minutes, 20 and 1
        /// movements, an empty on-premises category list, and defaultS3CategoriesText for S3.
        /// </summary>
        public FileDataLocationConfiguration GetFileDataLocationConfiguration(string defaultS3CategoriesText, out Dictionary<FileDataLocation, HashSet<string>> categoryMapping)
        {
            FileDataLocationConfiguration result;
            try
            {
                using(var context = this.CreateContext())
                {
                    var minutesOnPremises = GlobalConfigItems.GetGlobalConfigItemIntValue(context, "CDS", "FileDataLocation", "MoveIntervalOnPrem", 1);
                    var minutesPowerCloud = GlobalConfigItems.GetGlobalConfigItemIntValue(context, "CDS", "FileDataLocation", "MoveIntervalPowerCloud", 60);
                    var ratioOnPremises = GlobalConfigItems.GetGlobalConfigItemIntValue(context, "CDS", "FileDataLocation", "NumberOffFileMovementsOnPremises", 20);
                    var ratioPowerCloud = GlobalConfigItems.GetGlobalConfigItemIntValue(context, "CDS", "FileDataLocation", "NumberOffFileMovementFenveDor", 1);
                    categoryMapping = new Dictionary<FileDataLocation, HashSet<string>>();
                    // Category text is lowercased, split on ';', stripped of empty pieces and
                    // de-duplicated by the HashSet, so "Fax;;fax;Voicemail" becomes {"fax",
                    // "voicemail"}.
                    categoryMapping[FileDataLocation.OnPremises] = GlobalConfigItems.GetGlobalConfigItemStringValue(context, "CDS", "FileDataManager", "Categories", "").ToLowerInvariant().Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToHashSet();
                    categoryMapping[FileDataLocation.S3] = GlobalConfigItems.GetGlobalConfigItemStringValue(context, "CDS", "S3FileDataManager", "Categories", defaultS3CategoriesText).ToLowerInvariant().Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToHashSet();
                    // S3 categories come first in the list, then on-premises ones. A name present
                    // in both sets yields two FileCategory entries with different locations.
                    var fileCategories = categoryMapping[FileDataLocation.S3].Select(category => new FileCategory { Category = category, FileDataLocation = FileDataLocation.S3 }).ToList();
                    fileCategories.AddRange(categoryMapping[FileDataLocation.OnPremises].Select(category => new FileCategory { Category = category, FileDataLocation = FileDataLocation.OnPremises }));
                    
                    result = new FileDataLocationConfiguration
                    {
                        Categories = fileCategories, 
                        LocationMoveRatioOnPremises = new FileDataLocationMoveRatio() { BaseInterval = TimeSpan.FromMinutes(minutesOnPremises), MaxMovements = ratioOnPremises },
                        LocationMoveRatioPowerCloud = new FileDataLocationMoveRatio() { BaseInterval = TimeSpan.FromMinutes(minutesPowerCloud), MaxMovements = ratioPowerCloud },
                    };
                    context.SaveChanges();
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
            return result;
        }

        /// <summary>
        /// Writes each value back under the same keys that GetFileDataLocationConfiguration reads,
        /// then saves once.
        /// </summary>
        public void WriteFileDataLocationConfiguration(FileDataLocationConfiguration config)
        {
            try
            {
                using (var context = this.CreateContext())
                {
                    // The int cast truncates TotalMinutes, so a 90-second interval is stored as 1
                    // minute and a 30-second one as 0.
                    GlobalConfigItems.WriteGlobalConfigItem(context, "CDS", "FileDataLocation", "MoveIntervalOnPrem", (int)config.LocationMoveRatioOnPremises.BaseInterval.TotalMinutes);
                    GlobalConfigItems.WriteGlobalConfigItem(context, "CDS", "FileDataLocation", "MoveIntervalPowerCloud", (int)config.LocationMoveRatioPowerCloud.BaseInterval.TotalMinutes);
                    GlobalConfigItems.WriteGlobalConfigItem(context, "CDS", "FileDataLocation", "NumberOffFileMovementsOnPremises", config.LocationMoveRatioOnPremises.MaxMovements);
                    GlobalConfigItems.WriteGlobalConfigItem(context, "CDS", "FileDataLocation", "NumberOffFileMovementFenveDor", config.LocationMoveRatioPowerCloud.MaxMovements);
                    // Categories are joined with ';' per location without lowercasing. The reader
                    // lowercases them when it loads them again.
                    GlobalConfigItems.WriteGlobalConfigItem(context, "CDS", "S3FileDataManager", "Categories",
                                                            string.Join(";",config.Categories.Where(x => x.FileDataLocation == FileDataLocation.S3).Select(x => x.Category)));
                    GlobalConfigItems.WriteGlobalConfigItem(context, "CDS", "FileDataManager", "Categories",
                                                            string.Join(";", config.Categories.Where(x => x.FileDataLocation == FileDataLocation.OnPremises).Select(x => x.Category)));
                    context.SaveChanges();
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Returns every FileCategories row, materialized by ToList before the context is disposed.
        /// </summary>
        public List<FileCategory> GetFileCategories()
        {
            try
            {
                using (var context = this.CreateContext())
                {
                    return context.FileCategories.ToList();
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Upserts by Category: a stored name gets its location changed, and an unknown name is
        /// added as given. Stored categories absent from the input keep their location, and nothing
        /// is deleted.
        /// </summary>
        public void UpdateFileCategories(List<FileCategory> categories)
        {
            try
            {
                using (var context = this.CreateContext())
                {
                    // ToDictionary keys on the exact Category string with the default comparer, so
                    // "Fax" and "fax" are different names. It throws if stored rows already share
                    // a Category.
                    var dbList = context.FileCategories.ToDictionary(x => x.Category);
                    categories.ForEach(cat =>
                    {
                        if (dbList.TryGetValue(cat.Category, out FileCategory target))
                        {
                            target.FileDataLocation = cat.FileDataLocation;
                        }
                        else
                        {
                            context.FileCategories.Add(cat);
                        }
                    });
                    // A single SaveChanges commits all location updates and inserts together.
                    context.SaveChanges();
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }
        /// <summary>
        /// Each inactive location adds its own filter, and the filters combine with AND. A row is
        /// kept only if neither Actual nor Expected equals any listed location. For [S3], a row
        /// moving from OnPremises to S3 is dropped. An empty list applies no filter, and at most
        /// amount rows are returned.
        /// </summary>
        public List<FilesWithWrongLocation> GetFileIdsWithWrongFileDataLocation(List<FileDataLocation> inactiveFileDataLocations, int amount)
        {
            List<FilesWithWrongLocation> result;
            try
            {
                using (var context = this.CreateContext())
                {
                    var query = context.FilesWithWrongLocations.AsQueryable();
                    foreach (var location in inactiveFileDataLocations)
                    {
                        // A foreach variable is fresh on each iteration in C#, so each lambda
                        // captures its own location instead of the last one.
                        query = query.Where(x => x.Actual != location && x.Expected != location);
                    }
                    result = query.Take(amount).ToList();
                }
            }
            catch(Exception e)
            {
                throw HandleException(e);
            }
            return result;
        }


        /// <summary>
        /// Looks the hash up by primary key with Find. It inserts a new hash for an unknown fileId
        /// and overwrites the stored one otherwise.
        /// </summary>
        public void SetFileHash(Guid fileId, string hash)
        {
            try
            {
                using (var context = this.CreateContext())
                {
                    var entry = context.FileHashes.Find(fileId);
                    if (entry == null)
                    {
                        entry = new FileHash()
                        {
                            FileId = fileId,
                            Hash = hash
                        };
                        context.FileHashes.Add(entry);
                    }
                    else
                    {
                        entry.Hash = hash;
                    }
                    context.SaveChanges();
                }
            }
            catch(Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Returns null when no hash is stored for fileId.
        /// </summary>
        public string GetFileHash(Guid fileId)
        {
            try
            {
                using (var context = this.CreateContext())
                {
                    var entry = context.FileHashes.Find(fileId);
                    return entry?.Hash;
                }
            }
            catch(Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Collects file ids for a scope, narrowed by user or by group. When both ids are given,
        /// userId takes precedence and groupId is ignored.
        /// </summary>
        public HashSet<Guid> GetFileIdsFromScope(FileEntryScope scope, int? userId, int? groupId)
        {
            HashSet<Guid> result;
            try
            {
                using (var context = CreateContext())
                {
                    // With neither id set, every file in the scope is returned.
                    if (!userId.HasValue && !groupId.HasValue)
                    {
                        // ToList runs the query while the context is open, and the HashSet then
                        // collapses duplicate ids.
                        result = new HashSet<Guid>(context.FileList.Where(x => x.Scope == scope).Select(x => x.FileId).ToList());
                    }
                    else if (userId.HasValue)
                    {
                        result = new HashSet<Guid>(context.FileList.Where(x => x.Scope == scope && x.UserId == userId.Value).Select(x => x.FileId).ToList());
                    }
                    else if (groupId.HasValue)
                    {
                        result = new HashSet<Guid>(context.FileList.Where(x => x.Scope == scope && x.GroupId == groupId.Value).Select(x => x.FileId).ToList());
                    }
                    else
                    {
                        result = new HashSet<Guid>();
                    }

                }

            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
            return result;
        }

        /// <summary>
        /// Returns the Name of a file in the category whose name starts with nameFilter, or null if
        /// none matches. No ordering is applied, so when several names match, the query does not
        /// fix which one comes back.
        /// </summary>
        public string GetFileName(string category, string nameFilter)
        {
            string result;
            try
            {
                using(var context = this.CreateContext())
                {
                    result = context.FileList.Where(x => x.Category == category && x.Name.StartsWith(nameFilter)).Select(x => x.Name).FirstOrDefault();
                }
            }
            catch(Exception e)
            {
                throw HandleException(e);
            }
            return result;
        }

        /// <summary>
        /// Returns false when no file has fileId. Otherwise it returns true only if SaveChanges
        /// reports at least one written row.
        /// </summary>
        public bool SetFileName(Guid fileId, string name)
        {
            bool result;
            try
            {
                using (var context = this.CreateContext())
                {
                    var entry = context.FileList.FirstOrDefault(x => x.FileId == fileId);
                    if (entry == null)
                    {
                        result = false;
                    }
                    else
                    {
                        entry.Name = name;
                        result = context.SaveChanges() > 0;
                    }

                }

            }
            catch (Exception e)
            {
                throw HandleException(e);
            }

            return result;
        }
    }
}
