/*
 * Defines the WCF REST contract for reading the phonebook as JSON over GET. Clients either fetch
 * the whole phonebook as a delta keyed by a client timestamp, page through employees with an
 * optional search, or read one employee addressed by site and employee id. All inputs arrive
 * through the URI, so they are bound from the path or query string before the implementation runs.
 */
namespace RenviLix.RestServices.Interfaces
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.ServiceModel;
    using System.ServiceModel.Web;
    using IpPbx.Web.Model;

    /// <summary>
    /// Contract name is fixed so the WCF contract identity stays stable.
    /// </summary>
    [ServiceContract(Name = "IPhonebookService")]
    public interface IPhonebookService
    {
        /// <summary>
        /// Delta fetch: pass 0 for the full list, otherwise the timestamp from the last reply; if
        /// ServerProcessRef changes, fetch again from 0.
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, UriTemplate = "?clientTimestamp={clientTimestamp}")]
        [Description("Returns the changed phonebook entries since last timestamp. Use 0 as clientTimestamp to get complete list. To get only updated status, use timstamp returned by the last request. If the the returned value of ServerProcessRef is different from the value returned in the last request, the complete list has to be fetched using clientTimestamp = 0")]
        Phonebook GetPhonebook(long clientTimestamp = 0);

        /// <summary>
        /// The paging values come from the query string, so a request that omits one binds it as 0
        /// and an omitted search as null; a missing count therefore takes the zero case the
        /// Description names.
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, UriTemplate = "employees/?paginationIndex={paginationIndex}&paginationCount={paginationCount}&search={search}")]
        [Description("Returns a page of the users of the phonebook (employees) by name, with their numbers and the presence the caller may see. paginationCount 0 gives 50 entries; a search needs at least three characters.")]
        ICollection<Employee> GetEmployees(int paginationIndex, int paginationCount, string search);

        /// <summary>
        /// Both ids are URI path segments and arrive as strings, so any parsing happens in the
        /// implementation, and the route needs both segments.
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, UriTemplate = "employees/{siteId}/{employeeId}")]
        [Description("Returns one user of the phonebook (employee) with the numbers and the presence the caller may see.")]
        Employee GetEmployee(string siteId, string employeeId);
    }
}
