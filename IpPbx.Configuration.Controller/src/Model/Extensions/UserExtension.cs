/*
 * Projects a User entity onto a UserInfo, copying only the identifying and profile fields.
 */
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;

namespace IpPbx.Configuration.Controller.Model.Extensions
{
    internal static class UserExtension
    {
        /// <summary>
        /// The entity's ProfileID becomes CallAccessProfileId on the Info; other fields keep their
        /// meaning.
        /// </summary>
        public static UserInfo ToInfo( this User user )
        {
            return new UserInfo()
            {
                AdminProfileId = user.AdminProfileID,
                CallAccessProfileId = user.ProfileID,
                UserId = user.UserID,
                Name = user.Name,
                FeatureProfileId = user.FeatureProfileID,
                ShortName = user.ShortName,
                LocationId = user.LocationID
            };
        }
    }
}
