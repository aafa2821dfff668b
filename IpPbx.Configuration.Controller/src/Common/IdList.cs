/*
 * Copies integer ids into a one-column DataTable named IdList, with one row per id.
 */
using System.Collections.Generic;
using System.Data;

namespace IpPbx.Configuration.Controller.Common
{
    internal class IdList
    {
        internal static DataTable CreateIdList(ICollection<int> ids)
        {
            var idList = new DataTable("IdList");
            idList.Columns.Add(new DataColumn("Id", typeof(int)));
            // Empty input still gives a table with the Id column, just no rows.
            foreach (var id in ids)
            {
                idList.Rows.Add(id);
            }

            return idList;
        }
    }
}
