/*
 * Streams the rows of a raw SQL query as UTF-8 text, one record per refill. Read copies bytes out
 * of a buffer and calls Fill whenever the buffer is drained. Before the first record, Fill writes
 * the CSV header or the opening bracket. After the last record, it writes the closing bracket and
 * reports the count through the callback. The stream is forward-only, and every length, position
 * and seek member throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.Infrastructure;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Model.Entities;
using Newtonsoft.Json;

namespace IpPbx.Configuration.Controller.Adapter
{
    /// <summary>
    /// The call detail records of a query as a readable stream, in CSV (a header line, then one
    /// line per record) or JSON (an array of records). The records are read from the database as
    /// the stream is read; the stream owns the context and disposes it, and reports the number of
    /// records once the last one was read. There is one record format: the columns are the
    /// properties of CallDetailRecord, whatever format version is asked for.
    /// </summary>
    public class CallDetailRecordStreamReader : Stream
    {
        /// <summary>
        /// Read once through reflection. This one array sets both the header order and the value
        /// order in each row, so headers and values stay aligned.
        /// </summary>
        private static readonly PropertyInfo[] Columns = typeof(CallDetailRecord).GetProperties();

        private readonly IpPbxContext context;
        private readonly IEnumerator<CallDetailRecord> records;
        private readonly ResponseType responseType;
        private readonly Action<int> logDownloadedEntries;
        /// <summary>
        /// Starts empty, so offset == buffer.Length holds on the first Read and Fill runs at once.
        /// offset is the next unread byte, and count is the number of records written so far.
        /// </summary>
        private byte[] buffer = new byte[0];
        private int offset;
        private int count;
        private bool started;
        private bool finished;

        public CallDetailRecordStreamReader(IpPbxContext context, DbRawSqlQuery<CallDetailRecord> query, ResponseType responseType,
            int formatVersion, Action<int> logDownloadedEntries)
        {
            this.context = context;
            this.records = query.GetEnumerator();
            this.responseType = responseType;
            this.logDownloadedEntries = logDownloadedEntries;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] target, int targetOffset, int length)
        {
            var read = 0;
            // Loops until the request is met or Fill reports the end, so one call can span several
            // records. It returns 0 only at the end. Example: a request for 100 bytes over 60-byte
            // records copies 60 bytes, refills, then copies 40, leaving 20 bytes for the next
            // call.
            while (read < length)
            {
                if (offset == buffer.Length && !Fill())
                {
                    break;
                }
                var chunk = Math.Min(length - read, buffer.Length - offset);
                Array.Copy(buffer, offset, target, targetOffset + read, chunk);
                offset += chunk;
                read += chunk;
            }
            return read;
        }

        /// <summary>
        /// Puts the next piece of text into the buffer; false at the end of the records.
        /// </summary>
        private bool Fill()
        {
            // After the end, every call returns false, so later reads yield 0 and the callback is
            // not invoked again.
            if (finished)
            {
                return false;
            }
            var text = new StringBuilder();
            if (!started)
            {
                started = true;
                // The header or bracket shares a buffer with the first record.
                text.Append(responseType == ResponseType.Csv ? string.Join(",", Columns.Select(x => x.Name)) + "\r\n" : "[");
            }
            if (records.MoveNext())
            {
                var record = records.Current;
                if (responseType == ResponseType.Csv)
                {
                    text.Append(string.Join(",", Columns.Select(x => CsvValue(x.GetValue(record))))).Append("\r\n");
                }
                else
                {
                    // A comma goes before every record except the first, so zero records give
                    // "[]". For CSV, zero records give the header line alone.
                    text.Append(count == 0 ? string.Empty : ",").Append(JsonConvert.SerializeObject(record));
                }
                count++;
            }
            else
            {
                finished = true;
                if (responseType == ResponseType.Json)
                {
                    text.Append("]");
                }
                // Runs once, when MoveNext first returns false.
                logDownloadedEntries?.Invoke(count);
            }
            buffer = Encoding.UTF8.GetBytes(text.ToString());
            offset = 0;
            // The final CSV fill is empty and returns false here, which ends the read. The final
            // JSON fill still holds "]".
            return buffer.Length > 0;
        }

        private static string CsvValue(object value)
        {
            string text;
            if (value is DateTime dateTime)
            {
                // The round-trip format with the invariant culture keeps dates independent of the
                // server's culture.
                text = dateTime.ToString("o", CultureInfo.InvariantCulture);
            }
            else if (value is DateTimeOffset dateTimeOffset)
            {
                text = dateTimeOffset.ToString("o", CultureInfo.InvariantCulture);
            }
            else
            {
                // Null becomes an empty field.
                text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            }
            // Quotes a field only when it holds a comma, quote or line break, and doubles any
            // inner quotes. Example: say "hi" becomes "say ""hi""".
            return text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? text : "\"" + text.Replace("\"", "\"\"") + "\"";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The enumerator is disposed before the context it reads from.
                records.Dispose();
                context.Dispose();
            }
            base.Dispose(disposing);
        }

        public override void Flush()
        {
        }

        public override long Seek(long seekOffset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] source, int sourceOffset, int length) => throw new NotSupportedException();
    }
}
