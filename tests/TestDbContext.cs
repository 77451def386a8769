/*
 * Test context opened on a file path or, for in-memory tests, a stream.
 */
namespace Privivio.Data.LiteDb.Tests;

public class TestDbContext : AbstractLiteDbContext, IDaoContext
{
    public TestDbContext(string databasePath) : base(databasePath)
    {
    }

    public TestDbContext(Stream databaseStream) : base(databaseStream)
    {
    }
}
