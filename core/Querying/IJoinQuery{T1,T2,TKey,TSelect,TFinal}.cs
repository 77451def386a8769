/*
 * A join step: a filter per side, the key both sides match on, a mapper over each matching pair,
 * and an optional Child step.
 */
using System.Linq.Expressions;

namespace Privivio.Data.Querying;

public interface IJoinQuery<T1, T2, TKey, TSelect, TFinal> : IJoinQuery
{
    Expression<Func<T1, bool>> Criteria1 { get; }

    Expression<Func<T2, bool>> Criteria2 { get; }

    Expression<Func<T1, TKey>> KeySelector1 { get; }

    Expression<Func<T2, TKey>> KeySelector2 { get; }

    Expression<Func<T1, T2, TSelect>> Mapper { get; }

    IJoinQuery? Child { get; }
}
