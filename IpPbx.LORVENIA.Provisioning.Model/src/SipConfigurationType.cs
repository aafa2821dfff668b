namespace IpPbx.LORVENIA.Provisioning.Model;

/// <summary>
/// Voip is zero, so an unset SipConfigurationType field defaults to Voip.
/// </summary>
public enum SipConfigurationType
{
    // Do not alter these values.
    Voip,
    UaCsta
}
