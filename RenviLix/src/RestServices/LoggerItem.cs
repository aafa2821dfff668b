using System.IO;

namespace RenviLix.RestServices
{
    /// <summary>
    /// One provisioning file to be written by the ProvisioningFileLogger queue: its name, the
    /// folder and the content (the logger closes the stream after writing).
    /// </summary>
    internal class LoggerItem
    {
        public string m_fileName;
        public string m_filePath;
        public MemoryStream m_memoryStream;
    }
}
