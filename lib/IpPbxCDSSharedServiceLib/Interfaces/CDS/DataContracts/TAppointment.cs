using System;
using System.Runtime.Serialization;

namespace IpPbxCDSSharedServiceLib.Interfaces.CDS.DataContracts
{
    /// <summary>
    /// How a calendar entry shows its owner, in ascending strength: an entry counts when it is
    /// Tentative or stronger, and the strongest ongoing one wins. The names match the calendar
    /// service's free/busy names.
    /// </summary>
    public enum ShowAs
    {
        Unknown = -1,
        Free = 0,
        Tentative = 1,
        Busy = 2,
        OOF = 3,
        WorkingElsewhere = 4,
    }

    /// <summary>Sensitivity of a calendar entry; only Normal entries show their subject.</summary>
    public enum Sensitivity
    {
        Normal = 0,
        Personal = 1,
        Private = 2,
        Confidential = 3,
    }

    /// <summary>A calendar entry of a user. Two entries are equal when all their fields are equal.</summary>
    [DataContract]
    public class TAppointment
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public string Header { get; set; }
        [DataMember] public DateTimeOffset StartTime { get; set; }
        [DataMember] public DateTimeOffset EndTime { get; set; }
        [DataMember] public ShowAs ShowAs { get; set; }
        [DataMember] public Sensitivity Sensitivity { get; set; }

        public override bool Equals(object obj)
        {
            return obj is TAppointment other && other.Id == Id && other.Header == Header && other.StartTime == StartTime
                && other.EndTime == EndTime && other.ShowAs == ShowAs && other.Sensitivity == Sensitivity;
        }

        public override int GetHashCode()
        {
            return Id;
        }

        public override string ToString()
        {
            return string.Format("{0}: {1} - {2}, {3}, {4}, '{5}'", Id, StartTime, EndTime, ShowAs, Sensitivity, Header);
        }
    }
}
