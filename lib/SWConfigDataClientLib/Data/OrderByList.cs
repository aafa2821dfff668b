using System.Collections.Generic;
using SWConfigDataClientLib.Proxies;

namespace SWConfigDataClientLib.Data
{
    /// <summary>The sort order an enumeration is read in; empty, the store's own order applies.</summary>
    public class OrderByList : List<TOrderBy>
    {
    }
}
