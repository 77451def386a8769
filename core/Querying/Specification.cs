/*
 * Mutable ISpecification whose getter methods return its OrderByData property and
 * IncludeInformations list; includes are added by appending to that list, which starts empty.
 */
using System.Linq.Expressions;

namespace Privivio.Data.Querying;

public class Specification<T> : ISpecification<T>
{
    public Expression<Func<T, bool>>? Criteria { get; set; }

    public bool IsPagingEnabled { get; set; }

    public int Skip { get; set; }

    public int Take { get; set; }

    public OrderByData<T>? OrderByData { get; set; }

    public List<IIncludeInformation> IncludeInformations { get; } = [];

    public OrderByData<T>? GetOrderByData()
    {
        return OrderByData;
    }

    public IEnumerable<IIncludeInformation> GetIncludeInformations()
    {
        return IncludeInformations;
    }
}
