using System;

namespace IpPbx.Configuration.Controller.Model
{
    /// <summary>
    /// This class can be used to store a token reference
    /// </summary>
	public class UserTokenReference : ITokenReference
	{
        /// <summary>
        /// Gets or sets the user id
        /// </summary>
        public int UserId { get; set; }
        
        /// <summary>
        /// Gets or sets the reference of the token
        /// </summary>
        public Guid Reference { get; set; }
        
        /// <summary>
        /// Gets or sets the key stored together with the reference
        /// </summary>
        public byte[] Key { get; set; }
        
        /// <summary>
        /// Gets or sets the id of the token reference
        /// </summary>
        public int Id => UserId;
	}
}
