/*
 * Maps provisioning model types to configuration info types.
 */
using System.Xml.Serialization;
using IpPbx.LORVENIA.Provisioning;
using IpPbx.LORVENIA.Provisioning.Model;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;

namespace RenviLix.Server.SystemPhones
{
    public static class ProvisioningExtensions
    {
        /// <summary>
        /// Copies the regular expression and four capture positions field by field. A null argument
        /// throws NullReferenceException on its first property read.
        /// </summary>
        public static SipUserAgentRegExpressionInfo ToInfo(this SipUserAgentRegExpression regExp)
        {
            return new SipUserAgentRegExpressionInfo
            {
                RegularExpression = regExp.RegularExpression,
                FirmwareVersionPosition = regExp.FirmwareVersionPosition,
                ProductNamePosition = regExp.ProductNamePosition,
                ProductVersionPosition = regExp.ProductVersionPosition,
                VendorPosition = regExp.VendorPosition,
            };
        }
    }
}
