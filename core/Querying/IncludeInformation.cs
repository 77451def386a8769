/*
 * Holds a navigation lambda and reports the type it selects.
 */
using System.Linq.Expressions;

namespace Privivio.Data.Querying;

public class IncludeInformation(LambdaExpression expression) : IIncludeInformation
{
    public IIncludeInformation? ThenIncludeInformation { get; init; }

    public Expression<Func<T, TInclude>> GetExpression<T, TInclude>()
    {
        // Throws InvalidCastException unless T and TInclude match the lambda's exact types.
        return (Expression<Func<T, TInclude>>)expression;
    }

    public Type GetIncludeType()
    {
        return expression.ReturnType;
    }
}
