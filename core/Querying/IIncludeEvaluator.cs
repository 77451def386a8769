/*
 * Empty marker; the LiteDB tests expect GetIncludeEvaluator to throw NotSupportedException.
 */
using Privivio.Data.Models;

namespace Privivio.Data.Querying;

public interface IIncludeEvaluator<T> where T : class, IEntity
{
}
