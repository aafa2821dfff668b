/*
 * Holds a file name with its file data id and last modification date.
 */
using System;

namespace RenviLix.Server.FileDataLocations
{
    internal class FileCacheItem
    {
        public string FileName { get; set; }

        public Guid FileDataId { get; set; }

        public DateTime LastModificationDate { get; set; }
    }
}
