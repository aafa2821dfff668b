using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using IpPbx.Web.Model;
using RenviLix.Transport.FeatureProfiles;
using RenviLix.WebServices.Interfaces;
using SWConfigDataSharedLib.WCFUtils;

namespace VisualGroups.Web.Tests
{
    /// <summary>
    /// Creates the feature profiles that the pages look for ("VisualGroups Standard", "VisualGroups Enhanced",
    /// "Deactivated") through the data store's feature profile facade, as the administrator does. README's web page
    /// steps run it against the service on 9094.
    /// </summary>
    public static class FeatureProfiles
    {
        public static void Create(int tcpPort)
        {
            // No transaction flow: under Mono the flow channel factory leaves a transaction on the calling thread.
            BindingElementCollection elements = new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = int.MaxValue }.CreateBindingElements();
            elements.Remove<TransactionFlowBindingElement>();
            var binding = new CustomBinding(elements);
            ILogin login = new ChannelFactory<ILogin>(binding, $"net.tcp://127.0.0.1:{tcpPort}/ConfigDatastore/CLoginImpl").CreateChannel();
            string token = login.AcquireToken(new Credentials { UserName = "admin", Password = "admin" }).AccessToken;
            IFeatureProfileEnum profiles = new ChannelFactory<IFeatureProfileEnum>(binding, $"net.tcp://127.0.0.1:{tcpPort}/ConfigDatastore/CFeatureProfileEnumImpl").CreateChannel();
            using (new OperationContextScope((IContextChannel)profiles))
            {
                OperationContext.Current.OutgoingMessageHeaders.Add(MessageHeader.CreateHeader(SCustomHeader.HeaderName, SCustomHeader.HeaderNamespace, new SCustomHeaderData { AccessToken = token }));
                var created = new TFeatureProfileEnum { FeatureProfileDeletedEntries = new TFeatureProfileEnum.TFeatureProfileEntry[0] };
                created.FeatureProfileEntries = new[] { "VisualGroups Standard", "VisualGroups Enhanced", "Deactivated" }.Select(name => new TFeatureProfileEnum.TFeatureProfileEntry
                {
                    m_FeatureProfileID_Is_Null = true, m_Name = name, m_DisplayName = name, m_Description_Is_Null = true, m_GlobalId_Is_Null = true
                }).ToArray();
                profiles.updateEnum(ref created);
            }
        }
    }
}
