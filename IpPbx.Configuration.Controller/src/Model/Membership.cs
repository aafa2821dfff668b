/*
 * Holds a user-to-group link with a position and a flag that disables call delivery.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
    public class Membership
    {
        public int UserID
        { get; set; }

        public int GroupID
        { get; set; }

        public int Position
        { get; set; }

        public bool CallDeliveryDisabled { get; set; }
    }
}
