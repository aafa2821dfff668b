/*
 * Navigation from each ringing sound setting back to its owning list.
 */
namespace IpPbx.Configuration.Controller.Model
{
    public partial class RingingSoundSetting
    {
        public virtual RingingSoundSettingList RingingSoundSettingList { get; set; }
    }
}
