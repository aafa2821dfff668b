/*
 * Key for dictionaries of external users, identified by site, owner id and owner type rather than
 * by login name. Equals and GetHashCode both use exactly these three values, so equal keys always
 * hash alike.
 */
namespace RenviLix.Server.LdapPhonebookSync
{
  /// <summary>
  /// A key object to dictionaries which stores external users.
  /// An external user and an ldap user can have the same login name.
  /// Therefore external users are stored with their id and type instead login name.
  /// </summary>
  public class ExternalUserKey
  {
    public int ConnectedSite { get; set; }
    public int OwnerId { get; set; }
    public int OwnerType { get; set; }

    public override bool Equals(object obj)
    {
      if (obj == null)
      {
        return false;
      }
      // Requires the exact same runtime type, so an instance of a subclass never equals a base
      // instance.
      if (GetType() != obj.GetType())
      {
        return false;
      }
      ExternalUserKey that = (ExternalUserKey)obj;

      return this.ConnectedSite == that.ConnectedSite && this.OwnerId == that.OwnerId && this.OwnerType == that.OwnerType;
    }

    public override int GetHashCode()
    {
      // Overflow wraps instead of throwing. The properties are settable, and changing one while
      // the key sits in a dictionary changes its hash, so the entry can no longer be found.
      unchecked
      {
        // 17 seeds the hash and each field is mixed in by multiplying by 23; for (1, 2, 3) this
        // gives 205366.
        int hashCode = 17;
        hashCode = hashCode * 23 + ConnectedSite.GetHashCode();
        hashCode = hashCode * 23 + OwnerId.GetHashCode();
        hashCode = hashCode * 23 + OwnerType.GetHashCode();
        return hashCode;
      }
    }
  }
}
