/*
 * Drives CommandLineCollector over a temporary folder that holds one real log and one listed name
 * that does not exist. The collector takes a message callback and an error callback. Errors go
 * into a list that each test expects to stay empty, so the missing file must be skipped without an
 * error. Both tests check that the zip name is built from the TicketId value with spaces and
 * slashes turned into dashes, so that T 42/a becomes T-42-a.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using TraceTool.CommandLine;
using Xunit;

namespace TraceTool.Tests
{
    public class CommandLineCollectorTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "TraceToolTests-" + Guid.NewGuid().ToString("N"));
        private readonly List<string> errors = new List<string>();
        private readonly CommandLineCollector collector;

        public CommandLineCollectorTests()
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "IpPbxSrv.log"), "trace line");
            // The first callback discards progress messages; the second collects errors.
            collector = new CommandLineCollector(m => { }, errors.Add)
            {
                FileList = new List<string> { Path.Combine(dir, "IpPbxSrv.log"), Path.Combine(dir, "missing.log") },
                TicketId = "T 42/a"
            };
        }

        public void Dispose() => Directory.Delete(dir, true);

        [Fact]
        public void Upload_SavesZipOfTheListedFilesNamedAfterTheTicket()
        {
            collector.FilePath = Path.Combine(dir, "out");

            collector.Upload();

            Assert.Empty(errors);
            var zip = Assert.Single(Directory.GetFiles(collector.FilePath));
            Assert.StartsWith("Traces_T-42-a_", Path.GetFileName(zip));
            using (var archive = ZipFile.OpenRead(zip))
            {
                Assert.Equal(new[] { "IpPbxSrv.log" }, archive.Entries.Select(e => e.FullName));
            }
        }

        [Fact]
        public void Upload_ToUrl_SendsTheZipAndDeletesIt()
        {
            collector.UploadZipFile = true;
            collector.IpPbxUpload = false;
            collector.UrlUpload = true;
            // A file URI lets the URL upload write into a local folder.
            collector.Url = new Uri(Path.Combine(dir, "target")).AbsoluteUri;

            collector.Upload();

            Assert.Empty(errors);
            Assert.StartsWith("Traces_T-42-a_", Path.GetFileName(Assert.Single(Directory.GetFiles(Path.Combine(dir, "target")))));
            // After the upload, the temporary zip under TraceTool in the temp folder must be gone.
            Assert.Empty(Directory.GetFiles(Path.Combine(Path.GetTempPath(), "TraceTool"), "Traces_T-42-a_*"));
        }
    }
}
