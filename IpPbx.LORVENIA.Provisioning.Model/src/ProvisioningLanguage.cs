/*
 * Names the languages; each value's number is its declaration position, counted from zero.
 */
namespace IpPbx.LORVENIA.Provisioning.Model;

public enum ProvisioningLanguage
{
    English,
    German,
    French,
    Italian,
    Dutch
}
