/*
 * Entity for one e-mail address of a user, keyed by EntryID and linked by UserID, with a short
 * Type.
 */
using System;

namespace IpPbx.Configuration.Controller.Model
{
    public class  UserEmailAddress
    {
        public int EntryID { get; set; }
        public int UserID { get; set; }
        public string Address { get; set; }
        public short Type { get; set; }
    }
}
