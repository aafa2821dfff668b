/*
 * Gathers diagnostic material from the local machine into a zip archive and can upload that
 * archive with BITS. CreateFiles runs the enabled collectors. Each collector either writes a file
 * into a temp folder named after the application or points at an existing file where it lies.
 * Every path goes into fileList, but only files the class wrote itself go into fileListCreated.
 * Upload zips whatever fileList holds, normally what CreateFiles gathered. It may first validate
 * the ticket id, and when UploadZipFile is set it sends the zip through a BITS job and polls the
 * job until it finishes, fails or is cancelled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using CheckDbUpdate;
using SharpBits.Base;
using SWConfigDataUpdateLib.UpdateDACFx;
using TraceTool.Classes;
using TraceTool.Properties;
using TraceTool.WebServiceUpload;
using Xceed.FileSystem;
using Xceed.Zip;
using Environment = System.Environment;
using File = System.IO.File;
using StreamWriter = System.IO.StreamWriter;
using Thread = System.Threading.Thread;

namespace TraceTool.CommandLine
{
    /// <summary>
    /// One instance holds the gathered file lists between CreateFiles and Upload, so both calls
    /// need the same instance.
    /// </summary>
    public class CommandLineCollector
    {
        /// <summary>
        /// Receives one message; many texts passed in carry RTF control words such as \b and \line.
        /// </summary>
        public delegate void Print(string message);

        /// <summary>
        /// Reports a position between min and max: CreateZipFile uses 0 to three times the file
        /// count, the BITS transfer uses 0 to 1000, and (0, 100, 0) resets the bar.
        /// </summary>
        public delegate void Progress(int min, int max, int current);

        /// <summary>
        /// MSI component ids passed to IpPbxConfiguration.GetMsiComponentDir to find install
        /// folders. GuidServer is also used for SX2DriverCon.exe and the configuration files;
        /// GuidServer64 only for the file listings.
        /// </summary>
        private static readonly Guid GuidServer = new Guid("{487A3251-7FC1-440C-B273-F9C9CED0CEC5}");
        private static readonly Guid GuidServer64 = new Guid("2cb5e286-1721-4866-a684-29c5da7645ee");

        /// <summary>
        /// Used only when listing file information for the sysinfo XML; folders that do not resolve
        /// are skipped there.
        /// </summary>
        private static readonly Guid GuidCommon = new Guid("{74695EB6-E9FF-49C8-8DB3-A50EC426DD08}");
        private static readonly Guid GuidCommon64 = new Guid("{a8897e2e-425a-435a-8457-98a342f16f50}");

        /// <summary>
        /// Used only by CollectInstalledFilesInformation to find license.dat and TraceTool.xml.
        /// </summary>
        private static readonly Guid GuidLicense = new Guid("{E99F1CA4-A10B-420E-9E60-F31F7930285F}");

        /// <summary>
        /// Must not be null, because every catch block invokes it without a null check.
        /// </summary>
        private readonly Print delPrintError;
        private readonly Print delPrintInfo;
        /// <summary>
        /// Must not be null; it is invoked directly and is the fallback for the info and success
        /// callbacks.
        /// </summary>
        private readonly Print delPrintMsg;
        private readonly Print delPrintSucc;
        /// <summary>
        /// Set once the current BITS job has been seen in the Transferring state.
        /// DispatchBitsJobState uses it to tell a failed first connection from a drop during
        /// transfer, and it is reset at the start of each upload.
        /// </summary>
        private bool bitsStateTransferringPassed;
        /// <summary>
        /// Optional: every call site uses ?.Invoke, so null means no progress reporting.
        /// </summary>
        private Progress delProgress;
        /// <summary>
        /// Every path to put in the zip, covering both files written here and existing files read
        /// in place.
        /// </summary>
        private List<string> fileList;
        /// <summary>
        /// Subset of fileList holding only files this class wrote itself, such as logs and registry
        /// exports. Existing trace, dump and configuration files are not added here.
        /// </summary>
        private List<string> fileListCreated;

        /// <summary>
        /// The info and success callbacks fall back to the plain message callback when they are not
        /// given. The defaults collect everything except the database backup, leave the date range
        /// at its widest and do not upload.
        /// </summary>
        public CommandLineCollector(Print printMsg, Print printError, Print printSucc = null, Print printInfo = null)
        {
            fileList = new List<string>();
            fileListCreated = new List<string>();
            delPrintMsg = printMsg;
            delPrintError = printError;
            delPrintInfo = printInfo ?? printMsg;
            delPrintSucc = printSucc ?? printMsg;

            CancelBackgroundWorker = false;

            AddTraces = true;
            AddDumps = true;
            AddProductInfo = true;
            AddEventLog = true;
            AddSystemInfo = true;
            AddDatabase = false;

            UploadZipFile = false;
            IpPbxUpload = true;
            UrlUpload = false;

            DateBegin = DateTime.MinValue;
            DateEnd = DateTime.MaxValue;
            Description = string.Empty;

            TicketId = string.Empty;
            FilePath = string.Empty;
            Url = string.Empty;

            // Assigned here so that it is in place before CreateZipFile builds a ZipArchive.
            Licenser.LicenseKey = "XCEED_LICENSE_KEY_PLACEHOLDER";
        }

        /// <summary>
        /// BitsUploadZipFile polls this every 10 ms. Setting it cancels the running job, which
        /// DispatchBitsJobState then reports as an error.
        /// </summary>
        public bool CancelBackgroundWorker { get; set; }
        public bool AddTraces { get; set; }
        public bool AddDumps { get; set; }
        public bool AddProductInfo { get; set; }
        public bool AddEventLog { get; set; }
        public bool AddSystemInfo { get; set; }
        public bool AddDatabase { get; set; }
        public bool UploadZipFile { get; set; }
        /// <summary>
        /// When both flags are set, IpPbxUpload takes precedence for the validation and upload
        /// URLs. UrlUpload is consulted only when IpPbxUpload is false.
        /// </summary>
        public bool IpPbxUpload { get; set; }
        public bool UrlUpload { get; set; }
        /// <summary>
        /// Date filters passed to the trace, provisioning, wave, event trace and minidump queries;
        /// the defaults MinValue and MaxValue give the widest range.
        /// </summary>
        public DateTime DateBegin { get; set; }
        public DateTime DateEnd { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// GetValidZipFilePath rewrites this before zipping, turning every character other than
        /// letters, digits and hyphens into a hyphen.
        /// </summary>
        public string TicketId { get; set; }
        /// <summary>
        /// Output folder used only when not uploading; an empty value means the temp folder.
        /// </summary>
        public string FilePath { get; set; }
        /// <summary>
        /// Upload base URL, used when UrlUpload is chosen and IpPbxUpload is false.
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Returns a copy, so callers cannot change the internal list; assigning null stores an
        /// empty list.
        /// </summary>
        public List<string> FileList
        {
            get
            {
                if (fileList == null)
                    return new List<string>();
                return new List<string>(fileList);
            }

            set => fileList = value ?? new List<string>();
        }

        /// <summary>
        /// Same copy-on-read and null-to-empty rules as FileList, applied to the list of files this
        /// class wrote.
        /// </summary>
        public List<string> FileCreatedList
        {
            get
            {
                if (fileListCreated == null)
                    return new List<string>();
                return new List<string>(fileListCreated);
            }

            set => fileListCreated = value ?? new List<string>();
        }

        /// <summary>
        /// Can be replaced at any time; null turns progress reporting off.
        /// </summary>
        public void SetProgressHandler(Progress del)
        {
            delProgress = del;
        }

        /// <summary>
        /// Runs each enabled collector in turn. Each one catches and reports its own errors, so one
        /// failing step does not stop the others.
        /// </summary>
        public void CreateFiles()
        {
            try
            {
                // Every collector writes into this shared folder under the system temp path, and
                // Upload later builds its staging folder and default zip path in the same place.
                var tempDir =
                    new DirectoryInfo(Path.Combine(Path.GetTempPath(), Settings.Default.ApplicationName));
                if (!tempDir.Exists)
                    tempDir.Create();

                // One configuration object is shared by the trace, dump and registry collectors.
                var ipPbxConfig = new IpPbxConfiguration(Settings.Default.OemName);

                if (AddTraces)
                    CollectTraces(ipPbxConfig);

                if (AddDumps)
                    CollectDumps(ipPbxConfig);

                // Not gated by any Add flag, so the sysinfo XML with the problem description is
                // attempted on every run.
                CreateTraceToolSysInfoXml(tempDir);

                if (AddProductInfo)
                {
                    CollectInstalledFilesInformation(tempDir);
                    CollectIpPbxRegistry(tempDir, ipPbxConfig);
                }

                if (AddEventLog)
                    CollectEventLogs(tempDir);

                if (AddDatabase)
                    CreateDatabaseBackup(tempDir);

                if (AddSystemInfo)
                {
                    CollectSystemInformation(tempDir);
                    CollectMsInfo32Information(tempDir);
                    CollectSChannelRegistry(tempDir, ipPbxConfig);
                }

                // The done message is printed before the ISDN driver step, which runs only when
                // AddProductInfo is set.
                delPrintMsg.Invoke(Resources.StringProgressDone);
                CollectIsdnDriverInformation(tempDir);
            }
            catch (Exception ex)
            {
                // Each collector catches its own errors, so this handler mostly sees failures such
                // as creating the temp folder or building the configuration. The text is an RTF
                // group that makes the message bold, followed by a line break and the inner
                // message when there is one.
                var text = "{\\b " + RtfLineWriter.Escape(ex.Message) + "}";
                if (ex.InnerException != null)
                    text = text + "\\line " + RtfLineWriter.Escape(ex.InnerException.Message);
                delPrintError.Invoke(text);
            }
        }

        private void CollectSChannelRegistry(DirectoryInfo outputDir, IpPbxConfiguration ipPbxConfig)
        {
            try
            {
                // Exports the SCHANNEL security provider settings; both lists get the path because
                // the file is written here.
                var filePath = Path.Combine(outputDir.FullName, "SChannel.reg");
                ipPbxConfig.SaveRegistryKey("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\SecurityProviders\\SCHANNEL",
                    filePath);
                fileList.Add(filePath);
                fileListCreated.Add(filePath);
            }
            catch (Exception ex)
            {
                var text = "{\\b " + RtfLineWriter.Escape(ex.Message) + "}";
                if (ex.InnerException != null)
                    text = text + "\\line " + RtfLineWriter.Escape(ex.InnerException.Message);
                delPrintError.Invoke(text);
            }
        }

        public void Upload()
        {
            try
            {
                // Ticket validation happens only when uploading and a validation URL is
                // configured. With no URL the check is skipped and the upload still goes ahead.
                if (UploadZipFile)
                {
                    string url = null;
                    if (IpPbxUpload)
                        url = Settings.Default.TicketValidationUrl;
                    else if (UrlUpload) url = Settings.Default.TicketValidationPartnerUrl;

                    if (!string.IsNullOrEmpty(url))
                    {
                        var message = string.Format(Resources.StringProgressValidateTicketId,
                            RtfLineWriter.Escape(TicketId));
                        delPrintMsg.Invoke(message);
                        delProgress?.Invoke(0, 100, 0);
                        var uploadRequest = new UploadRequest { Url = url, Timeout = 20000 };
                        // The server's reason is printed whether or not the ticket is accepted.
                        var accepted = uploadRequest.RequestUpload(TicketId, out var reason, out var mimeData);
                        if (!string.IsNullOrEmpty(reason))
                        {
                            message = string.Format(Resources.StringProgressResponse, RtfLineWriter.Escape(reason));
                            delPrintInfo.Invoke(message);
                        }

                        // A rejected ticket aborts the whole upload before any zip is built, and
                        // the outer catch prints the message.
                        if (!accepted)
                            throw new ApplicationException(Resources.StringErrorTicketID);
                    }
                }

                var tempDir =
                    new DirectoryInfo(Path.Combine(Path.GetTempPath(), Settings.Default.ApplicationName));
                // When uploading, the zip is written into the temp folder, and BitsUploadZipFile
                // deletes it after the transfer.
                var outputDir = tempDir;

                if (!UploadZipFile)
                {
                    try
                    {
                        // If FilePath is not a valid path, the DirectoryInfo constructor throws
                        // and the zip falls back to the temp folder.
                        outputDir = FilePath == string.Empty ? tempDir : new DirectoryInfo(FilePath);
                    }
                    catch (Exception)
                    {
                        delPrintError.Invoke("Path: " + FilePath + " is invalid. Zip file path set to " + tempDir);
                        outputDir = tempDir;
                    }
                }

                // If the folder cannot be created, the zip also falls back to the temp folder,
                // which CreateFiles has normally created already.
                if (!outputDir.Exists)
                {
                    try
                    {
                        outputDir.Create();
                    }
                    catch (Exception)
                    {
                        delPrintError.Invoke("Couldn't create output directory: " + FilePath);                       
                        outputDir = tempDir;
                    }                                       
                }

                // Called before CreateZipFile, so the rewritten TicketId also appears in the
                // archive comment.
                var zipFile = GetValidZipFilePath(outputDir);

                CreateZipFile(tempDir, zipFile);

                if (UploadZipFile)
                    BitsUploadZipFile(zipFile);

                delPrintSucc.Invoke(Resources.StringProgressDone);
            }
            catch (Exception ex)
            {
                delPrintError.Invoke(ex.Message);
            }
        }

        /// <summary>
        /// Attached to each upload job's error notification. It turns the reported BITS error into
        /// an ApplicationException through BitsException and throws it from the handler.
        /// </summary>
        public static void BitsJob_OnJobError(object sender, JobErrorNotificationEventArgs e)
        {
            throw BitsException(e.Error);
        }

        private void CollectMsInfo32Information(DirectoryInfo outputDir)
        {
            try
            {
                // msinfo32.exe is expected under the common program files folder. If it is
                // missing, the step reports an error and adds nothing.
                var progPath =
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
                        "Microsoft Shared\\MSInfo\\msinfo32.exe");
                if (!File.Exists(progPath))
                    throw new ApplicationException(Resources.StringErrorMsInfoNotFound);

                var sb = new StringBuilder();
                sb.AppendFormat(Resources.StringProgressExternalTool, "msinfo32.exe");
                delPrintMsg.Invoke(sb.ToString());

                // The relative nfo name resolves against WorkingDirectory, so the report lands in
                // outputDir.
                var nfoName = "msinfo32.nfo";
                var startInfo = new ProcessStartInfo(progPath)
                {
                    WorkingDirectory = outputDir.FullName,
                    Arguments = "/nfo " + nfoName + " /categories +all",
                    UseShellExecute = false
                };
                var outputFile = Path.Combine(outputDir.FullName, nfoName);

                var process = new Process { StartInfo = startInfo };
                process.Start();
                // Waits up to 60 rounds of 5 seconds, five minutes in all. After the process
                // exits, the file is opened for read and write to confirm it is no longer locked,
                // and the first successful open ends the wait. Each round that does not end the
                // wait adds a dot to the progress line.
                for (var i = 0; i < 12 * 5; i++)
                {
                    Thread.Sleep(5000);
                    if (process.HasExited)
                        try
                        {
                            File.Open(outputFile, FileMode.Open, FileAccess.ReadWrite).Close();
                            break;
                        }
                        catch (IOException)
                        {
                        }

                    sb.Append('.');
                    delPrintMsg.Invoke(sb.ToString());
                }

                // If msinfo32 is still running after five minutes, nothing is added to the lists
                // and no message is printed.
                if (process.HasExited)
                {
                    // Elapsed whole seconds: a tick is 100 ns, so dividing by 10^7 converts; for
                    // example, 900,000,000 ticks give 90 seconds.
                    var seconds = (DateTime.Now.Ticks - process.StartTime.Ticks) / (long)Math.Pow(10, 7);
                    var message = string.Format(Resources.StringProgressMsInfoComplete, seconds);
                    delPrintMsg.Invoke(message);
                    fileList.Add(outputFile);
                    fileListCreated.Add(outputFile);
                }
            }
            catch (Exception ex)
            {
                // Line breaks are replaced so the error prints on one line.
                var message = RtfLineWriter.Escape(ex.Message.Replace("\r\n", " "));
                delPrintError.Invoke(message);
            }
        }

        private void CollectIsdnDriverInformation(DirectoryInfo outputDir)
        {
            try
            {
                // SX2DriverCon.exe is looked for in the server component folder.
                var progPath = Path.Combine(IpPbxConfiguration.GetMsiComponentDir(GuidServer), "SX2DriverCon.exe");
                // This step is gated by AddProductInfo here rather than in CreateFiles, and a
                // missing tool is skipped without a message.
                if (AddProductInfo && File.Exists(progPath))
                {
                    delPrintMsg.Invoke(StringConfigParser.Replace(Resources.StringProgressAddSx2Files));
                    // Each row pairs a command-line option with the log file it writes. The tool
                    // receives the path through -o:, quoted in case it contains spaces.
                    var options = new[,] { { "check", "SX2DriverCon-Check.output.log" }, { "show full", "SX2DriverCon-Show.output.log" } };
                    for (var i = 0; i <= options.GetUpperBound(0); i++)
                    {
                        var outputPath = Path.Combine(outputDir.FullName, options[i, 1]);
                        using (var process = new Process())
                        {
                            process.StartInfo.FileName = progPath;
                            process.StartInfo.Arguments = string.Format("-o:\"{0}\" {1}", outputPath, options[i, 0]);
                            process.StartInfo.WorkingDirectory = outputDir.FullName;
                            process.StartInfo.CreateNoWindow = true;
                            process.StartInfo.UseShellExecute = false;
                            process.Start();
                            // Waits at most 30 seconds per run, and the log is added only if the
                            // tool produced it.
                            process.WaitForExit(30000);
                        }
                        if (File.Exists(outputPath))
                        {
                            fileList.Add(outputPath);
                            fileListCreated.Add(outputPath);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                var text = "{\\b " + RtfLineWriter.Escape(ex.Message) + "}";
                if (ex.InnerException != null)
                    text = text + "\\line " + RtfLineWriter.Escape(ex.InnerException.Message);
                delPrintError.Invoke(text);
            }
        }

        private void CollectTraces(IpPbxConfiguration ipPbxConfig)
        {
            try
            {
                delPrintMsg.Invoke(Resources.StringProgressAddTraceFiles);
                // These are existing files referenced in place, so they go into fileList only. A
                // failure in one query skips the remaining ones, but paths already added stay.
                fileList.AddRange(ipPbxConfig.GetTraceFiles(DateBegin, DateEnd));
                fileList.AddRange(ipPbxConfig.GetProvisioningFiles(DateBegin, DateEnd));
                fileList.AddRange(ipPbxConfig.GetWaveFiles(DateBegin, DateEnd));
                fileList.AddRange(ipPbxConfig.GetEventTraceLogFiles(DateBegin, DateEnd));
            }
            catch (Exception ex)
            {
                var text = "{\\b " + RtfLineWriter.Escape(ex.Message) + "}";
                if (ex.InnerException != null)
                    text = text + "\\line " + RtfLineWriter.Escape(ex.InnerException.Message);
                delPrintError.Invoke(text);
            }
        }

        private void CollectDumps(IpPbxConfiguration ipPbxConfig)
        {
            try
            {
                delPrintMsg.Invoke(Resources.StringProgressAddMemoryDumps);
                // Minidumps are filtered by the date range, but the .NET files below are not.
                fileList.AddRange(ipPbxConfig.GetMemoryMinidumpFiles(DateBegin, DateEnd));
                fileList.AddRange(IpPbxConfiguration.GetDotNetFiles());
            }
            catch (Exception ex)
            {
                var text = "{\\b " + RtfLineWriter.Escape(ex.Message) + "}";
                if (ex.InnerException != null)
                    text = text + "\\line " + RtfLineWriter.Escape(ex.InnerException.Message);
                delPrintError.Invoke(text);
            }
        }

        private void CreateTraceToolSysInfoXml(DirectoryInfo outputDir)
        {
            try
            {
                delPrintMsg.Invoke(StringConfigParser.Replace(Resources.StringProgressCreateSysinfo));

                var xmlDoc = new XmlDocTraceToolSysinfo();

                // The XML is built in this order: system information, problem description, MSI
                // product data, folder listings, then the GAC.
                xmlDoc.AddSystemInformation();
                xmlDoc.AddProblemDescription(Description);
                xmlDoc.AddIpPbxMsiInformation();

                // A component folder that does not resolve comes back empty and is skipped.
                var componentDirs = new[] { GuidServer64, GuidServer, GuidCommon, GuidCommon64 };
                foreach (var guidServer in componentDirs)
                {
                    var dir = IpPbxConfiguration.GetMsiComponentDir(guidServer);
                    if (string.IsNullOrEmpty(dir)) continue;
                    var escapeComponentDir = RtfLineWriter.Escape(dir);
                    delPrintMsg.Invoke(string.Format(Resources.StringProgressAddingDir, escapeComponentDir));
                    xmlDoc.AddFileInformation(dir);
                }

                // In a 32-bit process on 64-bit Windows, file access to the System folder is
                // redirected to the 32-bit copy. Turning redirection off for this block lets the
                // listing see the real drivers folder, and the end of the block restores it.
                using (new DisableWow64FsRedirection())
                {
                    var folderSystem = Environment.GetFolderPath(Environment.SpecialFolder.System);
                    var dir = Path.Combine(folderSystem, "drivers");
                    if (Directory.Exists(dir))
                    {
                        var escapeComponentDir = RtfLineWriter.Escape(dir);
                        delPrintMsg.Invoke(string.Format(Resources.StringProgressAddingDir, escapeComponentDir));
                        // From drivers only files matching sx2*.sys are listed, but Velvodex below
                        // is listed with every file.
                        xmlDoc.AddFileInformation(dir, "sx2*.sys");
                    }
                    dir = Path.Combine(folderSystem, "Velvodex");
                    if (Directory.Exists(dir))
                    {
                        var escapeComponentDir = RtfLineWriter.Escape(dir);
                        delPrintMsg.Invoke(string.Format(Resources.StringProgressAddingDir, escapeComponentDir));
                        xmlDoc.AddFileInformation(dir, "*.*");
                    }

                }

                delPrintMsg.Invoke(Resources.StringProgressAddGacFiles);
                xmlDoc.AddFileInformationGAC();

                // The XML is saved into outputDir and counts as a created file.
                var filePath = Path.Combine(outputDir.FullName, "TraceToolSysinfo.xml");
                xmlDoc.Save(filePath);

                fileList.Add(filePath);
                fileListCreated.Add(filePath);
            }
            catch (Exception ex)
            {
                var text = "{\\b " + RtfLineWriter.Escape(ex.Message) + "}";
                if (ex.InnerException != null)
                    text = text + "\\line " + RtfLineWriter.Escape(ex.InnerException.Message);
                delPrintError.Invoke(text);
            }
        }

        private void CollectInstalledFilesInformation(DirectoryInfo outputDir)
        {
            try
            {
                delPrintMsg.Invoke(StringConfigParser.Replace(Resources.StringProgressAddConfigFiles));

                var path = IpPbxConfiguration.GetMsiComponentDir(GuidServer);
                if (!string.IsNullOrEmpty(path))
                {
                    var di = new DirectoryInfo(path);
                    // Application configuration files are referenced in place.
                    foreach (var fiExeConfig in di.GetFiles("*.exe.config")) fileList.Add(fiExeConfig.FullName);
                    // Policy files are instead copied into outputDir with an IpPbx_ prefix,
                    // overwriting older copies, so they count as created files.
                    foreach (var fiPolicy in di.GetFiles("wse3policy*.config"))
                    {
                        var newPolicyFileName = Path.Combine(outputDir.FullName, "IpPbx_" + fiPolicy.Name);
                        fiPolicy.CopyTo(newPolicyFileName, true);
                        fileList.Add(newPolicyFileName);
                        fileListCreated.Add(newPolicyFileName);
                    }

                    foreach (var fiDefault in di.GetFiles("Default*.xml")) fileList.Add(fiDefault.FullName);

                    var recordingCodecs = Path.Combine(di.FullName, "RecordingCodecs.xml");
                    if (File.Exists(recordingCodecs)) fileList.Add(recordingCodecs);
                }

                // license.dat and TraceTool.xml from the license component folder are referenced
                // in place when present.
                path = IpPbxConfiguration.GetMsiComponentDir(GuidLicense);
                if (!string.IsNullOrEmpty(path))
                {
                    var fiLicenseDat = Path.Combine(path, "license.dat");
                    if (File.Exists(fiLicenseDat)) fileList.Add(fiLicenseDat);

                    fiLicenseDat = Path.Combine(path, "TraceTool.xml");
                    if (File.Exists(fiLicenseDat)) fileList.Add(fiLicenseDat);
                }
            }
            catch (Exception ex)
            {
                var text = "{\\b " + RtfLineWriter.Escape(ex.Message) + "}";
                if (ex.InnerException != null)
                    text = text + "\\line " + RtfLineWriter.Escape(ex.InnerException.Message);
                delPrintError.Invoke(text);
            }
        }

        private void CollectSystemInformation(DirectoryInfo outputDir)
        {
            // Each row holds an executable, its arguments and an output base name, giving files
            // such as ipconfig.output.log; the eight rows run in this order.
            var cmds = new[,]
            {
                {"systeminfo.exe", "/FO LIST", "systeminfo"},
                {"netstat.exe", "-abno", "netstat-ports"},
                {"netstat.exe", "-se", "netstat-stats"},
                {"ipconfig.exe", "/all", "ipconfig"},
                {"route.exe", "PRINT", "route"},
                {"netsh.exe", "-c firewall show config", "netsh-firewall"},
                {"w32tm.exe", "/monitor", "w32tm-monitor"},
                {"w32tm.exe", "/stripchart /computer:pool.ntp.org /samples:3", "w32tm-ntp-offset"}
            };
            // The try sits inside the loop, so a failing tool is reported and the remaining rows
            // still run. GetUpperBound(0) is 7 for the eight rows.
            for (var i = 0; i <= cmds.GetUpperBound(0); i++)
                try
                {
                    var cmd = cmds[i, 0] + " " + cmds[i, 1];
                    var msg = string.Format(Resources.StringProgressExternalTool, cmd);
                    delPrintMsg.Invoke(msg);
                    var outputFile = cmds[i, 2] + ".output.log";
                    outputFile = Path.Combine(outputDir.FullName, outputFile);
                    using (var p = new Process())
                    {
                        p.StartInfo.FileName = cmds[i, 0];
                        p.StartInfo.Arguments = cmds[i, 1];
                        p.StartInfo.WorkingDirectory = outputDir.FullName;
                        p.StartInfo.CreateNoWindow = true;
                        p.StartInfo.UseShellExecute = false;
                        p.StartInfo.RedirectStandardOutput = true;
                        // Console tools write in an OEM code page, so the redirected output is
                        // decoded as code page 850 rather than the default encoding.
                        p.StartInfo.StandardOutputEncoding = Encoding.GetEncoding(850);
                        using (var sw = new StreamWriter(outputFile))
                        {
                            // Each log starts with a header: a line of 40 equals signs, the
                            // command, the same line again and a blank line.
                            var line = new string('=', 40);
                            sw.WriteLine(line);
                            sw.WriteLine(cmd);
                            sw.WriteLine(line);
                            sw.WriteLine();
                            p.Start();
                            // Reading all output before waiting avoids a stall when the tool fills
                            // the redirected pipe; the 30-second wait applies only after the
                            // output ends.
                            sw.Write(p.StandardOutput.ReadToEnd());
                            p.WaitForExit(30000);
                            sw.Close();
                        }
                    }

                    // The path is added even when the tool printed nothing, because the header has
                    // already been written.
                    fileList.Add(outputFile);
                    fileListCreated.Add(outputFile);
                }
                catch (Exception ex)
                {
                    var message = RtfLineWriter.Escape(ex.Message.Replace("\r\n", " "));
                    delPrintError.Invoke(message);
                }
        }

        private void CollectEventLogs(DirectoryInfo outputDir)
        {
            try
            {
                var logNames = new[] { "OEM", "Application", "System", "Security" };
                // The first entry is replaced by the configured OEM event log name before the
                // loop, so four logs are saved.
                logNames[0] = Settings.Default.OemEventlogCategory;
                // One try covers the whole loop, so a log that cannot be opened or backed up stops
                // the logs after it.
                foreach (var logName in logNames)
                {
                    var eventLog = new EventLogEx(logName);
                    delPrintMsg.Invoke(string.Format(Resources.StringProgressEventlog, eventLog.LogDisplayName));

                    // Backups are named after the log. Any earlier backup is deleted first so that
                    // Backup writes a fresh file.
                    var backupFile = Path.Combine(outputDir.FullName, logName + ".evt");
                    if (File.Exists(backupFile)) File.Delete(backupFile);
                    eventLog.Backup(backupFile);
                    fileList.Add(backupFile);
                    fileListCreated.Add(backupFile);
                }
            }
            catch (Exception ex)
            {
                var text = "{\\b " + RtfLineWriter.Escape(ex.Message) + "}";
                if (ex.InnerException != null)
                    text = text + "\\line " + RtfLineWriter.Escape(ex.InnerException.Message);
                delPrintError.Invoke(text);
            }
        }

        private void CollectIpPbxRegistry(DirectoryInfo outputDir, IpPbxConfiguration ipPbxConfig)
        {
            try
            {
                delPrintMsg.Invoke(StringConfigParser.Replace(Resources.StringProgressSaveReg));

                // The OEM key is exported twice: once from the native view and once from the
                // WOW6432Node view, which holds 32-bit registrations on 64-bit Windows. A failure
                // on the first export skips the second.
                var filePath = Path.Combine(outputDir.FullName, "IpPbxRegistry64.reg");
                ipPbxConfig.SaveRegistryKey("HKEY_LOCAL_MACHINE\\SOFTWARE\\" + Settings.Default.OemName, filePath);
                fileList.Add(filePath);
                fileListCreated.Add(filePath);
                filePath = Path.Combine(outputDir.FullName, "IpPbxRegistryX86.reg");
                ipPbxConfig.SaveRegistryKey("HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\" + Settings.Default.OemName,
                    filePath);
                fileList.Add(filePath);
                fileListCreated.Add(filePath);
            }
            catch (Exception ex)
            {
                var text = "{\\b " + RtfLineWriter.Escape(ex.Message) + "}";
                if (ex.InnerException != null)
                    text = text + "\\line " + RtfLineWriter.Escape(ex.InnerException.Message);
                delPrintError.Invoke(text);
            }
        }

        private void CreateDatabaseBackup(DirectoryInfo outputDir)
        {
            // MSI component id whose folder receives the raw backup before it is moved.
            Guid guidCdsDatabase = new Guid("{1C5F914E-03C0-4730-8540-95FF9A1D5474}");

            try
            {
                var backupDir = IpPbxConfiguration.GetMsiComponentDir(guidCdsDatabase);
                if (string.IsNullOrEmpty(backupDir)) throw new ApplicationException(Resources.StringErrorBackupDirNotFound);

                var si = new Setup();
                // The database name comes from the production CDS connection of the setup data.
                var dbName = si.ProductionCDSConnection.DBName;
                var fileTempTraceTool = new FileInfo(Path.Combine(backupDir, "TraceTool.dat"));
                var fileIpPbxBackup = new FileInfo(Path.Combine(outputDir.FullName, "IpPbxBackup.bak"));
                delPrintMsg.Invoke(string.Format(Resources.StringProgressBackup, dbName));
                // The backup is written into the component folder as TraceTool.dat and then moved
                // into outputDir as IpPbxBackup.bak. Any previous .bak is deleted first, because
                // MoveTo fails when the target exists.
                si.backupDatabase(dbName, fileTempTraceTool.FullName);
                if (fileIpPbxBackup.Exists) fileIpPbxBackup.Delete();
                fileTempTraceTool.MoveTo(fileIpPbxBackup.FullName);

                fileList.Add(fileIpPbxBackup.FullName);
                fileListCreated.Add(fileIpPbxBackup.FullName);
            }
            catch (Exception ex)
            {
                var text = "{\\b " + RtfLineWriter.Escape(ex.Message) + "}";
                if (ex.InnerException != null)
                    text = text + "\\line " + RtfLineWriter.Escape(ex.InnerException.Message);
                delPrintError.Invoke(text);
            }
        }

        private void BitsUploadZipFile(FileInfo zipFile)
        {
            delPrintMsg.Invoke(string.Format(Resources.StringProgressUploadFile, zipFile.Name));
            delProgress?.Invoke(0, 100, 0);
            string baseUrl = null;
            if (IpPbxUpload)
                baseUrl = Settings.Default.UploadUrl;
            else if (UrlUpload) baseUrl = Url;
            // Returns without uploading when no URL applies or the zip is missing. The zip is kept
            // in that case, because the delete sits in the finally block below.
            if (string.IsNullOrEmpty(baseUrl) || !zipFile.Exists) return;

            // UploadReply jobs let the server send back a reply file, which is read when the job
            // reaches Transferred.
            var job = new BitsManager().CreateJob(Settings.Default.ApplicationName, JobType.UploadReply);
            // Retry delay is in seconds, and the job raises notifications only for errors.
            job.MinimumRetryDelay = 60;
            job.NotificationFlags = NotificationFlags.JobErrorOccured;
            job.OnJobError += BitsJob_OnJobError;
            try
            {
                // Backslashes become slashes and a trailing slash is added, so uploads\in plus a
                // zip named a.zip becomes uploads/in/a.zip.
                baseUrl = baseUrl.Replace('\\', '/');
                if (!baseUrl.EndsWith("/"))
                    baseUrl += "/";

                // Reset for each upload, so a transient error before any transfer counts as a
                // connection failure.
                bitsStateTransferringPassed = false;
                job.Priority = JobPriority.ForeGround;
                job.AddFile(new BitsFileInfo(baseUrl + zipFile.Name, zipFile.FullName));
                job.Resume();
                // Polls every 10 ms until the job is Transferred; errors and cancellation leave
                // the loop as exceptions thrown by DispatchBitsJobState. Setting
                // CancelBackgroundWorker cancels the job, and the next poll reports it as
                // Cancelled.
                while (!DispatchBitsJobState(job))
                {
                    if (CancelBackgroundWorker) job.Cancel();
                    Thread.Sleep(10);
                }

                job.Complete();
            }
            finally
            {
                // Runs on every exit from the try, so the job is cancelled and the zip deleted
                // whether the upload succeeded, failed or was cancelled.
                job.Cancel();
                zipFile.Delete();
            }
        }

        private void CreateZipFile(DirectoryInfo tempDir, FileInfo zipFile)
        {
            delPrintMsg.Invoke(Resources.StringProgressCompressFiles);
            // Sources are first copied into a zip staging folder under tempDir, which is emptied
            // at the start in case an earlier run left files there.
            var di = new DirectoryInfo(Path.Combine(tempDir.FullName, "zip"));
            if (!di.Exists)
            {
                di.Create();
            }
            else
            {
                foreach (var f in di.GetFiles()) 
                    f.Delete();
            }

            // The comment carries a fresh random archive id, the ticket id, the file name and the
            // creation time.
            var archive = new ZipArchive(new DiskFile(zipFile.FullName));
            archive.Comment = "Archive ID: " + Guid.NewGuid().ToString() 
                + Environment.NewLine + "Ticket ID: " + TicketId 
                + Environment.NewLine + "Original File Name: " + zipFile.Name
                + Environment.NewLine + "Created: " + DateTime.Now.ToString();
            delPrintInfo.Invoke("Created zip file: " + zipFile.FullName);
            var fileCount = 0;
            long totalSize = 0;
            // Each listed file takes three progress steps: copied, added and cleaned up. A missing
            // file skips its steps, so with 4 listed files of which 1 is missing the bar ends at 9
            // of 12.
            var maxProgress = fileList.Count * 3;
            var currProgress = 0;
            // Changes made between BeginUpdate and EndUpdate are applied to the archive as one
            // batch.
            archive.BeginUpdate();
            foreach (var sourceFilePath in fileList)
            {
                var sourceFileInfo = new FileInfo(sourceFilePath);
                if (sourceFileInfo.Exists)
                {
                    // Each file goes in under its bare name, so two sources with the same name map
                    // to the same entry name.
                    var file = new DiskFile(Path.Combine(di.FullName, sourceFileInfo.Name));
                    sourceFileInfo.CopyTo(file.FullName);
                    // Attributes are reset on the staging copy so that a read-only source does not
                    // block the later delete.
                    file.Attributes = FileAttributes.Normal;
                    delProgress?.Invoke(0, maxProgress, ++currProgress);
                    file.CopyTo(archive, true);
                    delProgress?.Invoke(0, maxProgress, ++currProgress);
                    fileCount++;
                    // totalSize sums the uncompressed sizes of the files actually added.
                    totalSize += file.Size;
                    file.Delete();

                    delProgress?.Invoke(0, maxProgress, ++currProgress);
                }
            }

            archive.EndUpdate();
            // The staging folder is empty by now, because each copy was deleted after it was
            // added.
            di.Delete();


            if (!zipFile.Exists)
                throw new FileNotFoundException(Resources.StringErrorZipNotFound, zipFile.Name);

            // Sizes are reported in whole KB by integer division, so 1500 bytes show as 1.
            var fileSizeTemp = totalSize / 1024;
            var fileSizeZip = zipFile.Length / 1024;
            // The rate is the saving in percent, rounded, and clamped at zero when the zip is
            // larger than its input; 2,048,000 bytes in and 512,000 out give 75. An empty input
            // gives 0 instead of dividing by zero.
            double compressionRate = totalSize == 0
                ? 0
                : Math.Max(0, Math.Round((double)(100f - 100f * zipFile.Length / totalSize)));
            delPrintInfo.Invoke(string.Format(Resources.StringProgressZipDone,
                fileCount, fileSizeTemp, fileSizeZip, compressionRate));
        }

        private FileInfo GetValidZipFilePath(DirectoryInfo outputDirectory)
        {
            // Replaces every character that is not a letter, digit or hyphen with a hyphen in the
            // stored TicketId, so AB 12/3 becomes AB-12-3. Replace changes all copies of a
            // character at once and keeps the length, so the index stays valid.
            for (var i = 0; i < TicketId.Length; i++)
                if (!char.IsLetterOrDigit(TicketId[i]) && TicketId[i] != '-')
                    TicketId = TicketId.Replace(TicketId[i], '-');

            // The file name follows Traces_<ticket>_<yyMMdd>_<HHmmss>.zip in local time, and an
            // empty ticket leaves a double underscore.
            var timestamp = string.Format("{0:yy}{0:MM}{0:dd}_{0:HH}{0:mm}{0:ss}", DateTime.Now);
            var fileName = "Traces_" + TicketId + "_" + timestamp + ".zip";

            var filePath = Path.Combine(outputDirectory.FullName, fileName);
            return new FileInfo(filePath);
        }

        private bool DispatchBitsJobState(BitsJob job)
        {
            // Returns true only once the job is Transferred. Cancelled and Error throw, and every
            // other state keeps the caller polling.
            switch (job.State)
            {
                case JobState.Acknowledged:
                    return false;
                case JobState.Cancelled:
                    throw new ApplicationException(Resources.StringErrorCancel);
                case JobState.Connecting:
                    return false;
                case JobState.Error:
                    throw BitsException(job.Error);
                case JobState.Queued:
                    return false;
                case JobState.Suspended:
                    return false;
                case JobState.Transferred:
                    delPrintSucc.Invoke(Resources.StringProgressUploadDone);
                    // Completing the job makes the server's reply file available. Its text is
                    // shown on one line, and then the file is deleted.
                    job.Complete();
                    if (File.Exists(job.ReplyFileName))
                    {
                        using (var sr = File.OpenText(job.ReplyFileName))
                        {
                            var reply = sr.ReadToEnd();
                            sr.Close();
                            if (!string.IsNullOrEmpty(reply))
                            {
                                reply = reply.Replace(Environment.NewLine, " ");
                                reply = string.Format(Resources.StringProgressResponse, RtfLineWriter.Escape(reply));
                                delPrintInfo.Invoke(reply);
                            }
                        }

                        File.Delete(job.ReplyFileName);
                    }

                    return true;
                case JobState.Transferring:
                    bitsStateTransferringPassed = true;
                    // Scaled to 0 through 1000 for finer steps, so 250,000 of 1,000,000 bytes
                    // gives 250.
                    var progress = Convert.ToDouble(job.Progress.BytesTransferred)
                                        / Convert.ToDouble(job.Progress.BytesTotal) * 1000;
                    delProgress?.Invoke(0, 1000, Convert.ToInt32(progress));
                    return false;
                case JobState.TransientError:
                    // A transient error before any Transferring state is treated as a failed
                    // connection and aborts the upload. Later ones wait 10 seconds and then resume
                    // the job.
                    if (!bitsStateTransferringPassed)
                        throw new ApplicationException(Resources.StringErrorConnect);
                    delPrintMsg.Invoke(Resources.StringProgressWarningTransient);
                    Thread.Sleep(10000);
                    delPrintMsg.Invoke(Resources.StringProgressReconnect);
                    job.Resume();
                    return false;
                default:
                    return false;
            }
        }

        #region Nested type: DisableWow64FsRedirection

        /// <summary>
        /// Turns off WOW64 file system redirection for the calling thread while the object lives.
        /// It must be disposed on the same thread, which a using block ensures.
        /// </summary>
        private sealed class DisableWow64FsRedirection : IDisposable
        {
            /// <summary>
            /// Value returned by the disable call and needed to revert; zero means there is nothing
            /// to revert.
            /// </summary>
            private IntPtr ptrFsRedirection;

            public DisableWow64FsRedirection()
            {
                bool isWow64Process;
                try
                {
                    // Throws with the last Win32 error if the check itself fails.
                    if (!IsWow64Process(Process.GetCurrentProcess().Handle, out isWow64Process))
                        throw new Win32Exception();
                }
                catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
                {
                    // No kernel32 (Mono on Linux): no WOW64 redirection to turn off.
                    return;
                }

                // Redirection is disabled only for a 32-bit process on 64-bit Windows; otherwise
                // the object does nothing.
                if (isWow64Process)
                {
                    if (!Wow64DisableWow64FsRedirection(ref ptrFsRedirection)) throw new Win32Exception();
                }
            }

            public void Dispose()
            {
                // Clearing the value afterwards makes a second Dispose do nothing.
                if (ptrFsRedirection != IntPtr.Zero)
                {
                    Wow64RevertWow64FsRedirection(ptrFsRedirection);
                    ptrFsRedirection = IntPtr.Zero;
                }
            }

            [DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
            private static extern bool Wow64DisableWow64FsRedirection(ref IntPtr ptr);

            [DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
            private static extern bool Wow64RevertWow64FsRedirection(IntPtr ptr);

            [DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
            private static extern bool IsWow64Process([In] IntPtr hProcess, out bool lpSystemInfo);
        }

        #endregion

        private static ApplicationException BitsException(BitsError error)
        {
            string message;
            string inner = null;
            // A null error gives the generic BITS message with no inner exception.
            if (error == null)
            {
                message = Resources.StringErrorBits;
            }
            else
            {
                // Newlines are removed so the context, error code and description each print on
                // one line. The description becomes an inner exception when it is not empty.
                message = string.Format(Resources.StringErrorBitsUpload,
                    error.ContextDescription.Replace(Environment.NewLine, ""), error.ErrorCode);
                inner = error.Description.Replace(Environment.NewLine, "");
            }

            return string.IsNullOrEmpty(inner)
                ? new ApplicationException(message)
                : new ApplicationException(message, new ApplicationException(inner));
        }
    }
}
