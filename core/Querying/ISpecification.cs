/*
 * Query description: optional filter, paging by Skip and Take, optional ordering chain and
 * includes to load.
 */
using System.Linq.Expressions;

namespace Privivio.Data.Querying;

public interface ISpecification<T>
{
    Expression<Func<T, bool>>? Criteria { get; }

    bool IsPagingEnabled { get; set; }

    int Skip { get; }

    int Take { get; set; }

    OrderByData<T>? GetOrderByData();

    IEnumerable<IIncludeInformation> GetIncludeInformations();
}
