/*
 * Reads and writes stored file contents in SQL Server through an Entity Framework context. Every
 * public method opens its own context, does its work either with a LINQ query over FileList or
 * FileDataEntries or through a private helper that runs a stored procedure, and rethrows any
 * failure as whatever HandleException returns. Downloads are chunked: the stored size is read
 * first, the requested range is clamped to it, and only then are the bytes fetched in the same
 * context. Uploads start with CreateFileData, which inserts the first chunk and a Valid flag;
 * AppendFileData adds further chunks and SetFileDataValidFlag can change the flag later. No state
 * is shared between calls apart from the connection settings inherited from the base class.
 */
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Controller.Model;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;

namespace IpPbx.Configuration.Controller.FileAdapter
{
    public class DbFileDataAdapter : Common.Controller
    {
        public DbFileDataAdapter() { }

        /// <summary>
        /// Hands the connection string to the base constructor and also assigns the
        /// ConnectionString property directly.
        /// </summary>
        public DbFileDataAdapter(string connectionString): base (connectionString)
        {
            ConnectionString = connectionString;
        }

        #region Helper models

        /// <summary>
        /// Builds the FileDataInfo inside the query, so only the listed columns are read from
        /// FileList. When no row has this fileId, FirstOrDefault returns the default instead of
        /// throwing.
        /// </summary>
        public FileDataInfo GetFileDataInformation(Guid fileId)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                    return context.FileList.Where(x => x.FileId == fileId).Select(x =>
                        new FileDataInfo()
                        {
                            Compressed       = x.Compressed,
                            FileDataId       = x.FileDataId,
                            FileDataLocation = x.FileDataLocation,
                            FileId           = x.FileId,
                            FileSize         = x.FileSize,
                            LastModification = x.LastModification,
                            Name             = x.Name,
                            Category         = x.Category
                        }
                    ).FirstOrDefault();
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Returns at most chunkSize bytes starting at offset. For example, with a stored size of
        /// 1000, offset 900 and chunkSize 256, the chunk is clamped to 100 bytes. With offset 1000
        /// or more, an empty array comes back.
        /// </summary>
        public byte[] GetFileChunkByFileDataId(Guid fileDataId, long offset, int chunkSize)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // Reuses the same context for the size lookup and the chunk fetch, so both
                    // calls share one open context.
                    var fileSize = GetFileSizeByFileDataId(context, fileDataId);
                    // A missing size, a zero size, or an offset at or past the end all yield an
                    // empty array rather than null. Because of this, callers can stop reading once
                    // they get zero bytes.
                    if ((fileSize == null) || (fileSize == 0) || (offset >= fileSize.Value)) return new byte[] { };
                    // Shrinks the request so it ends exactly at the end of the file. The
                    // difference is smaller than the original chunkSize, so the cast to int cannot
                    // overflow.
                    if (offset + chunkSize > fileSize.Value) chunkSize = (int) (fileSize.Value - offset);
                    // May still return null if the procedure produces no row.
                    return GetFileDownloadChunkByFileDataId(context, fileDataId, offset, chunkSize);
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Loads the whole FileData column in one read. Returns null when no entry matches.
        /// </summary>
        public byte[] GetFileData(Guid fileDataId)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                    return context.FileDataEntries.Where(x => x.FileDataId == fileDataId).Select(x => x.FileData).FirstOrDefault();
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Returns the FileSize of the first row that the size procedure produces.
        /// </summary>
        public long? GetFileSize(Guid fileDataId)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                    return GetFileSizeByFileDataId(context, fileDataId);
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Inserts a new entry whose data is only the first chunk. Valid defaults to false, so a
        /// partial upload stays marked not valid until SetFileDataValidFlag is called. Passing full
        /// = true is for a payload sent in a single chunk.
        /// </summary>
        public void CreateFileData(Guid fileDataId, byte[] FirstChunk, bool full = false)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    context.FileDataEntries.Add(new FileDataEntry()
                    {
                        FileDataId = fileDataId,
                        FileData = FirstChunk,
                        LastUploadTime = DateTime.Now,
                        Valid = full
                    });

                    // Nothing is written until this call, so an exception before it leaves no row
                    // behind.
                    context.SaveChanges();
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Adds the chunk through a stored procedure instead of loading the existing bytes into
        /// memory. The procedure's return code is discarded here.
        /// </summary>
        public void AppendFileData(Guid fileDataId, byte[] chunk)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                    AppendChunkToFile(context, fileDataId, chunk);
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Returns the stored procedure's return code unchanged, without interpreting it.
        /// </summary>
        public int SetFileDataValidFlag(Guid fileDataId, bool value)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                    return SetFileDataValidFlag(context, fileDataId, value);
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Returns the stored procedure's return code unchanged, without interpreting it.
        /// </summary>
        public int DeleteFileData(Guid fileDataId)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                    return DeleteFileData(context, fileDataId);
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        #endregion

        #region DB-Procedures

        private static int DeleteFileData(IpPbxContext context, Guid fileDataId)
        {
            SqlParameter fileDataIdParameter = new SqlParameter()
            {
                ParameterName = "@FileDataId",
                SqlDbType = SqlDbType.UniqueIdentifier,
                Direction = ParameterDirection.Input,
                Value = fileDataId
            };

            SqlParameter procResultParameter = new SqlParameter()
            {
                ParameterName = "@procResult",
                SqlDbType = SqlDbType.Int,
                Direction = ParameterDirection.Output
            };

            // DoNotEnsureTransaction keeps EF from wrapping the call in its own transaction. Any
            // transactional behaviour therefore comes from the procedure itself.
            context.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, "EXEC @procResult = [dbo].[ixtenex_DeleteFileData] @FileDataId", fileDataIdParameter, procResultParameter);

            // The output value is only filled in after the command has run, so it must be read
            // after ExecuteSqlCommand.
            return (int)procResultParameter.Value;
        }

        private static byte[] GetFileDownloadChunkByFileDataId(IpPbxContext context, Guid fileDataId, long offset, int chunkSize)
        {
            SqlParameter fileDataIdParameter = new SqlParameter()
            {
                ParameterName = "@FileDataId",
                SqlDbType = SqlDbType.UniqueIdentifier,
                Direction = ParameterDirection.Input,
                Value = fileDataId
            };

            SqlParameter offsetParameter = new SqlParameter()
            {
                ParameterName = "@Offset",
                SqlDbType = SqlDbType.Int,
                Direction = ParameterDirection.Input,
                Value = offset,
                Precision = 10,
                Scale = 0
            };

            SqlParameter chunkSizeParameter = new SqlParameter()
            {
                ParameterName = "@ChunkSize",
                SqlDbType = SqlDbType.Int,
                Direction = ParameterDirection.Input,
                Value = chunkSize,
                Precision = 10,
                Scale = 0
            };

            SqlParameter procResultParameter = new SqlParameter()
            {
                ParameterName = "@procResult",
                SqlDbType = SqlDbType.Int,
                Direction = ParameterDirection.Output
            };

            // ToList forces the query to run while the context is still open. The results are
            // lazily evaluated, so enumerating after disposal would fail.
            var procResult = context.Database.SqlQuery<GetFileDownloadChunkByFileDataIdReturnModel>("EXEC @procResult = [dbo].[ixtenex_GetFileDownloadChunkByFileDataId] @FileDataId, @Offset, @ChunkSize", fileDataIdParameter, offsetParameter, chunkSizeParameter, procResultParameter).ToList();
            // Takes the ChunkData of the first row, or null when the procedure returns no rows.
            return procResult.Select(x => x.ChunkData).FirstOrDefault();
        }

        /// <summary>
        /// Accepts a nullable id so that a missing id can be sent to the procedure as SQL NULL.
        /// </summary>
        private static long? GetFileSizeByFileDataId(IpPbxContext context, Guid? fileDataId)
        {
            SqlParameter fileDataIdParameter = new SqlParameter()
            {
                ParameterName = "@FileDataId",
                SqlDbType = SqlDbType.UniqueIdentifier,
                Direction = ParameterDirection.Input,
                Value = fileDataId.GetValueOrDefault()
            };

            // GetValueOrDefault substituted the default Guid for a null id. Replacing it with
            // DBNull makes the procedure receive NULL instead.
            if (!fileDataId.HasValue)
                fileDataIdParameter.Value = DBNull.Value;

            SqlParameter procResultParameter = new SqlParameter()
            {
                ParameterName = "@procResult",
                SqlDbType = SqlDbType.Int,
                Direction = ParameterDirection.Output
            };

            // Only the result set is used. The @procResult output is bound but ignored.
            var procResult = context.Database.SqlQuery<GetFileSizeByFileDataIdReturnModel>("EXEC @procResult = [dbo].[ixtenex_GetFileSizeByFileDataId] @FileDataId", fileDataIdParameter, procResultParameter).ToList();
            return procResult.Select(x => x.FileSize).FirstOrDefault();
        }

        private static int AppendChunkToFile(IpPbxContext context, Guid fileDataId, byte[] chunkData)
        {
            SqlParameter fileDataIdParameter = new SqlParameter()
            {
                ParameterName = "@FileDataID",
                SqlDbType = SqlDbType.UniqueIdentifier,
                Direction = ParameterDirection.Input,
                Value = fileDataId
            };
            // Size -1 declares the parameter as varbinary(max), so a chunk of any length is passed
            // without truncation.
            SqlParameter chunkDataParameter = new SqlParameter()
            {
                ParameterName = "@ChunkData",
                SqlDbType = SqlDbType.VarBinary,
                Direction = ParameterDirection.Input,
                Value = chunkData,
                Size = -1
            };
            SqlParameter procResultParameter = new SqlParameter()
            {
                ParameterName = "@procResult",
                SqlDbType = SqlDbType.Int,
                Direction = ParameterDirection.Output
            };

            // Runs outside an EF-created transaction, so each append is committed independently of
            // other calls.
            context.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction,
                                                "EXEC @procResult = [dbo].[ixtenex_AppendChunkToFile] @FileDataID, @ChunkData",
                                                fileDataIdParameter,
                                                chunkDataParameter,
                                                procResultParameter);

            // The EXEC return value is available here, but AppendFileData discards it.
            return (int)procResultParameter.Value;
        }

        private static int SetFileDataValidFlag(IpPbxContext context, Guid fileDataId, bool valid)
        {
            SqlParameter fileDataIdParameter = new SqlParameter()
            {
                ParameterName = "@FileDataID",
                SqlDbType = SqlDbType.UniqueIdentifier,
                Direction = ParameterDirection.Input,
                Value = fileDataId
            };
            // The bool is sent as SQL bit, with true becoming 1 and false becoming 0.
            SqlParameter validParameter = new SqlParameter()
            {
                ParameterName = "@Valid",
                SqlDbType = SqlDbType.Bit,
                Direction = ParameterDirection.Input,
                Value = valid
            };
            SqlParameter procResultParameter = new SqlParameter()
            {
                ParameterName = "@procResult",
                SqlDbType = SqlDbType.Int,
                Direction = ParameterDirection.Output
            };

            // Runs outside an EF-created transaction, like the other procedure helpers. The return
            // code comes back through @procResult.
            context.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction,
                                                "EXEC @procResult = [dbo].[ixtenex_SetFileDataValidFlag] @FileDataID, @Valid",
                                                fileDataIdParameter,
                                                validParameter,
                                                procResultParameter);

            return (int)procResultParameter.Value;
        }

        #endregion
    }
}
