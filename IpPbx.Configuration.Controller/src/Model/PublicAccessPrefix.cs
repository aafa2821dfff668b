/*
 * Navigation from an access prefix to the Location its LocationID names.
 */
namespace IpPbx.Configuration.Controller.Model
{
    public partial class PublicAccessPrefix
    {
        public virtual Location Location { get; set; }
    }
}
