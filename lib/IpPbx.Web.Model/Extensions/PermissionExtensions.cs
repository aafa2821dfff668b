using System;
using System.Reflection;

namespace IpPbx.Web.Model.Extensions
{
    public static class PermissionExtensions
    {
        /// <summary>
        /// True for a permission whose enum member is marked [Obsolete]; such permissions are no
        /// longer read from or granted by a profile.
        /// </summary>
        public static bool IsObsolete(this Permission permission)
        {
            FieldInfo field = typeof(Permission).GetField(permission.ToString());
            return field != null && field.IsDefined(typeof(ObsoleteAttribute), false);
        }
    }
}
