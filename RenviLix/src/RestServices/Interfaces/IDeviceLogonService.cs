namespace RenviLix.RestServices.Interfaces
{
    using System.ComponentModel;
    using System.ServiceModel;
    using System.ServiceModel.Web;

    /// <summary>
    /// Hot-desking logon of a desk phone (ippbx/client/v1.0/device/logon) by the authenticated user.
    /// </summary>
    [ServiceContract(Name = "IDeviceLogonService")]
    public interface IDeviceLogonService
    {
        [OperationContract]
        [WebInvoke(UriTemplate = "{deviceId}", Method = "POST")]
        [Description("Logs the calling user on at the device.")]
        void Logon(string deviceId);
    }
}
