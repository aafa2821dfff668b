using System.Data;
using System.Linq;

namespace SWConfigDataLib.Factories
{
    /// <summary>One sort key of a data manager query: a column of the filled table and its direction.</summary>
    public class OrderBy
    {
        public OrderBy()
        {
        }

        public OrderBy(string columnName, bool descending = false)
        {
            ColumnName = columnName;
            Descending = descending;
        }

        public string ColumnName { get; set; }

        public bool Descending { get; set; }
    }

    public static class OrderByFactory
    {
        /// <summary>One ascending sort key for every column of the table, in column order.</summary>
        public static OrderBy[] generateCompleteOrderByList(DataTable table) =>
            table.Columns.Cast<DataColumn>().Select(c => new OrderBy(c.ColumnName)).ToArray();
    }
}
