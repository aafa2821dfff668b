/*
 * Holds a user's remote inquiry settings. Enabled and UsePIN may be left unset (null).
 */
using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
    public class UserRemoteInquiryConfig
    {
        public int UserId { get; set; }
        
        public bool? Enabled { get; set; }
        
        public bool? UsePIN { get; set; }
        
        public byte[] PIN { get; set; }
    }
}
