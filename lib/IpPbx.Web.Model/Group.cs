/*
 * A group reduced to its numeric id and its name.
 */
namespace IpPbx.Web.Model
{
    public class Group
    {
        public int GroupId { get; set; }

        public string Name { get; set; }
    }
}
