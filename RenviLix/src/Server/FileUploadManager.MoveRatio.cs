using System.Collections.Generic;
using IpPbx.Configuration.Controller.FileAdapter;
using IpPbx.Configuration.Model.Info;
using SWConfigDataLib.Datamanager;
using RenviLix.Server.S3ObjectSorage;

namespace RenviLix.Server
{
    public partial class FileUploadManager
    {
        /// <summary>
        /// How many files the housekeeping may move between storage locations per interval: the
        /// PowerCloud ratio on a PowerCloud server, the on-premises ratio otherwise (global
        /// configuration CDS/FileDataLocation).
        /// </summary>
        private static FileDataLocationMoveRatio GetFileDataLocationMoveRatio()
        {
            S3FileDataManager.GetBucketName(out ServerType serverType);
            var configuration = new IpPbx.Configuration.Controller.Adapter.FileDataAdapter()
                .GetFileDataLocationConfiguration(S3FileDataManager.GetDefaultCategoriesText(new List<string>()), out _);
            return serverType == ServerType.PowerCloud ? configuration.LocationMoveRatioPowerCloud : configuration.LocationMoveRatioOnPremises;
        }
    }
}
