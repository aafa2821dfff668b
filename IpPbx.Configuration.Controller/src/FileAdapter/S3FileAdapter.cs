using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Util;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model.Info;
using SWConfigDataSharedLib.Tracing;

namespace IpPbx.Configuration.Controller.FileAdapter
{
    /// <summary>
    /// Keeps file data as objects of one S3 bucket, each under its file data id. The S3 endpoint
    /// and credentials are the ones of the global configuration; a client is made for every call,
    /// so a changed configuration applies at once.
    /// </summary>
    public class S3FileAdapter : Common.Controller
    {
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.DataContext_Module, typeof(S3FileAdapter));

        private readonly X509Certificate2 _encryptionCertificate;
        private readonly bool _protectWithMachineKey;
        private readonly string _bucketName;
        private readonly ConcurrentDictionary<Guid, Upload> _uploads = new ConcurrentDictionary<Guid, Upload>();
        private S3ConnectionStatus _connectionStatus = S3ConnectionStatus.Unknown;

        /// <summary>
        /// A byte range of an object; both ends are included.
        /// </summary>
        public class Range
        {
            public long Start { get; set; }
            public long End { get; set; }
        }

        private class Upload
        {
            public string UploadId { get; set; }
            public List<PartETag> Parts { get; } = new List<PartETag>();
        }

        /// <summary>
        /// encryptionCertificate decrypts the stored S3 secret, which is protected with the
        /// machine key as well when protectWithMachineKey is set.
        /// </summary>
        public S3FileAdapter(X509Certificate2 encryptionCertificate, bool protectWithMachineKey, string bucketName)
        {
            _encryptionCertificate = encryptionCertificate;
            _protectWithMachineKey = protectWithMachineKey;
            _bucketName = bucketName;
        }

        private AmazonS3Client CreateClient()
        {
            var client = new PlatformDataAdatper(ConnectionString).CreateAmazonS3Client(ClassTrace, _encryptionCertificate, _protectWithMachineKey);
            if (client == null)
            {
                throw new InvalidOperationException("The S3 storage is not configured.");
            }
            return client;
        }

        private static string Key(Guid fileDataId)
        {
            return fileDataId.ToString();
        }

        /// <summary>
        /// Creates the bucket when it does not exist; NotConfigured without an S3 configuration,
        /// Failed when the storage cannot be reached.
        /// </summary>
        public S3ConnectionStatus EnsureBucket()
        {
            var client = new PlatformDataAdatper(ConnectionString).CreateAmazonS3Client(ClassTrace, _encryptionCertificate, _protectWithMachineKey);
            if (client == null)
            {
                return _connectionStatus = S3ConnectionStatus.NotConfigured;
            }

            try
            {
                using (client)
                {
                    if (!AmazonS3Util.DoesS3BucketExistV2Async(client, _bucketName).Result)
                    {
                        client.PutBucketAsync(new PutBucketRequest { BucketName = _bucketName }).Wait();
                    }
                }
                _connectionStatus = S3ConnectionStatus.Connected;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(nameof(EnsureBucket), "Bucket {0} not available: {1}", _bucketName, ex.GetBaseException().Message);
                _connectionStatus = S3ConnectionStatus.Failed;
            }
            return _connectionStatus;
        }

        /// <summary>
        /// The status of the last bucket check; checks again when asked to or when there was none.
        /// </summary>
        public S3ConnectionStatus GetS3ConnectionStatus(bool refresh)
        {
            return refresh || _connectionStatus == S3ConnectionStatus.Unknown ? EnsureBucket() : _connectionStatus;
        }

        /// <summary>
        /// The object's data, or the given range of it.
        /// </summary>
        public async Task<byte[]> GetFileData(Guid fileDataId, Range range)
        {
            using (var client = CreateClient())
            {
                var request = new GetObjectRequest { BucketName = _bucketName, Key = Key(fileDataId) };
                if (range != null)
                {
                    request.ByteRange = new ByteRange(range.Start, range.End);
                }

                using (var response = await client.GetObjectAsync(request).ConfigureAwait(false))
                using (var data = new MemoryStream())
                {
                    await response.ResponseStream.CopyToAsync(data).ConfigureAwait(false);
                    return data.ToArray();
                }
            }
        }

        public async Task<bool> CopyFile(Guid sourceFileDataId, Guid targetFileDataId)
        {
            using (var client = CreateClient())
            {
                var response = await client.CopyObjectAsync(new CopyObjectRequest
                {
                    SourceBucket = _bucketName,
                    SourceKey = Key(sourceFileDataId),
                    DestinationBucket = _bucketName,
                    DestinationKey = Key(targetFileDataId)
                }).ConfigureAwait(false);
                return response.HttpStatusCode.IsSuccessStatusCode();
            }
        }

        public async Task<bool> DeleteFile(Guid fileDataId)
        {
            using (var client = CreateClient())
            {
                var response = await client.DeleteObjectAsync(_bucketName, Key(fileDataId)).ConfigureAwait(false);
                return response.HttpStatusCode.IsSuccessStatusCode();
            }
        }

        /// <summary>
        /// The ids of all objects of the bucket; objects whose name is no id are left out.
        /// </summary>
        public List<Guid> GetAllFileDataIds()
        {
            var ids = new List<Guid>();
            using (var client = CreateClient())
            {
                var request = new ListObjectsV2Request { BucketName = _bucketName };
                ListObjectsV2Response response;
                do
                {
                    response = client.ListObjectsV2Async(request).Result;
                    foreach (var s3Object in response.S3Objects)
                    {
                        if (Guid.TryParse(s3Object.Key, out Guid id))
                        {
                            ids.Add(id);
                        }
                    }
                    request.ContinuationToken = response.NextContinuationToken;
                }
                while (response.IsTruncated);
            }
            return ids;
        }

        public async Task<long> GetFileSize(Guid fileDataId)
        {
            using (var client = CreateClient())
            {
                var metadata = await client.GetObjectMetadataAsync(_bucketName, Key(fileDataId)).ConfigureAwait(false);
                return metadata.ContentLength;
            }
        }

        /// <summary>
        /// False when the bucket has no such object, null when the storage could not tell.
        /// </summary>
        public async Task<bool?> FileExists(Guid fileDataId)
        {
            try
            {
                await GetFileSize(fileDataId).ConfigureAwait(false);
                return true;
            }
            catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                return false;
            }
            catch (AmazonS3Exception ex)
            {
                ClassTrace.TraceError(nameof(FileExists), "{0}: {1}", fileDataId, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Stores a whole object at once.
        /// </summary>
        public async Task UploadFileData(Guid fileDataId, byte[] data)
        {
            using (var client = CreateClient())
            using (var stream = new MemoryStream(data))
            {
                await client.PutObjectAsync(new PutObjectRequest { BucketName = _bucketName, Key = Key(fileDataId), InputStream = stream })
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Starts a multipart upload; the parts follow with UploadChunk.
        /// </summary>
        public async Task StartUpload(Guid fileDataId)
        {
            using (var client = CreateClient())
            {
                var response = await client.InitiateMultipartUploadAsync(_bucketName, Key(fileDataId)).ConfigureAwait(false);
                _uploads[fileDataId] = new Upload { UploadId = response.UploadId };
            }
        }

        /// <summary>
        /// Adds part partNumber (from 1) to a started upload; the last part completes it.
        /// </summary>
        public async Task UploadChunk(Guid fileDataId, int partNumber, byte[] data, bool completed)
        {
            if (!_uploads.TryGetValue(fileDataId, out Upload upload))
            {
                throw new InvalidOperationException(string.Format("No upload of {0} was started.", fileDataId));
            }

            using (var client = CreateClient())
            using (var stream = new MemoryStream(data))
            {
                var response = await client.UploadPartAsync(new UploadPartRequest
                {
                    BucketName = _bucketName,
                    Key = Key(fileDataId),
                    UploadId = upload.UploadId,
                    PartNumber = partNumber,
                    PartSize = data.Length,
                    InputStream = stream
                }).ConfigureAwait(false);

                lock (upload.Parts)
                {
                    upload.Parts.Add(new PartETag(partNumber, response.ETag));
                }
            }

            if (completed)
            {
                await EndUpload(fileDataId).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Joins the uploaded parts into the object.
        /// </summary>
        public async Task EndUpload(Guid fileDataId)
        {
            if (!_uploads.TryRemove(fileDataId, out Upload upload))
            {
                throw new InvalidOperationException(string.Format("No upload of {0} was started.", fileDataId));
            }

            using (var client = CreateClient())
            {
                var request = new CompleteMultipartUploadRequest { BucketName = _bucketName, Key = Key(fileDataId), UploadId = upload.UploadId };
                request.AddPartETags(upload.Parts);
                await client.CompleteMultipartUploadAsync(request).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Drops a started upload and the parts stored for it.
        /// </summary>
        public async Task CancelUpload(Guid fileDataId)
        {
            if (!_uploads.TryRemove(fileDataId, out Upload upload))
            {
                return;
            }

            using (var client = CreateClient())
            {
                await client.AbortMultipartUploadAsync(_bucketName, Key(fileDataId), upload.UploadId).ConfigureAwait(false);
            }
        }
    }
}
