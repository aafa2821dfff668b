using System.Linq;
using Velvodex.Core.CdsRestClient.Model;

namespace Velvodex.Core.CdsRestClient
{
    public static class CdsRestApiHelper
    {
        /// <summary>
        /// The employee's e-mail address: the first of its numbers typed EMailAddress, or null.
        /// </summary>
        public static string Email(CdsRestApiEmployee employee) =>
            employee.AllEmployeeNumbers?.FirstOrDefault(n => n.NumberType == CdsRestApiEmployeeNumberType.EMailAddress)?.Number;
    }
}
