/*
 * Non-generic base of join queries, so a join can hold a Child of any shape.
 */
namespace Privivio.Data.Querying;

public interface IJoinQuery
{
}
