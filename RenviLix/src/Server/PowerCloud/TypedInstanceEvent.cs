using System;
using IpPbx.Web.Model.Events;

namespace RenviLix.Server.PowerCloud
{
    /// <summary>
    /// An InstanceEvent of the cloud platform with its type and name parsed (case-insensitive) into
    /// <see cref="EventType"/> and <see cref="EventName"/>; the data stays text.
    /// </summary>
    public class TypedInstanceEvent
    {
        public EventType EventType { get; private set; }
        public EventName Name { get; private set; }
        public string Data { get; private set; }

        /// <summary>Null when the type or the name is not one this service knows.</summary>
        public static TypedInstanceEvent GetEvent(InstanceEvent instanceEvent)
        {
            if (instanceEvent == null
                || !Enum.TryParse(instanceEvent.Type, true, out EventType type) || !Enum.IsDefined(typeof(EventType), type)
                || !Enum.TryParse(instanceEvent.Event, true, out EventName name) || !Enum.IsDefined(typeof(EventName), name))
            {
                return null;
            }
            return new TypedInstanceEvent { EventType = type, Name = name, Data = instanceEvent.Data };
        }
    }
}
