using System.IO;
using TraceTool.Classes;
using Xunit;

namespace TraceTool.Tests
{
    [Collection("TraceTool settings")]
    public class AutoCleanUpTests
    {
        /// <summary>
        /// Compression keeps the newest file of each category and the clean-up counts archives per
        /// category, so the names must group as the product writes them.
        /// </summary>
        [Theory]
        [InlineData("IpPbxSrv-20240101-120000.log", "ippbxsrv.log")]
        [InlineData("IpPbxSrv_x-20240101-120000.log.zip", "ippbxsrv.log")]
        [InlineData("IpPbxSrv_1234_20240101.dmp", "ippbxsrv.dmp")]
        [InlineData("call-17.wav.zip", "AudioTraces")]
        [InlineData("phone-mac.cfg", "phone-mac.cfg")]
        [InlineData("phone-common.cfg", "phone-common.cfg")]
        public void GetFileCategoryName_GroupsTraceFiles(string fileName, string category)
        {
            Assert.Equal(category, new AutoCleanUp().GetFileCategoryName(new FileInfo(fileName)));
        }
    }
}
