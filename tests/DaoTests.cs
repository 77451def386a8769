/*
 * Exercises each read, write and delete operation of the LiteDB DAO against the fixture from
 * TestDao.WithPeopleAsync, where team t1 holds Ann 30, Bob 25 and Eve 25 and team t2 holds Cid 30
 * and Dee 40. Where wraps a filter in a specification, and Names reduces results to their names in
 * result order.
 */
using System.Linq.Expressions;
using Privivio.Data.Querying;

namespace Privivio.Data.LiteDb.Tests;

public class DaoTests
{
    private static Specification<Person> Where(Expression<Func<Person, bool>> criteria) => new() { Criteria = criteria };

    private static List<string> Names(IEnumerable<Person> people) => people.Select(p => p.Name).ToList();

    [Fact]
    public async Task AddAsync_StoresTheRecord_AndRefusesAnExistingId()
    {
        await using var dao = new TestDao(new TestDbContext(new MemoryStream()));

        await dao.AddAsync(new Team { Id = "t1", Name = "Red" });

        Assert.Equal("Red", (await dao.GetByIdAsync<Team>("t1")).Name);
        Assert.Null(await dao.GetByIdAsync<Team>("unknown"));
        // A second add with Id t1 must throw ArgumentException, and the next line shows the stored
        // Red record survives it.
        await Assert.ThrowsAsync<ArgumentException>(() => dao.AddAsync(new Team { Id = "t1", Name = "Blue" }));
        Assert.Equal("Red", (await dao.GetByIdAsync<Team>("t1")).Name);
    }

    [Fact]
    public async Task AddAsync_SeveralRecords_AreAllListed()
    {
        await using var dao = await TestDao.WithPeopleAsync();

        // The expected order is the insertion order, p1 to p5.
        Assert.Equal(["Ann", "Bob", "Cid", "Dee", "Eve"], Names(await dao.ListAllAsync<Person>()));
    }

    [Fact]
    public async Task ListAsync_AppliesCriteriaPagingAndOrdering()
    {
        var logger = new ListLogger();
        await using var dao = await TestDao.WithPeopleAsync(logger);

        Assert.Equal(["Bob", "Eve"], Names(await dao.ListAsync(Where(p => p.Age == 25))));
        // With no ordering, skipping 1 and taking 2 of p1 to p5 leaves Bob and Cid.
        Assert.Equal(["Bob", "Cid"], Names(await dao.ListAsync(new Specification<Person> { IsPagingEnabled = true, Skip = 1, Take = 2 })));
        // Neither query above has an ordering, and nothing is logged.
        Assert.Empty(logger.Messages);

        var ordered = new Specification<Person>
        {
            IsPagingEnabled = true,
            Skip = 1,
            Take = 3,
            OrderByData = new OrderByData<Person>
            {
                Expression = p => p.Age,
                IsDescending = true,
                ThenByData = new OrderByData<Person> { Expression = p => p.Name, IsDescending = true },
            },
        };
        // Descending by Age then Name gives Dee 40, Cid 30, Ann 30, Eve 25, Bob 25; skipping 1 and
        // taking 3 leaves Cid, Ann and Eve.
        Assert.Equal(["Cid", "Ann", "Eve"], Names(await dao.ListAsync(ordered)));
        // The ordered query logs exactly one message, unlike the unordered ones.
        Assert.Single(logger.Messages);
    }

    [Fact]
    public async Task CountAndAny_FollowTheCriteria()
    {
        await using var dao = await TestDao.WithPeopleAsync();

        // Ann and Cid are the two aged 30.
        Assert.Equal(2, await dao.CountAsync(Where(p => p.Age == 30)));
        Assert.True(await dao.AnyAsync(Where(p => p.Name == "Dee")));
        Assert.False(await dao.AnyAsync(Where(p => p.Name == "Zed")));
    }

    [Fact]
    public async Task FirstOrDefaultAsync_GivesTheFirstMatch_OrNull()
    {
        await using var dao = await TestDao.WithPeopleAsync();

        // Cid is the first t2 record in insertion order; no one is over 90, so the second result
        // is null.
        Assert.Equal("Cid", (await dao.FirstOrDefaultAsync(Where(p => p.TeamId == "t2"))).Name);
        Assert.Null(await dao.FirstOrDefaultAsync(Where(p => p.Age > 90)));
    }

    [Fact]
    public async Task Select_MapsTheMatchingRecords()
    {
        await using var dao = await TestDao.WithPeopleAsync();

        Assert.Equal(["Bob", "Eve"], await dao.SelectAsync(Where(p => p.Age == 25), p => p.Name));
        Assert.Equal([30, 25, 30, 40, 25], await dao.SelectAllAsync<Person, int>(p => p.Age));
        Assert.Equal("Dee", await dao.SelectByIdAsync<Person, string>("p4", p => p.Name));
        Assert.Equal(40, await dao.SelectFirstOrDefaultAsync(Where(p => p.Name == "Dee"), p => p.Age));
        Assert.Equal(["Ann", "Cid"], await dao.SelectAsAsyncEnumerable(Where(p => p.Age == 30), p => p.Name).ToListAsync());
        // Team t1's ages 30, 25 and 25 sum to 80.
        Assert.Equal(80, dao.SelectMethod(Where(p => p.TeamId == "t1"), p => p.Age, ages => ages.Sum()));
    }

    [Fact]
    public async Task MinAndMax_OverTheMatchingRecords()
    {
        await using var dao = await TestDao.WithPeopleAsync();

        // The t2 ages 30 and 40 give a minimum of 30; the t1 ages 30, 25 and 25 give a maximum of
        // 30.
        Assert.Equal(30, await dao.MinAsync(Where(p => p.TeamId == "t2"), p => p.Age));
        Assert.Equal(30, await dao.MaxAsync(Where(p => p.TeamId == "t1"), p => p.Age));
    }

    [Fact]
    public async Task SelectGroupBy_MapsEachGroup()
    {
        await using var dao = await TestDao.WithPeopleAsync();

        var groups = await dao.SelectGroupBy(new Specification<Person>(), p => p.Age, g => g.Key + ":" + string.Join(",", g.Select(p => p.Name)));

        // Groups follow the order each Age first appears: 30 with Ann, 25 with Bob, 40 with Dee,
        // members in insertion order.
        Assert.Equal(["30:Ann,Cid", "25:Bob,Eve", "40:Dee"], groups);
    }

    [Fact]
    public async Task UpdateAsync_StoresTheChangeAndStampsTheUpdateTime()
    {
        await using var dao = await TestDao.WithPeopleAsync();
        // Set one second back, so a stamp taken at nearly the same moment still compares greater.
        var before = DateTime.UtcNow.AddSeconds(-1);

        var ann = await dao.GetByIdAsync<Person>("p1");
        ann.Name = "Anna";
        await dao.UpdateAsync(ann);
        // Raises Cid from 30 to 31 and Dee from 40 to 41.
        await dao.UpdateAsync(Where(p => p.TeamId == "t2"), p => p.Age += 1);

        var stored = await dao.GetByIdAsync<Person>("p1");
        Assert.Equal("Anna", stored.Name);
        // ToUniversalTime keeps the comparison valid whether the stored time comes back as local
        // or UTC.
        Assert.True(stored.Update.ToUniversalTime() > before);
        Assert.Equal([30, 25, 31, 41, 25], await dao.SelectAllAsync<Person, int>(p => p.Age));
        // Bob is in t1, so neither update touched him and his Update stays the default value.
        Assert.Equal(default, (await dao.GetByIdAsync<Person>("p2")).Update);
    }

    [Fact]
    public async Task Delete_BySpecificationByIdAndByIds()
    {
        await using var dao = await TestDao.WithPeopleAsync();

        // Removes Bob and Eve, the two aged 25.
        await dao.DeleteAsync(Where(p => p.Age == 25));
        Assert.Equal(["Ann", "Cid", "Dee"], Names(await dao.ListAllAsync<Person>()));
        await dao.DeleteByIdAsync<Person>("p1");
        Assert.Equal(["Cid", "Dee"], Names(await dao.ListAllAsync<Person>()));
        // Deleting by both remaining Ids removes Cid and Dee, emptying the collection.
        await dao.DeleteByIdAsync<Person>(["p3", "p4"]);
        Assert.Empty(await dao.ListAllAsync<Person>());
    }
}
