using System;
using System.Diagnostics;
using IpPbxCDSSharedServiceLib.CDS.DataContracts;
using IpPbxCDSSharedServiceLib.PresMgr.DataContracts;

namespace IpPbxPresMgr.WCFPresMgrFacade {
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("svcutil", "11.0.60315.1")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.datacontract.org/2004/07/System")]
    public partial class Version : object, System.ComponentModel.INotifyPropertyChanged {
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int _BuildField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int _MajorField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int _MinorField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int _RevisionField;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int _Build {
            get {
                return this._BuildField;
            }
            set {
                if ((this._BuildField.Equals(value) != true)) {
                    this._BuildField = value;
                    this.RaisePropertyChanged("_Build");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int _Major {
            get {
                return this._MajorField;
            }
            set {
                if ((this._MajorField.Equals(value) != true)) {
                    this._MajorField = value;
                    this.RaisePropertyChanged("_Major");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int _Minor {
            get {
                return this._MinorField;
            }
            set {
                if ((this._MinorField.Equals(value) != true)) {
                    this._MinorField = value;
                    this.RaisePropertyChanged("_Minor");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int _Revision {
            get {
                return this._RevisionField;
            }
            set {
                if ((this._RevisionField.Equals(value) != true)) {
                    this._RevisionField = value;
                    this.RaisePropertyChanged("_Revision");
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="WCFPresMgrFacade.IWCFPresenceManagerFacade")]
    public interface IWCFPresenceManagerFacade {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWCFPresenceManagerFacade/ReadConfiguration", ReplyAction="http://tempuri.org/IWCFPresenceManagerFacade/ReadConfigurationResponse")]
        TPresenceConfiguration ReadConfiguration();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWCFPresenceManagerFacade/SetMultiplePhonebookStatus", ReplyAction="http://tempuri.org/IWCFPresenceManagerFacade/SetMultiplePhonebookStatusResponse")]
        void SetMultiplePhonebookStatus(IpPbxCDSSharedServiceLib.CDS.UserPhonebookStatus[] aUserStatusList, IpPbxCDSSharedServiceLib.CDS.UserPhonebookRichStatus[] aRichUserStatusList);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWCFPresenceManagerFacade/GetVersion", ReplyAction="http://tempuri.org/IWCFPresenceManagerFacade/GetVersionResponse")]
        Version GetVersion();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWCFPresenceManagerFacade/ReceiveSyncMessage", ReplyAction="http://tempuri.org/IWCFPresenceManagerFacade/ReceiveSyncMessageResponse")]
        void ReceiveSyncMessage(int iPortID, string SyncMessage, string CallbackAddress);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWCFPresenceManagerFacade/UpdateCallbackAddress", ReplyAction="http://tempuri.org/IWCFPresenceManagerFacade/UpdateCallbackAddressResponse")]
        void UpdateCallbackAddress(int portId, string callbackAddress);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWCFPresenceManagerFacade/SetIpPbxSrvRunningState", ReplyAction="http://tempuri.org/IWCFPresenceManagerFacade/SetIpPbxSrvRunningStateResponse")]
        void SetIpPbxSrvRunningState(bool bIsRunning);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWCFPresenceManagerFacade/OnActivate", ReplyAction="http://tempuri.org/IWCFPresenceManagerFacade/OnActivateResponse")]
        void OnActivate(bool bIsMaster);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWCFPresenceManagerFacade/OnDeactivate", ReplyAction="http://tempuri.org/IWCFPresenceManagerFacade/OnDeactivateResponse")]
        void OnDeactivate();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWCFPresenceManagerFacade/UpdateActiveCallList", ReplyAction="http://tempuri.org/IWCFPresenceManagerFacade/UpdateActiveCallListResponse")]
        void UpdateActiveCallList(TActiveCall[] aNewActiveCalls, int[] aRemovedActiveCalls);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWCFPresenceManagerFacade/AddUserDevice", ReplyAction="http://tempuri.org/IWCFPresenceManagerFacade/AddUserDeviceResponse")]
        void AddUserDevice(string sSessionID, TUserDevice tUserDevice);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWCFPresenceManagerFacade/RemoveUserDevice", ReplyAction="http://tempuri.org/IWCFPresenceManagerFacade/RemoveUserDeviceResponse")]
        void RemoveUserDevice(int iUserID, string sIpAddress, string sSessionID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWCFPresenceManagerFacade/AddTrunkDevice", ReplyAction="http://tempuri.org/IWCFPresenceManagerFacade/AddTrunkDeviceResponse")]
        void AddTrunkDevice(string sSessionID, TTrunkDevice tTrunkDevice);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWCFPresenceManagerFacade/RemoveTrunkDevice", ReplyAction="http://tempuri.org/IWCFPresenceManagerFacade/RemoveTrunkDeviceResponse")]
        void RemoveTrunkDevice(int iTrunkID, string sIpAddress, string sSessionID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWCFPresenceManagerFacade/AnnounceUserPresenceDataChange", ReplyAction="http://tempuri.org/IWCFPresenceManagerFacade/AnnounceUserPresenceDataChangeResponse")]
        void AnnounceUserPresenceDataChange(int iUserId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWCFPresenceManagerFacade/Ping", ReplyAction="http://tempuri.org/IWCFPresenceManagerFacade/PingResponse")]
        void Ping();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWCFPresenceManagerFacade/ResetDeviceLists", ReplyAction="http://tempuri.org/IWCFPresenceManagerFacade/ResetDeviceListsResponse")]
        void ResetDeviceLists();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWCFPresenceManagerFacade/ReceiveAvatarBitmapsMessage", ReplyAction="http://tempuri.org/IWCFPresenceManagerFacade/ReceiveAvatarBitmapsMessageResponse")]
        void ReceiveAvatarBitmapsMessage(int iPortID, TAvatarBitmap[] bitmaps);
    }
}
