/*
 * Return models for a file chunk download and a file size lookup, plus an HTTP status success
 * check.
 */
using System.Net;

namespace IpPbx.Configuration.Controller.FileAdapter
{
    public class GetFileDownloadChunkByFileDataIdReturnModel
    {
        public byte[] ChunkData { get; set; }
    }

    public class GetFileSizeByFileDataIdReturnModel
    {
        public long? FileSize { get; set; }
    }

    internal static class Extensions
    {
        public static bool IsSuccessStatusCode(this HttpStatusCode statusCode)
        {
            // Counts any status code up to 299 as success: 204 passes, 404 fails.
            return ((int)statusCode <= 299);
        }
    }
}
