/*
 * Gives each history entry a navigation back to its owning list.
 */
namespace IpPbx.Configuration.Controller.Model
{
    public partial class NumberHistoryListEntry
    {
        public virtual NumberHistoryList NumberHistoryList { get; set; }
    }
}
