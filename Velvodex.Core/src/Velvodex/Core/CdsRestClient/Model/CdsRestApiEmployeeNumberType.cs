/*
 * The three kinds of contact entry an employee number can carry.
 */
using System.Runtime.InteropServices;

namespace Velvodex.Core.CdsRestClient.Model
{
    [ComVisible(true)]
    public enum CdsRestApiEmployeeNumberType
    {
        PublicNumber,
        InternalNumber,
        EMailAddress,
    }
}
