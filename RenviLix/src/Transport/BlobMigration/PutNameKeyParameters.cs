using System.Collections.Generic;

namespace RenviLix.Transport.BlobMigration
{
    public class PutNameKeyParameters : IpPbx.Configuration.Model.Parameters.PutParameters
    {
        /// <summary>
        /// How many namekeys are in this phone in total?
        /// </summary>
        public int? TotalNumberOfNameKeys { get; set; }

        /// <summary>
        /// Each entry carries its own key position in NameKeyNumber.
        /// </summary>
        public List<NameKeyListEntryDto> NameKeys { get; set; }
    }
}
