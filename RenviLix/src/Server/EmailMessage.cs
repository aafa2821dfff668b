/*
 * Defines the JSON form of an outgoing e-mail: a message with subject, body, sender, recipients,
 * extra headers and attachments, plus a system-message flag and a creation time. Each nested class
 * maps one JSON object through Newtonsoft property names. The three list properties are left out
 * of the output while they are empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Tracing;

namespace RenviLix.Server
{
    public class EmailMessage
    {
        [JsonProperty("issystemmessage")]
        public bool IsSystemMessage { get; set; }

        /// <summary>
        /// Defaults to the UTC time of construction and is written in RFC 1123 form by
        /// Rfc1123DateTimeConverter. That format labels the value GMT without converting it, so any
        /// value set here must already be UTC.
        /// </summary>
        [JsonProperty("creationDateTime")]
        [JsonConverter(typeof(Rfc1123DateTimeConverter))]
        public DateTime CreationDateTime { get; set; } = DateTime.UtcNow;
    
        [JsonProperty("message")]
        public MessageContent Message { get; set; } = new MessageContent();

        public class MessageContent
        {
            [JsonProperty("subject")]
            public string Subject { get; set; }
    
            [JsonProperty("body")]
            public Body Body { get; set; } = new Body();
    
            [JsonProperty("from")]
            public From From { get; set; } = new From();
    
            /// <summary>
            /// Newtonsoft calls ShouldSerialize&lt;Name&gt; before writing &lt;Name&gt;, so an
            /// empty ToRecipients list is left out of the JSON entirely; headers and attachments
            /// below follow the same pattern.
            /// </summary>
            public bool ShouldSerializeToRecipients() => ToRecipients?.Any() == true;
    
            /// <summary>
            /// Get-only and created up front: callers add recipients to the existing list, and on
            /// deserialization Newtonsoft fills this instance instead of replacing it.
            /// </summary>
            [JsonProperty("toRecipients")]
            public List<Recipient> ToRecipients { get; } = new List<Recipient>();
    
            public bool ShouldSerializeInternetMessageHeaders() => InternetMessageHeaders?.Any() == true;
    
            [JsonProperty("internetMessageHeaders")]
            public List<MessageHeader> InternetMessageHeaders { get; } = new List<MessageHeader>();

            public bool ShouldSerializeAttachments() => Attachments?.Any() == true;

            [JsonProperty("attachments")]
            public List<Attachment> Attachments { get; } = new List<Attachment>();
        }
    
        public class Body
        {
            [JsonProperty("contentType")]
            public EmailContentType ContentType { get; set; }
    
            [JsonProperty("content")]
            public string Content { get; set; }
        }
    
        public class From
        {
            public From() { }

            /// <summary>
            /// When both constructors exist, Newtonsoft uses the public parameterless one for
            /// deserialization and then sets EmailAddress through the property.
            /// </summary>
            public From(string address)
            {
                EmailAddress = new EmailAddress(address);
            }

            [JsonProperty("emailAddress")]
            public EmailAddress EmailAddress { get; set; }
        }
    
        public class EmailAddress
        {
            public EmailAddress() { }
    
            public EmailAddress(string address)
            {
                Address = address;
            }
    
            [JsonProperty("address")]
            public string Address { get; set; }
        }
    
        public class Recipient
        {
            public Recipient() { }

            public Recipient(string address)
            {
                EmailAddress = new EmailAddress(address);
            }

            [JsonProperty("emailAddress")]
            public EmailAddress EmailAddress { get; set; }
        }
    
        /// <summary>
        /// One extra header as a name/value pair; the header list is only serialized when it is not
        /// empty.
        /// </summary>
        public class MessageHeader
        {
            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("value")]
            public string Value { get; set; }
        }

        /// <summary>
        /// StringEnumConverter writes the EnumMember values, so content types appear as "Html" or
        /// "Text" rather than 0 or 1.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum EmailContentType
        {
            [EnumMember(Value = "Html")]
            Html,
            [EnumMember(Value = "Text")]
            Text
        }

        /// <summary>
        /// Content travels inline as base64 text in ContentBytes, so the JSON is about a third
        /// larger than the file itself.
        /// </summary>
        public class Attachment
        {
            /// <summary>
            /// fileAttachment in case of files, The default is #microsoft.graph.fileAttachment.
            /// </summary>
            [JsonProperty("@odata.type")]
            public string ODataType { get; set; }

            /// <summary>
            /// attachment's file name.
            /// Optional.
            /// </summary>
            [JsonProperty("name")]
            public string Name { get; set; }

            /// <summary>
            /// The MIME type.
            /// Optional.
            /// </summary>
            [JsonProperty("contentType")]
            public string ContentType { get; set; }

            /// <summary>
            /// The base64-encoded contents of the file.
            /// Required.
            /// </summary>
            [JsonProperty("contentBytes")]
            public string ContentBytes { get; set; }
        }
    }
}
