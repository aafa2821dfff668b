/*
 * Provides Entity Framework data access for trunk call recordings, their audit log and the trunk
 * names they can be filtered by. Each public method opens its own context from CreateContext, does
 * one query or change, disposes the context and rethrows any exception as whatever HandleException
 * returns, so no entity stays tracked between calls. A recording is inserted with an upload action
 * due immediately. Due recordings are then fetched by action and written back through
 * UpdateTrunkRecording, and GetNexActionAt reports the earliest scheduled time. Deletions and
 * downloads add log entries, and filtered, sorted, paged views serve recordings and log entries
 * with a total count taken before paging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Model.Parameters;
using System.Data.Entity.Migrations;
using System.IO;
using IpPbx.Configuration.Model.Entities;

namespace IpPbx.Cloud.Configuration.Controller
{
    public class TrunkRecordingDataAdapter : IpPbx.Configuration.Controller.Common.Controller
    {
        public TrunkRecordingDataAdapter()
        {
        }

        public TrunkRecordingDataAdapter(string connectionString)
            : base(connectionString)
        {
            this.ConnectionString = connectionString;
        }

        /// <summary>
        /// Builds a recording from param and returns its store-generated key. FileName keeps only
        /// the last path segment of FileFullName, so "C:\rec\call1.wav" becomes "call1.wav", while
        /// SourceFile keeps the full path. NextActionAt is set to now and NextAction to
        /// UploadFromSourceFolder, so GetTrunkRecordingsWithPendingAction with that action returns
        /// the recording as soon as its time has passed.
        /// </summary>
        public int AddTrunkRecording(NewTrunkRecordingParam param)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var  recording = context.TrunkRecordings.Add(new TrunkRecording
                    {
                        CallDirection = param.CallDirection,
                        CallId = param.CallId,
                        EndTimeUtc = param.EndTimeUtc,
                        StartTimeUtc = param.StartTimeUtc,
                        SourceFile = param.FileFullName,
                        FileName = Path.GetFileName(param.FileFullName),
                        TrunkName = param.TrunkName,
                        InternalAddress = param.InternalAddress,
                        InternalAddressCanonical = param.InternalAddressCanonical,
                        InternalName = param.InternalName,
                        OriginationAddress = param.OriginationAddress,
                        OriginationAddressCanonical = param.OriginationAddressCanonical,
                        OriginationName = param.OriginationName,
                        RemoteAddress = param.RemoteAddress,
                        RemoteAddressCanonical = param.RemoteAddressCanonical,
                        RemoteName = param.RemoteName,
                        NextActionAt = DateTimeOffset.Now,
                        NextAction = TrunkRecordingAction.UploadFromSourceFolder
                    });
                    context.SaveChanges();

                    // The key is read after SaveChanges because Entity Framework writes a
                    // store-generated key back into the entity only when the row is inserted.
                    return recording.TrunkRecordingId;
                }

            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Removes one recording and adds a DeletedByUser log entry for username in the same
        /// SaveChanges, so both commit together or neither does. fileId returns the recording's
        /// FileId, which is null when no file id was ever stored, so the caller can remove the
        /// stored file. An unknown id returns false with a null fileId and writes nothing. The log
        /// entry leaves TrunkRecordingId unset, which makes it eligible for
        /// DeleteOldTrunkRecordingLogEntries.
        /// </summary>
        public bool DeleteTrunkRecording(int trunkRecordingId, string username, out Guid? fileId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var recording = context.TrunkRecordings.FirstOrDefault(x => x.TrunkRecordingId == trunkRecordingId);

                    if (recording == null)
                    {
                        fileId = null;
                        return false;
                    }

                    fileId = recording.FileId;

                    context.TrunkRecordingLog.Add(new TrunkRecordingLogEntry()
                    {
                        CallId = recording.CallId,
                        FileName = recording.FileName,
                        LoggedAction = TrunkRecordingLogAction.DeletedByUser,
                        Date = DateTimeOffset.Now,
                        Username = username
                    });

                    context.TrunkRecordings.Remove(recording);

                    // SaveChanges counts the log insert and the delete together, normally 2, so
                    // any positive count is treated as success.
                    return context.SaveChanges() > 0;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Batch form of DeleteTrunkRecording. Ids with no matching row are ignored, and a list
        /// that matches nothing returns false with an empty fileIds. All log inserts and removals
        /// are saved in one SaveChanges call.
        /// </summary>
        public bool DeleteTrunkRecordings(List<int> trunkRecordingIds, string username, out List<Guid> fileIds)
        {
            try
            {
                // Assigned before the context is opened so the out parameter already holds an
                // empty list when the method returns early.
                fileIds = new List<Guid>();
                using (var context = CreateContext())
                {
                    // Contains on the in-memory list becomes an IN clause in the query, so an
                    // empty list matches no rows.
                    var recordings = context.TrunkRecordings.Where(x => trunkRecordingIds.Contains(x.TrunkRecordingId)).ToList();

                    if (!recordings.Any())
                        return false;

                    // Only recordings that already have a FileId contribute; three recordings, one
                    // without a file, give two ids.
                    fileIds = recordings.Select(x => x.FileId).Where(x => x.HasValue).Select(x => x.Value).ToList();

                    // Adds one DeletedByUser entry per recording, each stamped with its own
                    // reading of DateTimeOffset.Now.
                    recordings.ForEach(tr =>
                    {
                        context.TrunkRecordingLog.Add(new TrunkRecordingLogEntry()
                        {
                            CallId = tr.CallId,
                            FileName = tr.FileName,
                            LoggedAction = TrunkRecordingLogAction.DeletedByUser,
                            Date = DateTimeOffset.Now,
                            Username = username
                        });
                    });

                    

                    context.TrunkRecordings.RemoveRange(recordings);

                    return context.SaveChanges() > 0;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Returns recordings whose NextAction equals action and whose NextActionAt is already in
        /// the past, earliest first, limited to fetchCount rows when it is given; a fetchCount of 0
        /// returns an empty list. Change detection is turned off because the entities leave the
        /// context without being saved here, and changes to them are persisted later through
        /// UpdateTrunkRecording.
        /// </summary>
        public List<TrunkRecording> GetTrunkRecordingsWithPendingAction(TrunkRecordingAction action, int? fetchCount)
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;

                    var query = context.TrunkRecordings.Where(x => x.NextAction == action && x.NextActionAt < DateTimeOffset.Now).OrderBy(x => x.NextActionAt);

                    if (fetchCount.HasValue)
                        return query.Take(fetchCount.Value).ToList();

                    return query.ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Returns the ids of recordings whose EndTimeUtc lies more than retentionDays before the
        /// current UTC time. With retentionDays 30, any recording that ended before now minus 30
        /// days qualifies. With 0, every recording that has already ended qualifies. The ids have
        /// the same form as the input of DeleteTrunkRecordings.
        /// </summary>
        public List<int> GetTrunkRecordingsWithExceededRetention(int retentionDays)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var retentionDate = DateTime.UtcNow;
                    retentionDate = retentionDate.AddDays(-1* retentionDays);
                    context.Configuration.AutoDetectChangesEnabled = false;
                    return context.TrunkRecordings.Where(x => x.EndTimeUtc < retentionDate).Select(x => x.TrunkRecordingId).ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Returns the rows of AbandonedTrunkRecordings whose LastModification is earlier than
        /// abandonedDateTime, without change tracking.
        /// </summary>
        public List<AbandonedTrunkRecording> GetAbandonedTrunkRecordings(DateTime abandonedDateTime)
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;

                    return context.AbandonedTrunkRecordings.Where(x => x.LastModification < abandonedDateTime).ToList();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// AddOrUpdate matches the entity by its primary key, inserts it when no row matches and
        /// otherwise overwrites the stored row with all of its values. A fresh context is used, so
        /// the entity may come from an earlier, already disposed context.
        /// </summary>
        public void UpdateTrunkRecording(TrunkRecording recording)
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.TrunkRecordings.AddOrUpdate(recording);
                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Returns the earliest non-null NextActionAt over all recordings, whatever their action
        /// and whether or not it is already past. Returns null when no recording has one, because
        /// FirstOrDefault on an empty nullable sequence yields null.
        /// </summary>
        public DateTimeOffset? GetNexActionAt()
        {
            try
            {
                using (var context = CreateContext())
                {
                    return context.TrunkRecordings.Where(x => x.NextActionAt != null).Select(x => x.NextActionAt).OrderBy(x => x).Take(1).FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Builds one query from the optional filters, counts it, orders it and then pages it.
        /// totalCount is taken after filtering but before paging, so it gives the full number of
        /// matches for computing the page count. Empty filter strings and unset dates add no
        /// condition.
        /// </summary>
        public ICollection<TrunkRecordingViewEntry> GetTrunkRecordingView(TrunkRecordingQueryParameters parameters, out int totalCount)
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;
                    IQueryable<TrunkRecordingViewEntry> query = context.TrunkRecordingView;

                    if (!String.IsNullOrEmpty(parameters.AddressFilter))
                    {
                        // Prefix match against any of nine address and name columns, so a single
                        // filter such as "49" finds a call by internal, origination or remote
                        // party.
                        query = query.Where(x => x.InternalAddress.StartsWith(parameters.AddressFilter)
                            || x.InternalAddressCanonical.StartsWith(parameters.AddressFilter)
                            || x.InternalName.StartsWith(parameters.AddressFilter)
                            || x.OriginationAddress.StartsWith(parameters.AddressFilter)
                            || x.OriginationAddressCanonical.StartsWith(parameters.AddressFilter)
                            || x.OriginationName.StartsWith(parameters.AddressFilter)
                            || x.RemoteAddress.StartsWith(parameters.AddressFilter)
                            || x.RemoteAddressCanonical.StartsWith(parameters.AddressFilter)
                            || x.RemoteName.StartsWith(parameters.AddressFilter));
                    }

                    if (!String.IsNullOrEmpty(parameters.TrunkName))
                    {
                        query = query.Where(x => x.TrunkName.StartsWith(parameters.TrunkName));
                    }

                    // Before keeps recordings that start before it and After keeps those that end
                    // after it, so setting both selects recordings that overlap the window.
                    if (parameters.Before.HasValue)
                        query = query.Where(x => x.StartTimeUtc < parameters.Before);

                    if (parameters.After.HasValue)
                        query = query.Where(x => x.EndTimeUtc > parameters.After);

                    // FileId is set only once a file has been stored for the recording, so this
                    // keeps only downloadable entries.
                    if (parameters.ReadyForDownload)
                        query = query.Where(x => x.FileId.HasValue);

                    totalCount = query.Count();
                    // Ordering is applied before Skip because LINQ to Entities rejects Skip on an
                    // unordered query.
                    query = AddOrder(query, parameters);

                    if (parameters.PageSize.HasValue && parameters.Page.HasValue)
                    {
                        // Page is 1-based: Page 3 with PageSize 20 skips 40 rows and takes 20. If
                        // either value is missing, all matching rows are returned.
                        query = query.Skip((parameters.Page.Value - 1) * parameters.PageSize.Value).Take(parameters.PageSize.Value);
                    }

                    var list = query.ToList();
                    return list;
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

       /// <summary>
       /// Maps SortColumn to an ordering of the recording view. Start always sorts newest first and
       /// ignores Descending, while the other columns follow it. An unknown column throws
       /// ArgumentOutOfRangeException, which the calling method passes through HandleException.
       /// </summary>
       static IQueryable<TrunkRecordingViewEntry> AddOrder(IQueryable<TrunkRecordingViewEntry> query, TrunkRecordingQueryParameters parameters)
        {
            switch (parameters.SortColumn)
            {
                case TrunkRecordingSorting.Start:
                    return query.OrderByDescending(x => x.StartTimeUtc);
                case TrunkRecordingSorting.TrunkName:
                    return parameters.Descending ? query.OrderByDescending(x => x.TrunkName) : query.OrderBy(x => x.TrunkName);
                case TrunkRecordingSorting.StartTimeUtc:
                    return parameters.Descending ? query.OrderByDescending(x => x.StartTimeUtc) : query.OrderBy(x => x.StartTimeUtc);
                case TrunkRecordingSorting.EndTimeUtc:
                    return parameters.Descending ? query.OrderByDescending(x => x.EndTimeUtc) : query.OrderBy(x => x.EndTimeUtc);
                case TrunkRecordingSorting.InternalAddress:
                    return parameters.Descending ? query.OrderByDescending(x => x.InternalAddress) : query.OrderBy(x => x.InternalAddress);
                case TrunkRecordingSorting.RemoteAddress:
                    return parameters.Descending ? query.OrderByDescending(x => x.RemoteAddress) : query.OrderBy(x => x.RemoteAddress);
                case TrunkRecordingSorting.OriginationAddress:
                    return parameters.Descending ? query.OrderByDescending(x => x.OriginationAddress) : query.OrderBy(x => x.OriginationAddress);
                case TrunkRecordingSorting.Name:
                    return parameters.Descending ? query.OrderByDescending(x => x.Name) : query.OrderBy(x => x.Name);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Returns the view row for one recording, or null when the id is not present, without
        /// change tracking.
        /// </summary>
        public TrunkRecordingViewEntry GetTrunkRecordingViewEntry(int trunkRecordingId)
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;
                    var query = context.TrunkRecordingView;

                    return  query.FirstOrDefault(x => x.TrunkRecordingId == trunkRecordingId);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Filters, counts, orders and pages log entries in the same way as GetTrunkRecordingView.
        /// NameFilter is a prefix match on FileName and UsernameFilter a prefix match on Username.
        /// Before and After are strict bounds on Date.
        /// </summary>
        public ICollection<TrunkRecordingLogEntry> GetTrunkRecordingLog(TrunkRecordingLogQueryParameters parameters, out int totalCount)
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;
                    IQueryable<TrunkRecordingLogEntry> query = context.TrunkRecordingLog;

                    if (!String.IsNullOrEmpty(parameters.NameFilter))
                    {
                        query = query.Where(x => x.FileName.StartsWith(parameters.NameFilter));
                    }

                    if (!String.IsNullOrEmpty(parameters.UsernameFilter))
                    {
                        query = query.Where(x => x.Username.StartsWith(parameters.UsernameFilter));
                    }

                    if (parameters.Before.HasValue)
                        query = query.Where(x => x.Date < parameters.Before);

                    if (parameters.After.HasValue)
                        query = query.Where(x => x.Date > parameters.After);

                    totalCount = query.Count();
                    query = AddOrder(query, parameters);

                    if (parameters.PageSize.HasValue && parameters.Page.HasValue)
                    {
                        query = query.Skip((parameters.Page.Value - 1) * parameters.PageSize.Value).Take(parameters.PageSize.Value);
                    }

                    var list = query.ToList();
                    return list;
                }

            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Date always orders newest first and ignores Descending; the other columns follow it. An
        /// unknown column throws ArgumentOutOfRangeException.
        /// </summary>
        static IQueryable<TrunkRecordingLogEntry> AddOrder(IQueryable<TrunkRecordingLogEntry> query, TrunkRecordingLogQueryParameters parameters)
        {
            switch (parameters.SortColumn)
            {
                case TrunkRecordingLogSorting.Date:
                    return query.OrderByDescending(x => x.Date);                
                case TrunkRecordingLogSorting.Username:
                    return parameters.Descending ? query.OrderByDescending(x => x.Username) : query.OrderBy(x => x.Username);
                case TrunkRecordingLogSorting.CallId:
                    return parameters.Descending ? query.OrderByDescending(x => x.CallId) : query.OrderBy(x => x.CallId);
                case TrunkRecordingLogSorting.FileName:
                    return parameters.Descending ? query.OrderByDescending(x => x.FileName) : query.OrderBy(x => x.FileName);
                case TrunkRecordingLogSorting.Action:
                    return parameters.Descending ? query.OrderByDescending(x => x.LoggedAction) : query.OrderBy(x => x.LoggedAction);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Logs a RetrievedByUser entry for the recording that owns fileId and returns that entry
        /// after it is saved. If no recording has that FileId, nothing is written and null is
        /// returned. Unlike the deletion entries, this entry sets TrunkRecordingId, so
        /// DeleteOldTrunkRecordingLogEntries does not remove it.
        /// </summary>
        public TrunkRecordingLogEntry AddDownloadLogEntry(Guid fileId, string username)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var recording = context.TrunkRecordings.FirstOrDefault(x => x.FileId == fileId);

                    if (recording != null)
                    {
                        var entry =  context.TrunkRecordingLog.Add(new TrunkRecordingLogEntry()
                        {
                            TrunkRecordingId = recording.TrunkRecordingId,
                            CallId = recording.CallId,
                            FileName = recording.FileName,
                            LoggedAction = TrunkRecordingLogAction.RetrievedByUser,
                            Date = DateTimeOffset.Now,
                            Username = username
                        });

                        context.SaveChanges();

                        return entry;
                    }

                    return null;
                }

            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Deletes log entries older than retentionDays that carry no TrunkRecordingId, such as the
        /// deletion entries written above, and returns the number of rows removed. Entries tied to
        /// a recording are kept regardless of age. RemoveRange loads the matching entities into the
        /// context and SaveChanges deletes them one by one.
        /// </summary>
        public int DeleteOldTrunkRecordingLogEntries(int retentionDays)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var date = DateTimeOffset.Now.Subtract(TimeSpan.FromDays(retentionDays));

                    var toDelete = context.TrunkRecordingLog.Where(x => !x.TrunkRecordingId.HasValue && x.Date < date);

                    context.TrunkRecordingLog.RemoveRange(toDelete);

                    return context.SaveChanges();

                }

            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Returns the Name of every entry in Ports; these names are the values that TrunkName
        /// filters are matched against.
        /// </summary>
        public ICollection<String> GetTrunkNames()
        {
            try
            {
                using (var context = CreateContext())
                {
                    return context.Ports.Select(x => x.Name).ToList();
                }

            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }
    }
}
