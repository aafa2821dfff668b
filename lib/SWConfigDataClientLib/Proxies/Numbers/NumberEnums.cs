using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace SWConfigDataClientLib.Proxies.Numbers
{
    /// <summary>Client side of the store's internal number facade (IInternalNumberEnum).</summary>
    [ServiceContract(Name = "IInternalNumberEnum", Namespace = "http://tempuri.org/")]
    public interface IInternalNumberEnum
    {
        [OperationContract]
        void addInternalNumberEntry(ref InternalNumberEntry tEntry);
    }

    /// <summary>Client side of the store's public number facade (IPublicNumberEnum).</summary>
    [ServiceContract(Name = "IPublicNumberEnum", Namespace = "http://tempuri.org/")]
    public interface IPublicNumberEnum
    {
        [OperationContract]
        void addPublicNumberEntry(ref PublicNumberEntry tEntry);
    }

    /// <summary>Proxy of the internal number facade.</summary>
    public class InternalNumberEnum : ClientBase<IInternalNumberEnum>
    {
        public InternalNumberEnum(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        /// <summary>Stores the number and returns it with the ID the store assigned.</summary>
        public InternalNumberEntry Add(InternalNumberEntry entry)
        {
            Channel.addInternalNumberEntry(ref entry);
            return entry;
        }
    }

    /// <summary>Proxy of the public number facade.</summary>
    public class PublicNumberEnum : ClientBase<IPublicNumberEnum>
    {
        public PublicNumberEnum(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        public PublicNumberEntry Add(PublicNumberEntry entry)
        {
            Channel.addPublicNumberEntry(ref entry);
            return entry;
        }
    }

    /// <summary>An internal number of a user (a row of the InternalNumbers table; its group stays null).</summary>
    [DataContract(Name = "TInternalNumberEnum.TInternalNumberEntry", Namespace = "http://schemas.datacontract.org/2004/07/RenviLix.Transport.InternalNumbers")]
    public class InternalNumberEntry
    {
        [DataMember(Name = "m_InternalNumberID")] public int InternalNumberID = -1;
        [DataMember(Name = "m_Number")] public string Number;
        [DataMember(Name = "m_UserID")] public int UserID;
        [DataMember(Name = "m_IsFaxNumber")] public bool IsFaxNumber;
        [DataMember(Name = "m_GroupID_Is_Null")] private bool groupIdIsNull = true;
    }

    /// <summary>A public number, routed to an internal number (a row of the PublicNumbers table).</summary>
    [DataContract(Name = "TPublicNumberEnum.TPublicNumberEntry", Namespace = "http://schemas.datacontract.org/2004/07/RenviLix.Transport.PublicNumbers")]
    public class PublicNumberEntry
    {
        [DataMember(Name = "m_PublicNumberID")] public int PublicNumberID = -1;
        [DataMember(Name = "m_InternalNumberID")] public int InternalNumberID;
        [DataMember(Name = "m_Number")] public string Number;
    }
}
