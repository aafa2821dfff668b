/*
 * Two name key list names; the ToString of @default is "default".
 */
namespace IpPbx.Configuration.Controller.Model
{
    public enum NameKeyListListName
    {
        @default,
        mobile
    }
}
