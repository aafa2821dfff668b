using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Security;
using System;
using System.CodeDom.Compiler;
using System.ServiceModel;

namespace RenviLix.WCFFaxSrvCDSFacade
{
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [ServiceContract(ConfigurationName = "WCFFaxSrvCDSFacade.ISWSCDSFacade")]
    public interface ISWSCDSFacade
    {
        [OperationContract(Action = "http://tempuri.org/ISWSCDSFacade/Ping", ReplyAction = "http://tempuri.org/ISWSCDSFacade/PingResponse")]
        void Ping();

        [OperationContract(Action = "http://tempuri.org/ISWSCDSFacade/TestConnection", ReplyAction = "http://tempuri.org/ISWSCDSFacade/TestConnectionResponse")]
        [FaultContract(typeof(TException), Action = "http://tempuri.org/ISWSCDSFacade/TestConnectionTExceptionFault", Name = "TException", Namespace = "http://schemas.datacontract.org/2004/07/SWConfigDataSharedLib.Exceptions")]
        void TestConnection(IpPbxFaxSoapHeader IpPbxFaxHeader);

        [OperationContract(Action = "http://tempuri.org/ISWSCDSFacade/GetServerInfo", ReplyAction = "http://tempuri.org/ISWSCDSFacade/GetServerInfoResponse")]
        [FaultContract(typeof(TException), Action = "http://tempuri.org/ISWSCDSFacade/GetServerInfoTExceptionFault", Name = "TException", Namespace = "http://schemas.datacontract.org/2004/07/SWConfigDataSharedLib.Exceptions")]
        [return: MessageParameter(Name = "strHost")]
        string GetServerInfo(out uint dwType, out string strVersion, out uint dwMajorVersion, out uint dwMinorVersion, out uint dwBuildNumber, IpPbxFaxSoapHeader IpPbxFaxHeader);

        [OperationContract(Action = "http://tempuri.org/ISWSCDSFacade/ControlFaxJob", ReplyAction = "http://tempuri.org/ISWSCDSFacade/ControlFaxJobResponse")]
        [FaultContract(typeof(TException), Action = "http://tempuri.org/ISWSCDSFacade/ControlFaxJobTExceptionFault", Name = "TException", Namespace = "http://schemas.datacontract.org/2004/07/SWConfigDataSharedLib.Exceptions")]
        void ControlFaxJob(IpPbxFaxSoapHeader IpPbxFaxHeader, int dwJobID, uint dwAction, string strReason);

        [OperationContract(Action = "http://tempuri.org/ISWSCDSFacade/ControlFaxChannel", ReplyAction = "http://tempuri.org/ISWSCDSFacade/ControlFaxChannelResponse")]
        [FaultContract(typeof(TException), Action = "http://tempuri.org/ISWSCDSFacade/ControlFaxChannelTExceptionFault", Name = "TException", Namespace = "http://schemas.datacontract.org/2004/07/SWConfigDataSharedLib.Exceptions")]
        void ControlFaxChannel(IpPbxFaxSoapHeader IpPbxFaxHeader, int dwChannelID, uint dwAction, string strReason);

        [OperationContract(Action = "http://tempuri.org/ISWSCDSFacade/GetServerStatusString", ReplyAction = "http://tempuri.org/ISWSCDSFacade/GetServerStatusStringResponse")]
        [FaultContract(typeof(TException), Action = "http://tempuri.org/ISWSCDSFacade/GetServerStatusStringTExceptionFault", Name = "TException", Namespace = "http://schemas.datacontract.org/2004/07/SWConfigDataSharedLib.Exceptions")]
        [return: MessageParameter(Name = "strServerStatusString")]
        string GetServerStatusString(IpPbxFaxSoapHeader IpPbxFaxHeader);

        [OperationContract(Action = "http://tempuri.org/ISWSCDSFacade/SettingChangeNotification", ReplyAction = "http://tempuri.org/ISWSCDSFacade/SettingChangeNotificationResponse")]
        [FaultContract(typeof(TException), Action = "http://tempuri.org/ISWSCDSFacade/SettingChangeNotificationTExceptionFault", Name = "TException", Namespace = "http://schemas.datacontract.org/2004/07/SWConfigDataSharedLib.Exceptions")]
        void SettingChangeNotification(IpPbxFaxSoapHeader IpPbxFaxHeader, int dwItemID, UInt32 dwSettingId);
    }
}
