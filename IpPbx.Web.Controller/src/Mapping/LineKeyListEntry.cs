/*
 * Declares an internal class whose only member is an empty public constructor.
 */
using System.Data.Entity.ModelConfiguration;

namespace IpPbx.Web.Controller.Mapping
{
    internal class LineKeyListEntry
    {
        public LineKeyListEntry()
        {
        }
    }
}
