/*
 * Checks that a file-backed context keeps data after being disposed and reopened on the same path,
 * and that both Dispose and DisposeAsync of the DAO dispose the context's LiteDB database. The
 * temporary file is deleted even when an assertion fails.
 */
namespace Privivio.Data.LiteDb.Tests;

public class ContextTests
{
    [Fact]
    public async Task DatabaseFile_KeepsWhatWasWritten_AfterTheContextIsReopened()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        try
        {
            // The first DAO is disposed at the end of this block, before a second context opens
            // the same file.
            using (var dao = new TestDao(new TestDbContext(path)))
            {
                await dao.AddAsync(new Team { Id = "t1", Name = "Red" });
            }

            await using var reopened = new TestDao(new TestDbContext(path));
            Assert.Equal("Red", (await reopened.GetByIdAsync<Team>("t1")).Name);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task DisposingTheDao_DisposesItsContextsDatabase()
    {
        var dao = new TestDao(new TestDbContext(new MemoryStream()));
        dao.Dispose();
        var asyncDao = new TestDao(new TestDbContext(new MemoryStream()));
        await asyncDao.DisposeAsync();

        // Any use of a disposed database must throw ObjectDisposedException.
        Assert.Throws<ObjectDisposedException>(() => dao.Context.Database.GetCollectionNames().ToList());
        Assert.Throws<ObjectDisposedException>(() => asyncDao.Context.Database.GetCollectionNames().ToList());
    }
}
