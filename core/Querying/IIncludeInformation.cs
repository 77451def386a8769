/*
 * Describes one navigation to load with query results, optionally followed by a nested include.
 */
using System.Linq.Expressions;

namespace Privivio.Data.Querying;

public interface IIncludeInformation
{
    IIncludeInformation? ThenIncludeInformation { get; }

    Expression<Func<T, TInclude>> GetExpression<T, TInclude>();

    Type GetIncludeType();
}
