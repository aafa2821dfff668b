using System.Linq;
using System.Runtime.Serialization;
using SWConfigDataLib.Factories;

namespace RenviLix.Transport
{
    /// <summary>
    /// One sort key of an enumeration request on the wire: the column of the data manager's table and its
    /// direction. The facades hand the complete list out (getOrderByList) and take a chosen list back.
    /// </summary>
    [DataContract]
    public class TOrderBy
    {
        [DataMember] public string ColumnName;
        [DataMember] public bool Descending;

        public TOrderBy()
        {
        }

        public TOrderBy(OrderBy orderBy)
        {
            ColumnName = orderBy.ColumnName;
            Descending = orderBy.Descending;
        }

        public static TOrderBy[] CreateTransportOrderByList(OrderBy[] orderByList)
        {
            return (orderByList ?? new OrderBy[0]).Select(o => new TOrderBy(o)).ToArray();
        }

        /// <summary>A list the client did not send (null) sorts nothing, so the data manager's own order applies.</summary>
        public static OrderBy[] FromTransportOrderByList(TOrderBy[] orderByList)
        {
            return (orderByList ?? new TOrderBy[0]).Select(o => new OrderBy(o.ColumnName, o.Descending)).ToArray();
        }
    }
}
