namespace RenviLix.WCFFaxSrvCDSFacade {
    [System.Diagnostics.DebuggerStepThrough]
    [System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public class SWSCDSFacadeClient : System.ServiceModel.ClientBase<ISWSCDSFacade>, ISWSCDSFacade {
        
        public SWSCDSFacadeClient() {
        }
        
        public SWSCDSFacadeClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public SWSCDSFacadeClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public SWSCDSFacadeClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public SWSCDSFacadeClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public void Ping() {
            base.Channel.Ping();
        }
        
        public void TestConnection(SWConfigDataSharedLib.Security.IpPbxFaxSoapHeader IpPbxFaxHeader) {
            base.Channel.TestConnection(IpPbxFaxHeader);
        }
        
        public string GetServerInfo(out uint dwType, out string strVersion, out uint dwMajorVersion, out uint dwMinorVersion, out uint dwBuildNumber, SWConfigDataSharedLib.Security.IpPbxFaxSoapHeader IpPbxFaxHeader) {
            return base.Channel.GetServerInfo(out dwType, out strVersion, out dwMajorVersion, out dwMinorVersion, out dwBuildNumber, IpPbxFaxHeader);
        }
        
        public void ControlFaxJob(SWConfigDataSharedLib.Security.IpPbxFaxSoapHeader IpPbxFaxHeader, int dwJobID, uint dwAction, string strReason) {
            base.Channel.ControlFaxJob(IpPbxFaxHeader, dwJobID, dwAction, strReason);
        }
        
        public void ControlFaxChannel(SWConfigDataSharedLib.Security.IpPbxFaxSoapHeader IpPbxFaxHeader, int dwChannelID, uint dwAction, string strReason) {
            base.Channel.ControlFaxChannel(IpPbxFaxHeader, dwChannelID, dwAction, strReason);
        }
        
        public string GetServerStatusString(SWConfigDataSharedLib.Security.IpPbxFaxSoapHeader IpPbxFaxHeader) {
            return base.Channel.GetServerStatusString(IpPbxFaxHeader);
        }
        
        public void SettingChangeNotification(SWConfigDataSharedLib.Security.IpPbxFaxSoapHeader IpPbxFaxHeader, int dwItemID, uint dwSettingId) {
            base.Channel.SettingChangeNotification(IpPbxFaxHeader, dwItemID, dwSettingId);
        }
    }
}
