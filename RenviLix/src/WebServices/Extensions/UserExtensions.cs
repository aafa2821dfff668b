/*
 * Copies eight fields of a UserPhoneConfig into a new UserPinAuthEntry, one to one and unchanged,
 * with no checks; a null config throws NullReferenceException on the first property read.
 */
using IpPbx.Configuration.Controller.Model;
using SWConfigDataLib.Datamanager.PhoneClient;

namespace RenviLix.WebServices.Extensions
{
  internal static class UserExtensions
  {
    internal static UserPinAuthEntry ToOldModel(this UserPhoneConfig config)
    {
      return new UserPinAuthEntry()
      {
        AutoLogin = config.AutoLogin,
        AutoLoginPhone = config.AutoLoginPhone,
        LanPhonePin = config.LanPhonePin,
        FeatureProfileID = config.FeatureProfileId,
        LocationID = config.LocationId,
        Locked = config.Locked,
        Name = config.Name,
        UserID = config.UserId
      };
    }
  }
}
