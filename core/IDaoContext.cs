/*
 * Marker interface with no members, naming what a DAO works against.
 */
namespace Privivio.Data;

public interface IDaoContext
{
}
