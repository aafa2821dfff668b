/*
 * Routes vendor provisioning log calls into the application trace, and queues generated
 * provisioning files to be written under the app's Traces folder, only when verbose tracing is on.
 */
using System.Diagnostics;
using System.IO;
using IpPbx.LORVENIA.Provisioning.Model;
using SWConfigDataSharedLib.Globalization;
using SWConfigDataSharedLib.Tracing;
using RenviLix.RestServices;

namespace RenviLix.Server.SystemPhones
{
    internal class VendorLogger : ILog
    {
        private STraceInfo _traceInfo;
        private readonly string m_provisioningFilePath;

        internal VendorLogger(STraceInfo traceSwitch)
        {
            _traceInfo = traceSwitch;
            string appFolderName = SResourceManager.Localize(SStringResources.GetAppFolderName);
            // Builds CommonApplicationData\<localized app folder>\Traces\, with a trailing
            // backslash so that a file name can be appended directly.
            m_provisioningFilePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\" + appFolderName + @"\Traces\";
        }

        public void Trace(TraceLevel level, string method, string line, params object[] args)
        {
            // Any level not listed, such as Off, is dropped silently.
            switch (level)
            {
                case TraceLevel.Error: _traceInfo.TraceError(method, line, args);
                    break;
                case TraceLevel.Info: _traceInfo.TraceInfo(method, line, args);
                    break;
                case TraceLevel.Verbose: _traceInfo.TraceVerbose(method, line, args);
                    break;
                case TraceLevel.Warning: _traceInfo.TraceWarning(method, line, args);
                    break;
            }
        }

        /// <summary>
        /// Takes ownership of the stream. It is either closed right away or handed to the file
        /// logger queue, so callers should not reuse it.
        /// </summary>
        public void Trace(MemoryStream stream, DeviceContext deviceContext)
        {
            if (!_traceInfo.TraceSwitch.TraceVerbose)
            {
                stream.Close();
                return;
            }

            var filteredMac = deviceContext.MacAddress.Replace(":", "");
            var timeStamp = System.DateTime.Now.ToString("yyyyMMdd-HHmmss");
            // The name is "Provisioning", then the MAC without colons (AA:BB:CC:DD:EE:FF gives
            // AABBCCDDEEFF), then "-", a yyyyMMdd-HHmmss local timestamp, "-", and the template
            // file name.
            var fileName = "Provisioning" + filteredMac + "-" + timeStamp + "-" + deviceContext.TemplateFileName;

            var loggerItem = new LoggerItem
            {
                m_fileName = fileName,
                m_filePath = m_provisioningFilePath,
                m_memoryStream = stream
            };

            ProvisioningFileLogger.Instance.Enqueue(loggerItem);
        }
    }
}
