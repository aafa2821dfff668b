/*
 * Three SMTP authentication modes that a mail target can select.
 */
namespace NLog.Targets
{
    public enum SmtpAuthenticationMode
    {
        None,

        Basic,

        Ntlm
    }
}
