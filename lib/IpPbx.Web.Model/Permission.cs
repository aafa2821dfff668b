namespace IpPbx.Web.Model
{
    /// <summary>
    /// The functional permissions of a user's profile, stored as key/value pairs under their names.
    /// </summary>
    public enum Permission
    {
        InvalidPermission = 0,
        ALLOW_AUTO_PLAY_CALL_RECORDINGS,
        Cloud,
        LICENSE_VM_TOOLS,
        CUSTOMDCMDEFAULT,
        Use3pcc,
    }
}
