using Privivio.Data.Querying;

namespace Privivio.Data.LiteDb.Tests;

/// <summary>
/// An IJoinQuery with no join of its own, which a join chain can't evaluate.
/// </summary>
public class NotAJoinQuery : IJoinQuery
{
}
