/*
 * Example LiteDB context opened on a database file path.
 */
namespace Privivio.Data.LiteDb.Example;

public class LibraryContext(string databasePath) : AbstractLiteDbContext(databasePath), IDaoContext
{
}
