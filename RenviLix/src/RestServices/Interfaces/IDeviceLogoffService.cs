namespace RenviLix.RestServices.Interfaces
{
    using System.ComponentModel;
    using System.ServiceModel;
    using System.ServiceModel.Web;

    /// <summary>
    /// Hot-desking logoff of a desk phone (ippbx/client/v1.0/device/logoff), authenticated as the device.
    /// </summary>
    [ServiceContract(Name = "IDeviceLogoffService")]
    public interface IDeviceLogoffService
    {
        [OperationContract]
        [WebInvoke(UriTemplate = "{deviceId}", Method = "POST")]
        [Description("Logs the current user off the device.")]
        void Logoff(string deviceId);
    }
}
