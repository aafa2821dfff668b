/*
 * Gives each function key type an explicit integer code, with NotAvailable as zero.
 */
namespace IpPbx.LORVENIA.Provisioning.Yealink
{
    public enum YeaLinkFunctionKeyType
    {
        NotAvailable = 0,
        Conference = 1,
        Forward = 2,
        Transfer = 3,
        Hold = 4,
        DND = 5,
        /// <summary>
        /// Codes jump from 5 to 13 here, so values are not sequential.
        /// </summary>
        SpeedDial = 13,
        Line = 15,
        BLF = 16,
        HotDesking = 34,
        Custom = 73,
        Presence = 112,
    }
}
