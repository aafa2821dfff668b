/*
 * Names the device kinds; each value's number is its declaration position, counted from zero.
 */
namespace IpPbx.LORVENIA.Provisioning.Model;

public enum DeviceClass
{
    IpDesktopPhone,
    Base,
    Handset,
    DECT,
    DualMode,
    KeyModule,
    SystemBase,
    SystemPhone
}
