/*
 * Starts each new history list with an empty, non-null entries collection, so entries can be added
 * at once.
 */
namespace IpPbx.Configuration.Controller.Model
{
using System.Collections.Generic;
    public partial class NumberHistoryList
    {
        public NumberHistoryList()
        {
            this.NumberHistoryListEntries = new List<NumberHistoryListEntry>();
        }
    }
}
