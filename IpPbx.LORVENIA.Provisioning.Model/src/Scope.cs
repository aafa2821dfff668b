namespace IpPbx.LORVENIA.Provisioning.Model;

/// <summary>
/// Which devices share the content of a requested file.
/// </summary>
public enum Scope
{
    Unknown,
    System,
    Global,
    Group,
    Device
}
