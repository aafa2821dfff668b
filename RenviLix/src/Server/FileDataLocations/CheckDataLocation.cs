/*
 * Moves each file's stored data to the location its category now maps to, deletes the old copy and
 * records the new location on the file row. CheckAndUpdate handles the rows loaded for one file
 * id. CheckAndUpdateAll loads with Guid.Empty as the id, also checks that data in unchanged
 * locations can be found, and returns a text report. Both stop early unless the location factory
 * reports Ready, copy data in chunks through a start, write, end sequence on the target adapter,
 * and only then delete the source and save the row. A failure on one row is traced, makes the
 * result false, and the loop moves on.
 */
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Common;
using SWConfigDataSharedLib.Tracing;
using System;
using System.Data;
using System.Text;

namespace RenviLix.Server.FileDataLocations
{
    class CheckDataLocation
    {
        /// <summary>
        /// Read size per chunk, 5 × 1024 × 1024 = 5,242,880 bytes; a read shorter than this is
        /// treated as the last piece of the file.
        /// </summary>
        const int chunkSize = 5 * 1024 * 1024;
        static STraceInfo _classTrace = new STraceInfo(TraceModules.SWFile, typeof(CheckDataLocation));

        public CheckDataLocation()
        {
            
        }

        /// <summary>
        /// Returns true when every loaded row either already sits in its category's location or was
        /// moved; returns false when the factory is not ready or any row failed.
        /// </summary>
        public bool CheckAndUpdate(Guid fileId)
        {
            bool result = true;
            StringBuilder sb = new StringBuilder();
            DataSetFiles dataset = new DataSetFiles();
            DMFiles datamanager = new DMFiles();
            var fileLocationFactory = FileDataLocationFactory.Get();
            datamanager.fillDataSetWithFile(ref dataset, fileId, System.Data.IsolationLevel.ReadCommitted);

            if (!fileLocationFactory.Ready)
            {
                _classTrace.Trace(nameof(CheckAndUpdate), "Skipped not all configured FileDataLocations are connected, Check S3 configuration or access to file system path.");
                return false;
            }

            foreach (DataSetFiles.FilesRow file in dataset.Files.Rows)
            {
                try
                {
                    FileDataLocation currentLocation = (FileDataLocation)file.FileDataLocation;
                    FileDataLocation newLocation = fileLocationFactory.GetFileDataLocationByCategory(file.Category, false);
                    IFileDataLocationAdapter currentFileAdapter = fileLocationFactory.GetFileDataLocationAdapter(currentLocation, file.FileDataID, file.LastModification);
                    // Rows already in their target location are left alone; this method does not
                    // check whether their data exists.
                    if (newLocation != currentLocation)
                    {
                        _classTrace.Trace(nameof(CheckAndUpdate), $"Moving {file.Category} {file.Name} (Scope: {(FileScope)file.Scope}) from {currentLocation} to {newLocation}.");

                        var newFileAdapter = fileLocationFactory.GetFileDataLocationAdapter(newLocation, file.FileDataID, file.LastModification);

                        int offset = 0;
                        // Files with a size of 0 skip the adapter read entirely and go to the
                        // empty-file path below.
                        var data = file.FileSize > 0 ? currentFileAdapter.GetFileData(offset, chunkSize) : new byte[0];
                        _classTrace.TraceVerbose(nameof(CheckAndUpdate), $"Reading {data.Length} bytes.");
                        // A zero-length first read, whether from FileSize 0 or from a source that
                        // returned nothing, uses a single full write instead of the chunked
                        // sequence.
                        if (data.Length == 0)
                        {
                            // special case - empty file
                            newFileAdapter.WriteFullFileData(data);
                            currentFileAdapter.DeleteFileData();
                            file.FileDataLocation = (byte)newLocation;
                            datamanager.updateDataSetWithoutFileData(dataset);
                            _classTrace.Trace(nameof(CheckAndUpdate), $"Moving Empty {file.Category} {file.Name} (Scope: {(FileScope)file.Scope}) from {currentLocation} to {newLocation}. Done");
                            continue;
                        }
                        // Example: a 12 MiB file is read as 5 MiB, 5 MiB and 2 MiB; the 2 MiB
                        // piece is shorter than chunkSize, so the break ends the loop without
                        // another read. A file of exactly 10 MiB needs one extra read that returns
                        // 0 bytes and ends the loop through the while condition.
                        do
                        {
                            // StartWritingFileData runs once, before the first chunk, and
                            // EndWritingData once after the last.
                            if (offset == 0) newFileAdapter.StartWritingFileData();
                            newFileAdapter.WriteFileData(data);
                            offset = offset + data.Length;
                            if (data.Length < chunkSize) break;
                            data = currentFileAdapter.GetFileData(offset, chunkSize);
                            _classTrace.TraceVerbose(nameof(CheckAndUpdate), $"Reading {data.Length} bytes.");
                        } while (data.Length > 0);
                        newFileAdapter.EndWritingData();
                        // The source is deleted and the row updated only after the copy finished;
                        // an exception while copying jumps to the catch with the original data and
                        // the row's location untouched.
                        currentFileAdapter.DeleteFileData();
                        file.FileDataLocation = (byte)newLocation;
                        // Saves the whole dataset, so this row's new location is stored before the
                        // next row is handled.
                        datamanager.updateDataSetWithoutFileData(dataset);
                        _classTrace.Trace(nameof(CheckAndUpdate), $"Moving {file.Category} {file.Name} (Scope: {(FileScope)file.Scope}) from {currentLocation} to {newLocation}. Done");
                    }
                }
                catch (AggregateException ex)
                {
                    // Aggregate failures are flattened for the summary line, and each inner
                    // exception is traced separately below.
                    _classTrace.TraceError(nameof(CheckAndUpdate), $"Checking Data Location of {file.FileID} '{file.Name}' '{file.Category}' failed {ex.Flatten().Message}");
                    foreach (var exception in ex.InnerExceptions)
                    {
                        _classTrace.TraceException(exception, true);
                    }

                    result = false;
                }
                catch (Exception ex)
                {
                    _classTrace.TraceError(nameof(CheckAndUpdate), $"Checking Data Location of {file.FileID} '{file.Name}' '{file.Category}' failed {ex.Message}");
                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        /// Same move as CheckAndUpdate, plus a check that data in unchanged locations can be found.
        /// report holds one line per missing, moved or failed file, or the skip message when the
        /// factory isn't ready.
        /// </summary>
        public bool CheckAndUpdateAll(out string report)
        {
            bool result = true;
            StringBuilder sb = new StringBuilder();
            DataSetFiles dataset = new DataSetFiles();
            DMFiles datamanager = new DMFiles();

            datamanager.fillDataSetWithFile(ref dataset, Guid.Empty, System.Data.IsolationLevel.ReadCommitted);

            if (!FileDataLocationFactory.Get().Ready)
            {
                _classTrace.Trace(nameof(CheckAndUpdateAll), "Skipped not all configured FileDataLocations are connected, Check S3 configuration.");
                report = "Skipped not all configured FileDataLocations are connected, Check S3 configuration.";
                return false;
            }


            _classTrace.Trace(nameof(CheckAndUpdateAll), $"Starting with {dataset.Files.Rows.Count}.");
            foreach (DataSetFiles.FilesRow file in dataset.Files.Rows)
            {
                try
                {
                    FileDataLocation currentLocation = (FileDataLocation)file.FileDataLocation;
                    FileDataLocation newLocation = FileDataLocationFactory.Get().GetFileDataLocationByCategory(file.Category, false);
                    var currentFileAdapter = FileDataLocationFactory.Get().GetFileDataLocationAdapter(currentLocation, file.FileDataID, file.LastModification);
                    if (newLocation == currentLocation)
                    {
                        // A missing file only adds a report line; result stays true for it.
                        if (!currentFileAdapter.CheckFile())
                        {
                            sb.AppendLine($"FileData {file.FileDataID} name {file.Name} not found in {currentLocation}");
                        }
                    }
                    else
                    {
                        _classTrace.Trace(nameof(CheckAndUpdateAll), $"Moving {file.Category} {file.Name} (Scope: {file.Scope}) from {currentLocation} to {newLocation}.");

                        var newFileAdapter = FileDataLocationFactory.Get().GetFileDataLocationAdapter(newLocation, file.FileDataID, file.LastModification);

                        int offset = 0;
                        // There is no size check or empty-file branch here: the first chunk is
                        // always read, and when it is empty the loop body does not run.
                        var data = currentFileAdapter.GetFileData(offset, chunkSize);
                        while (data.Length > 0)
                        {
                            if (offset == 0) newFileAdapter.StartWritingFileData();
                            newFileAdapter.WriteFileData(data);
                            offset = offset + data.Length;
                            if (data.Length < chunkSize) break;
                            data = currentFileAdapter.GetFileData(offset, chunkSize);
                        }
                        newFileAdapter.EndWritingData();
                        currentFileAdapter.DeleteFileData();
                        file.FileDataLocation = (byte)newLocation;
                        datamanager.updateDataSetWithoutFileData(dataset);

                        sb.AppendLine($"File {file.Category} {file.Name} (Scope: {file.Scope}) moved from {currentLocation} to {newLocation}.");
                    }
                }
                catch (Exception ex)
                {
                    // The exception message goes both to the trace and to the report, which names
                    // the row's file data id.
                    _classTrace.TraceError(nameof(CheckAndUpdateAll), $"Checking Data Location of {file.FileID} '{file.Name}' '{file.Category}' failed {ex.Message}");
                    result = false;
                    sb.AppendLine($"File {file.FileDataID}.dat, {file.Name} failed with {ex.Message}");
                }
            }

            report = sb.ToString();
            return result;
        }

    }
}
