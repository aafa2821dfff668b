/*
 * Enumerations for database values: mail delivery mode stored as a byte, and email address type.
 */
namespace IpPbx.Web.Controller.Entities
{
    public enum MailMode : byte
        {
        Off = 0,
        Smtp = 1,
        GraphApi = 2,
        };

    public enum UserEmailAddressType
        {
        PersonalEmailAddress = 0
        };
    }
