/*
 * Settable join step; both filters default to accepting every record, while the key selectors and
 * mapper must be given at initialization.
 */
using System.Linq.Expressions;

namespace Privivio.Data.Querying;

public class JoinQuery<T1, T2, TKey, TSelect, TFinal> : IJoinQuery<T1, T2, TKey, TSelect, TFinal>
{
    public Expression<Func<T1, bool>> Criteria1 { get; init; } = e => true;

    public Expression<Func<T2, bool>> Criteria2 { get; init; } = e => true;

    public required Expression<Func<T1, TKey>> KeySelector1 { get; init; }

    public required Expression<Func<T2, TKey>> KeySelector2 { get; init; }

    public required Expression<Func<T1, T2, TSelect>> Mapper { get; init; }

    public IJoinQuery? Child { get; init; }
}
