using System;
using IpPbxCDSSharedServiceLib.PresMgr.DataContracts;

namespace IpPbxPresMgr.WCFPresenceSyncFacade {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="WCFPresenceSyncFacade.IWCFPresenceSyncFacade")]
    public interface IWCFPresenceSyncFacade {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWCFPresenceSyncFacade/IntersiteSyncMessage", ReplyAction="http://tempuri.org/IWCFPresenceSyncFacade/IntersiteSyncMessageResponse")]
        void IntersiteSyncMessage(string sTrunkName, string sSyncMessage);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWCFPresenceSyncFacade/IntersiteUserStatus", ReplyAction="http://tempuri.org/IWCFPresenceSyncFacade/IntersiteUserStatusResponse")]
        void IntersiteUserStatus(System.Guid[] SiteHistory, string sTrunkName, TUserStatus[] aUserStatus);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWCFPresenceSyncFacade/GetPresMgrVersion", ReplyAction="http://tempuri.org/IWCFPresenceSyncFacade/GetPresMgrVersionResponse")]
        [return: System.ServiceModel.MessageParameterAttribute(Name="cAssemblyVersion")]
        System.Version GetPresMgrVersion(out System.Version cFileVersion);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWCFPresenceSyncFacade/IntersiteUserStatus2", ReplyAction="http://tempuri.org/IWCFPresenceSyncFacade/IntersiteUserStatus2Response")]
        void IntersiteUserStatus2(System.Guid[] SiteHistory, string sTrunkName, TRichUserStatus[] aUserStatus);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWCFPresenceSyncFacade/IntersiteAvatarBitmaps", ReplyAction="http://tempuri.org/IWCFPresenceSyncFacade/IntersiteAvatarBitmapsResponse")]
        void IntersiteAvatarBitmaps(System.Guid[] SiteHistory, string sTrunkName, TAvatarBitmap[] bitmaps);
    }
}
