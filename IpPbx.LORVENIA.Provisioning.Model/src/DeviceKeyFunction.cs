namespace IpPbx.LORVENIA.Provisioning.Model;

/// <summary>
/// Functions a programmable key of a device can have.
/// </summary>
public enum DeviceKeyFunction
{
    None,
    Conference,
    HoldRetrieve,
    DoNotDisturb,
    SubscriberKey,
    BusyLamp,
    UserDefined,
    Line
}
