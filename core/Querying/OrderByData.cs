/*
 * One ordering key with its direction; ThenByData chains the next tie-breaking key.
 */
using System.Linq.Expressions;

namespace Privivio.Data.Querying;

public class OrderByData<T>
{
    public required Expression<Func<T, object>> Expression { get; init; }

    public bool IsDescending { get; init; }

    public OrderByData<T>? ThenByData { get; init; }
}
