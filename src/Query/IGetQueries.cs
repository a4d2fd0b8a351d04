using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Telrovik.Utils.Query
{
    /// <summary>
    /// Liefert zu einem Ausdruck die Abfragen aller zugrunde liegenden Datenquellen.
    /// </summary>
    public interface IGetQueries
    {
        IEnumerable<IQueryable<TElement>> GetQueries<TElement>(Expression expression);
    }
}
