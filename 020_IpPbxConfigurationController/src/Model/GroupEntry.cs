using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
   /// <summary>
   /// Row of the Groups table; GroupId is the key and Name must be non-null, both set by
   /// GroupEntryMap.
   /// </summary>
   public class GroupEntry
   {
        public int GroupId
        { get; set; }
        public string Name
        { get; set; }

    }
}
