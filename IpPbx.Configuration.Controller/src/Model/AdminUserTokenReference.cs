/*
 * Pairs an admin user and a user with a Guid reference and a key that validation limits to 77
 * bytes.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
  public class AdminUserTokenReference : ITokenReference
  {
    [Required, Display(Name = "Admin user ID")]
    public int AdminUserId { get; set; }
    [Required, Display(Name = "User ID")]
    public int UserId { get; set; }
    /// <summary>
    /// Read-only alias with no setter: Id always returns AdminUserId, so the two values cannot
    /// differ.
    /// </summary>
    public int Id => AdminUserId;
    
    [Required, Display(Name = "Reference")]
    public System.Guid Reference { get; set; }
    [Required, MaxLength(77), Display(Name = "Key")]
    public byte[] Key { get; set; }
  }
}
