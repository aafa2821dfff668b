/*
 * Builds an XML call journal from PBX call records. CallLogs is the root element and holds three
 * lists of CallLogsEntry elements: placed, received and missed. Each Add method turns one Call
 * into one entry in its list. For placed calls the entry shows the called party and tags the
 * caller's number as the user. For received and missed calls it is the other way round. The
 * constructor creates the lists, so the Add methods can be used on a new instance right away.
 */
namespace IpPbx.LORVENIA.Provisioning.Yealink
{
    using System;
    using System.Collections.Generic;
    using System.Xml.Serialization;

    using IpPbx.LORVENIA.Provisioning.Model;

    [Serializable]
    [XmlRoot(ElementName = "callLogsEntry")]
    public class CallLogsEntry
    {
        [XmlElement(ElementName = "phoneNumber")]
        public string PhoneNumber { get; set; }

        [XmlElement(ElementName = "name")]
        public string Name { get; set; }

        [XmlElement(ElementName = "time")]
        public DateTime Time { get; set; }

        [XmlElement(ElementName = "callLogId")]
        public string CallLogId { get; set; }

        [XmlElement(ElementName = "userId")]
        public string UserId { get; set; }
    }

    [Serializable]
    [XmlRoot("CallLogs", Namespace = "http://pbxvendor.example")]
    public class CallLogs
    {
        public CallLogs()
        {
            // All three lists start empty rather than null, so the Add methods never meet a null
            // list.
            this.Placed = new List<CallLogsEntry>();
            this.Received = new List<CallLogsEntry>();
            this.Missed = new List<CallLogsEntry>();
        }

        [XmlArray("placed")]
        [XmlArrayItem(typeof(CallLogsEntry), ElementName = "callLogsEntry")]
        public List<CallLogsEntry> Placed { get; set; }

        [XmlArray("received")]
        [XmlArrayItem(typeof(CallLogsEntry), ElementName = "callLogsEntry")]
        public List<CallLogsEntry> Received { get; set; }

        [XmlArray("missed")]
        [XmlArrayItem(typeof(CallLogsEntry), ElementName = "callLogsEntry")]
        public List<CallLogsEntry> Missed { get; set; }

        /// <summary>
        /// Adds the placed.
        /// </summary>
        /// <param name="placedCall">The placed call.</param>
        public void AddPlaced(Call placedCall)
        {
            // The user placed this call, so the entry shows the called party. UserId holds the
            // calling number after the prefix: CallingNumber 201 gives "x-ippbx-ext=201".
            this.Placed.Add(
            new CallLogsEntry
            {
                PhoneNumber = placedCall.CalledNumber,
                Name = placedCall.CalledName,
                Time = placedCall.StartTime,
                CallLogId = placedCall.CallId.ToString(),
                UserId = "x-ippbx-ext=" + placedCall.CallingNumber
            });
        }

        /// <summary>
        /// Adds the recevied.
        /// </summary>
        /// <param name="receivedCall">The received call.</param>
        public void AddRecevied(Call receivedCall)
        {
            // On a received call the remote party is the caller, so PhoneNumber and Name come from
            // the calling side and UserId from the called number.
            this.Received.Add(
                new CallLogsEntry
                    {
                        PhoneNumber = receivedCall.CallingNumber,
                        Name = receivedCall.CallingName,
                        Time = receivedCall.StartTime,
                        CallLogId = receivedCall.CallId.ToString(),
                        UserId = "x-ippbx-ext=" + receivedCall.CalledNumber
                    });
        }

        /// <summary>
        /// Adds the missed.
        /// </summary>
        /// <param name="missedCall">The missed call.</param>
        public void AddMissed(Call missedCall)
        {
            // Same mapping as for received calls; only the target list differs.
            this.Missed.Add(
                new CallLogsEntry
                    {
                        PhoneNumber = missedCall.CallingNumber,
                        Name = missedCall.CallingName,
                        Time = missedCall.StartTime,
                        CallLogId = missedCall.CallId.ToString(),
                        UserId = "x-ippbx-ext=" + missedCall.CalledNumber
                    });
        }
    }
}
