using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace SWConfigDataClientLib.Proxies.Files
{
    /// <summary>Client side of the store's file facade (IFilesFacade): upload of a file's data, then its file entry.</summary>
    [ServiceContract(Name = "IFilesFacade", Namespace = "http://tempuri.org/")]
    public interface IFilesFacade
    {
        [OperationContract]
        void UploadFileDataWithCategory(ref Guid FileDataID, string Category, int Offset, byte[] data, bool UploadCompleted);

        [OperationContract]
        void AddFileExWithAlreadyUploadedFileData(string Name, int Scope, string Category, int UserID, bool bHidden,
            bool bPrivate, string Description, bool bSystem, bool bReadOnly, bool bCompressed, string Culture,
            int OriginalFileSize, bool Overwrite, Guid FileDataID, out Guid FileID, out DateTime ModificationDate);
    }

    /// <summary>Who a file belongs to; the store keeps it as a number (Files.Scope). IpPbx is the server-wide scope.</summary>
    public enum FileScope
    {
        IpPbx = 3
    }

    /// <summary>The categories of the files this client stores; the store keeps a category by name.</summary>
    public enum PreDefinedFileCategory
    {
        Scripting,
        Sound
    }

    /// <summary>Proxy of the file facade.</summary>
    public class FilesFacade : ClientBase<IFilesFacade>
    {
        public FilesFacade(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        /// <summary>Stores a file for the user: its data in one upload, then its entry (replacing one of that name when overwrite is set).</summary>
        public Guid AddIpPbxFile(string name, FileScope scope, PreDefinedFileCategory category, int userID, bool hidden,
            bool isPrivate, string description, bool system, bool readOnly, string culture, byte[] data, bool overwrite)
        {
            Guid fileDataID = Guid.Empty;
            Channel.UploadFileDataWithCategory(ref fileDataID, category.ToString(), 0, data, true);
            Channel.AddFileExWithAlreadyUploadedFileData(name, (int)scope, category.ToString(), userID, hidden, isPrivate,
                description, system, readOnly, false, culture, data.Length, overwrite, fileDataID, out Guid fileID, out _);
            return fileID;
        }
    }
}
