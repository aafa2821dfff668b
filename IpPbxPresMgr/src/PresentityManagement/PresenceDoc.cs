/*
 * Builds a PIDF presence document for one user and turns it into XML text. Create fills the entity
 * and a single open tuple, and Serialize writes the object through XmlSerializer, so the field
 * attributes decide the element and attribute names. For example, Create("1", 2, "bob") gives
 * entity "pres:bob@1" and one tuple with id "2" and basic "open".
 */
using System.IO;
using System.Xml.Serialization;

namespace IpPbxPresMgr.PresentityManagement
{
    /// <summary>
    /// A PIDF presence document (RFC 3863) naming a presentity: entity "pres:{name}@{site}" with
    /// one tuple, the user, that is open.
    /// </summary>
    [XmlRoot("presence", Namespace = PidfNamespace)]
    public class PresenceDoc
    {
        /// <summary>
        /// Used by the XmlRoot attribute, so the root element "presence" is written in this
        /// namespace.
        /// </summary>
        public const string PidfNamespace = "urn:ietf:params:xml:ns:pidf";

        [XmlAttribute("entity")]
        public string Entity;

        [XmlElement("tuple")]
        public Tuple[] Tuples;

        public class Tuple
        {
            [XmlAttribute("id")]
            public string Id;

            [XmlElement("status")]
            public Status Status;
        }

        public class Status
        {
            [XmlElement("basic")]
            public string Basic;
        }

        /// <summary>
        /// sSiteID is placed into the entity as given, and the user id becomes the tuple id as
        /// decimal text.
        /// </summary>
        public static PresenceDoc Create(string sSiteID, int iUserID, string sName)
        {
            return new PresenceDoc
            {
                Entity = string.Format("pres:{0}@{1}", sName, sSiteID),
                Tuples = new[] { new Tuple { Id = iUserID.ToString(), Status = new Status { Basic = "open" } } }
            };
        }

        public string Serialize()
        {
            // The XML declaration that XmlSerializer writes names the StringWriter's encoding,
            // UTF-16, not UTF-8.
            using (StringWriter writer = new StringWriter())
            {
                // A new serializer is built on every call; nothing is kept between calls.
                new XmlSerializer(typeof(PresenceDoc)).Serialize(writer, this);
                return writer.ToString();
            }
        }
    }
}
