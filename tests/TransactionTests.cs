/*
 * Checks that committed writes survive while rolled-back ones vanish, and which transaction calls
 * the LiteDB DAO refuses with NotSupportedException.
 */
using Privivio.Data.Querying;

namespace Privivio.Data.LiteDb.Tests;

public class TransactionTests
{
    [Fact]
    public async Task CommitKeepsTheRecord_RollbackDropsIt()
    {
        await using var dao = new TestDao(new TestDbContext(new MemoryStream()));

        await dao.TransactionBegin();
        await dao.AddAsync(new Team { Id = "kept" });
        await dao.TransactionCommit();
        await dao.TransactionBegin();
        await dao.AddAsync(new Team { Id = "dropped" });
        // Inside the open transaction, counting and listing already see the uncommitted record,
        // giving 2.
        Assert.Equal(2, await dao.CountAsync(new Specification<Team>()));
        Assert.Equal(2, (await dao.ListAllAsync<Team>()).Count);
        await dao.TransactionRollback();

        Assert.NotNull(await dao.GetByIdAsync<Team>("kept"));
        Assert.Null(await dao.GetByIdAsync<Team>("dropped"));
    }

    [Fact]
    public async Task UnsupportedTransactionCalls_Throw()
    {
        await using var dao = new TestDao(new TestDbContext(new MemoryStream()));

        // Commit with no open transaction throws with this exact message.
        var exception = await Assert.ThrowsAsync<NotSupportedException>(() => dao.TransactionCommit());
        Assert.Equal("Transaction can't be committed", exception.Message);
        await dao.TransactionBegin();
        // A second Begin while one is open is refused.
        exception = await Assert.ThrowsAsync<NotSupportedException>(() => dao.TransactionBegin());
        Assert.Equal("Transaction already started", exception.Message);
        // All three savepoint calls throw while the transaction is open.
        await Assert.ThrowsAsync<NotSupportedException>(() => dao.TransactionMakeSavePoint("s"));
        await Assert.ThrowsAsync<NotSupportedException>(() => dao.TransactionRemoveSavePoint("s"));
        await Assert.ThrowsAsync<NotSupportedException>(() => dao.TransactionRollbackToSavePoint("s"));
        // Rolling back closes the transaction begun above.
        await dao.TransactionRollback();
    }
}
