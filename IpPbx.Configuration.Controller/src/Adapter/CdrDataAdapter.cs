/*
 * Stores, queries and deletes call detail records, and keeps a metadata row in a separate table,
 * all through contexts made by CreateContext. Every method rethrows whatever HandleException
 * returns for a caught exception. The two query methods do not dispose their context. They hand
 * it, together with a raw SQL query, to CallDetailRecordStreamReader, which therefore gets a
 * context that is still open. A range delete and an age delete work directly in SQL and return the
 * number of rows removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Data.Entity.Infrastructure;

namespace IpPbx.Configuration.Controller.Adapter
{
	/// <summary>
	/// Output format passed through to CallDetailRecordStreamReader by both GetCallDetailRecords
	/// overloads.
	/// </summary>
	public enum ResponseType { Csv, Json };

	public class CdrDataAdapter : Common.Controller
	{

        public CdrDataAdapter() { }

        public CdrDataAdapter(string connectionString)
            : base(connectionString)
        {
            ConnectionString = connectionString;
        }



        public void AddCallDetailRecord(ICollection<IpPbx.Configuration.Model.Entities.CallDetailRecord> records)
        {
            try
            {
                // The context is disposed after the save; AddRange followed by one SaveChanges
                // writes the whole collection in a single call.
                using (var context = CreateContext())
                {
                    context.CallDetailRecords.AddRange(records);
                    context.SaveChanges();
                }

            }
            catch (Exception e)
            {
                throw HandleException(e);
            }

        }




		public CallDetailRecordStreamReader GetCallDetailRecords(
			DateTime fromDate, DateTime toDate,
			ResponseType responseType, int formatVersion, Action<int> logDownloadedEntries)
		{

			try
			{
				var context = CreateContext();

				var dbFromDate = fromDate;
				var dbToDate = toDate;

				// The window is half-open: EntryDate >= fromDate and < toDate. For example,
				// 00:00–01:00 and 01:00–02:00 never return the same record.
				var query = context.Database.SqlQuery<IpPbx.Configuration.Model.Entities.CallDetailRecord>(
							   "select * from dbo.CallDetailRecords where EntryDate>=@fromDate and EntryDate<@toDate",
							   new SqlParameter("@fromDate", dbFromDate),
							   new SqlParameter("@toDate", dbToDate));

				return new CallDetailRecordStreamReader(context, query, responseType, formatVersion, logDownloadedEntries);
			}
			catch (Exception e)
			{
				throw HandleException(e);
			}			
		}

        public CallDetailRecordStreamReader GetCallDetailRecords(int callId, ResponseType responseType, int formatVersion, Action<int> logDownloadedEntries)
        {

            try
            {
                var context = CreateContext();

                // Looks up the EntryId of a record with this CallId. FirstOrDefault gives 0 when
                // no record matches.
                var recordId = context.CallDetailRecords.Where(x => x.CallId == callId).Select(x=>x.EntryId).FirstOrDefault();

                // Returns every record with a higher EntryId, not only records of this call. For
                // example, an EntryId of 500 yields 501 onward. The @EntryId>0 test makes the
                // result empty when the lookup found nothing.
                var query = context.Database.SqlQuery<IpPbx.Configuration.Model.Entities.CallDetailRecord>(
                               "select * from dbo.CallDetailRecords where EntryId >@EntryId and @EntryId>0",
                               new SqlParameter("@EntryId", recordId));

                return new CallDetailRecordStreamReader(context, query, responseType, formatVersion, logDownloadedEntries);
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Deletes the half-open range [newerThan, olderThan) and returns the affected row count.
        /// If newerThan is not earlier than olderThan, no row is deleted.
        /// </summary>
        public int DeleteCallDetailRecords(DateTime olderThan, DateTime newerThan)
		{
			try
			{
				var sql =
				    "delete from dbo.CallDetailRecords where EntryDate < @olderThan and EntryDate >= @newerThan";

				var context = CreateContext();
				return context.Database.ExecuteSqlCommand(sql,
						                  new SqlParameter("@olderThan", olderThan),
						                  new SqlParameter("@newerThan", newerThan));
			}
			catch (Exception e)
			{
				throw HandleException(e);
			}
		}

        /// <summary>
        /// Unlike the range overload, this bound is inclusive (&lt;=), so records stamped exactly
        /// at olderThan are deleted too.
        /// </summary>
        public int DeleteCallDetailRecords(DateTime olderThan)
        {
            try
            {
                var sql =
                    "delete from dbo.CallDetailRecords where EntryDate <= @olderThan";

                var context = CreateContext();
                return context.Database.ExecuteSqlCommand(sql,
                                          new SqlParameter("@olderThan", olderThan)
                                          );
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }



        public IpPbx.Configuration.Model.Entities.CallDetailRecordFileMetaData GetCallDetailRecordFileMetaData()
		{
			try
			{
				var context = CreateContext();
				// Only the first row is treated as the metadata; the result is null when the table
				// is empty.
				return context.CallDetailRecordFileMetaData.FirstOrDefault();
			}
			catch (Exception e)
			{
				throw HandleException(e);
			}
			
		}


		public void SetCallDetailRecordFileMetaData(IpPbx.Configuration.Model.Entities.CallDetailRecordFileMetaData data)
		{
			try
			{
				var context = CreateContext();

				// Marking the detached entity Modified makes SaveChanges update the row with its
				// key without loading it first, so data must carry the key of an existing row.
				context.Entry(data).State = System.Data.Entity.EntityState.Modified;

				context.SaveChanges();
			}
			catch (Exception e)
			{
				throw HandleException(e);
			}
		}


		public IpPbx.Configuration.Model.Entities.CallDetailRecordFileMetaData AddCallDetailRecordFileMetaData(IpPbx.Configuration.Model.Entities.CallDetailRecordFileMetaData data)
		{
			try
			{
				var context = CreateContext();
				context.CallDetailRecordFileMetaData.Add(data);
				context.SaveChanges();

				// Returns the first row of the table, which is the one just added only while the
				// table held no other row.
				return context.CallDetailRecordFileMetaData.FirstOrDefault();
			}
			catch (Exception e)
			{
				throw HandleException(e);
			}
		}


		public void ResetCallDetailRecordFileMetaData()
		{
			try
			{
				var context = CreateContext();
				// Removes every metadata row, so a following AddCallDetailRecordFileMetaData
				// leaves just one row.
				context.CallDetailRecordFileMetaData.RemoveRange(context.CallDetailRecordFileMetaData);
				context.SaveChanges();
			}
			catch (Exception e)
			{
				throw HandleException(e);
			}
		}
    } // class

}
