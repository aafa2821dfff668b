/*
 * Gives a ringing sound setting list its settings collection, started as an empty list so a new
 * list never holds null.
 */
namespace IpPbx.Configuration.Controller.Model
{
    using System.Collections.Generic;

    public partial class RingingSoundSettingList
    {
        public RingingSoundSettingList()
        {
            this.RingingSoundSettings = new List<RingingSoundSetting>();
        }

        public virtual ICollection<RingingSoundSetting> RingingSoundSettings { get; set; }
    }
}
