/*
 * Test DAO over TestDbContext that falls back to a discarding logger when none is given, plus a
 * factory that builds the standard fixture on a fresh in-memory database.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Privivio.Data.LiteDb.Tests;

public class TestDao(TestDbContext context, ILogger<AbstractLiteDbDao<TestDbContext>>? logger = null)
    : AbstractLiteDbDao<TestDbContext>(context, logger ?? NullLogger<AbstractLiteDbDao<TestDbContext>>.Instance)
{
    /// <summary>
    /// A DAO over a new in-memory database holding two teams and five people.
    /// </summary>
    public static async Task<TestDao> WithPeopleAsync(ILogger<AbstractLiteDbDao<TestDbContext>>? logger = null)
    {
        var dao = new TestDao(new TestDbContext(new MemoryStream()), logger);
        await dao.AddAsync(new[] { new Team { Id = "t1", Name = "Red" }, new Team { Id = "t2", Name = "Blue" } });
        // Each Person's Team holds only an Id, which [BsonRef] stores as a reference to the team
        // record of that Id; TeamId repeats the Id for joins.
        await dao.AddAsync(new[]
        {
            new Person { Id = "p1", Name = "Ann", Age = 30, TeamId = "t1", Team = new Team { Id = "t1" } },
            new Person { Id = "p2", Name = "Bob", Age = 25, TeamId = "t1", Team = new Team { Id = "t1" } },
            new Person { Id = "p3", Name = "Cid", Age = 30, TeamId = "t2", Team = new Team { Id = "t2" } },
            new Person { Id = "p4", Name = "Dee", Age = 40, TeamId = "t2", Team = new Team { Id = "t2" } },
            new Person { Id = "p5", Name = "Eve", Age = 25, TeamId = "t1", Team = new Team { Id = "t1" } },
        });
        // The caller owns the returned DAO and must dispose it, as the tests do with await using.
        return dao;
    }
}
