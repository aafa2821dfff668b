/*
 * Declares the REST contract for service settings addressed by service name, host name and key.
 * Two PATCH routes, prefixed stringvalue or numericvalue, fix the value's kind, write a typed
 * value object and return the current value. A DELETE on the unprefixed path removes the setting.
 */
namespace RenviLix.RestServices.Interfaces
{
    using System;
    using System.ComponentModel;
    using System.ServiceModel;
    using System.ServiceModel.Web;

    using IpPbx.Web.Model;
    using IpPbx.Web.Model.Entities;

    using RenviLix.Server.ServiceSettings;

    [ServiceContract(Name = "IServiceSettingsService")]
    public interface IServiceSettingsService
    {
        /// <summary>
        /// All three identifiers are string path segments and the typed value object is the PATCH
        /// body. PATCH is accepted because WebInvoke takes any method name as a string.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "stringvalue/{serviceName}/{hostName}/{key}", ResponseFormat = WebMessageFormat.Json, Method = "PATCH")]
        [Description("Patches a text based service setting. If setting is new, the inital value will be set as current value. Returns the current value. Default value can be changed at any time. Current value can be chnaged via adin facade only.")]
        string PatchStringConfiguration(string serviceName, string hostName, string key, StringServiceConfigurationValue value);

        [OperationContract]
        [WebInvoke(UriTemplate = "numericvalue/{serviceName}/{hostName}/{key}", ResponseFormat = WebMessageFormat.Json, Method = "PATCH")]
        [Description("Patches a numeric based service setting. If setting is new, the inital value will be set as current value. Returns current value. Default value can be changed at any time. Current value can be chnaged via adin facade only.")]
        int PatchNumericConfiguration(string serviceName, string hostName, string key, NumericServiceConfigurationValue value);

        /// <summary>
        /// With no kind prefix, this template matches only three-segment paths, so it cannot
        /// collide with the four-segment PATCH routes above.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "{serviceName}/{hostName}/{key}", ResponseFormat = WebMessageFormat.Json, Method = "DELETE")]
        [Description("deletes a service setting.")]
        void DeleteConfiguration(string serviceName, string hostName, string key);
    }
}
