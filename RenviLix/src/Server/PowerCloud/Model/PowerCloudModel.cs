using System;
using System.Collections.Generic;
using IpPbx.Configuration.Controller.Model;

namespace RenviLix.Server.PowerCloud.Model
{
    /// <summary>
    /// The admin profiles the licence service publishes. Hash identifies the list; Changed is false
    /// when the caller already has the list with that hash (then AdminProfiles is empty).
    /// </summary>
    public class AdminProfileInfoList
    {
        public bool Changed { get; set; }
        public string Hash { get; set; }
        public List<AdminProfile> AdminProfiles { get; set; } = new List<AdminProfile>();
    }

    /// <summary>The SIP provider profiles the licence service publishes (same hash scheme).</summary>
    public class SipProviderProfileInfoList
    {
        public bool Changed { get; set; }
        public string Hash { get; set; }
        public List<ProviderProfile> ProviderProfiles { get; set; } = new List<ProviderProfile>();
    }

    /// <summary>The UC tenant a user (or "*@domain") belongs to.</summary>
    public class UcTenantInfo
    {
        public string AbsoluteUcPortalUrl { get; set; }
    }

    /// <summary>Outcome of uploading one phone file to the service (its own copy and the S3 copy).</summary>
    public class PhoneFileUploadResult
    {
        public bool CdsSucceeded { get; set; }
        public bool S3Succeeded { get; set; }
    }

    /// <summary>Outcome of uploading the provisioning files of a phone, by file name.</summary>
    public class PhoneFilesUploadResult
    {
        public Dictionary<string, PhoneFileUploadResult> FileResults { get; set; } = new Dictionary<string, PhoneFileUploadResult>();

        /// <summary>The redirect service (RPS) entry of the phone was written as well.</summary>
        public bool RpsOperationSucceded { get; set; }
    }

    /// <summary>A bearer token of the licence service and when it runs out (UTC).</summary>
    public class PowerCloudAccessToken
    {
        public string AccessToken { get; set; }
        public DateTime ExpiresOn { get; set; }
    }
}
