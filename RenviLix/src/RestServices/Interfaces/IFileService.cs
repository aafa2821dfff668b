/*
 * Declares the WCF REST contract for a user's files, where content and metadata travel separately.
 * UploadFileData takes the raw body stream and returns a Guid. That Guid is then passed as
 * fileUploadId either to AddFileInformation to create a new file or to OverwriteFile to replace an
 * existing one. Listing, downloading, changing information and deleting address a file by its id
 * in the path. The data-location pair reads and writes the per-category storage settings as JSON.
 */
namespace RenviLix.RestServices.Interfaces
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.ServiceModel;
    using System.ServiceModel.Web;

    using IpPbx.Configuration.Model.Entities;
    using IpPbx.Configuration.Model.Info;
    using IpPbx.Web.Model;

    /// <summary>
    /// Files of the calling user (ippbx/client/v1.0/files): a file is uploaded as data first and then
    /// registered with its information under the returned upload id.
    /// </summary>
    [ServiceContract(Name = "IFileService")]
    public interface IFileService
    {
        [OperationContract]
        [WebGet(UriTemplate = "?name={name}&category={category}", ResponseFormat = WebMessageFormat.Json)]
        [Description("Lists the files of the user, filtered by name and category.")]
        ICollection<FileInformation> GetFiles(string name, string category);

        /// <summary>
        /// Returns a raw stream and sets no response format, so the content is sent as it is
        /// instead of being serialized as JSON.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "{fileIdString}")]
        [Description("Downloads the content of a file.")]
        Stream GetFile(string fileIdString);

        [OperationContract]
        [WebInvoke(UriTemplate = "{fileIdString}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, Method = "PUT")]
        [Description("Changes the information (name, flags, category) of a file.")]
        bool PutFileInformation(FileInformation fileInformation, string fileIdString);

        /// <summary>
        /// The request body is bound to the Stream parameter, which is why no request format is
        /// given; the category comes from the query string.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "data?category={category}", ResponseFormat = WebMessageFormat.Json, Method = "POST")]
        [Description("Uploads file data; returns the upload id to add or overwrite a file with.")]
        Guid UploadFileData(Stream fileData, string category);

        [OperationContract]
        [WebInvoke(UriTemplate = "?fileUploadId={fileUploadIdString}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, Method = "POST")]
        [Description("Adds a file from uploaded data; returns the id of the new file.")]
        Guid AddFileInformation(FileInformation fileInformation, string fileUploadIdString);

        /// <summary>
        /// Takes the id of the file to replace, the upload id of data already sent through
        /// UploadFileData, and the file information as the JSON body.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "{fileIdString}/data?fileUploadId={fileUploadIdString}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, Method = "PUT")]
        [Description("Replaces the content of a file with uploaded data.")]
        bool OverwriteFile(FileInformation fileInformation, string fileIdString, string fileUploadIdString);

        [OperationContract]
        [WebInvoke(UriTemplate = "{fileIdString}", ResponseFormat = WebMessageFormat.Json, Method = "DELETE")]
        [Description("Deletes a file.")]
        bool DeleteFile(string fileIdString);

        [OperationContract]
        [WebGet(UriTemplate = "datalocation", ResponseFormat = WebMessageFormat.Json)]
        [Description("Where the files of each category are stored.")]
        FileDataLocationCategoryInfo GetFileDataLocationConfiguration();

        [OperationContract]
        [WebInvoke(UriTemplate = "datalocation", RequestFormat = WebMessageFormat.Json, Method = "PUT")]
        [Description("Sets where the files of each category are stored.")]
        void PutFileDataLocationConfiguration(FileDataLocationCategories categories);
    }
}
