/*
 * Data contract whose declared name and namespace are those of the ClientUserData NameKeyList, so
 * DataContractSerializer reads such serialized lists into this class by member name, with entries
 * as NameKeyListEntryDto.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RenviLix.Transport.BlobMigration
{
    [DataContract(Name = "NameKeyList", Namespace = "http://schemas.datacontract.org/2004/07/SWConfigDataLib.Datamanager.ClientUserData")]
    public class NameKeyListDto
    {
        [DataMember]
        public int UserID { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string DisplayName { get; set; }
        [DataMember]
        public DateTime Created { get; set; }
        [DataMember]
        public DateTime Updated { get; set; }
        [DataMember]
        public DateTime? Imported { get; set; }
        [DataMember]
        public int MaxNameKeyCount { get; set; }
        /// <summary>
        /// Nothing initializes this list, so it stays null after deserializing data that has no
        /// entries element.
        /// </summary>
        [DataMember]
        public List<NameKeyListEntryDto> NameKeyListEntries { get; set; }
    }
}
