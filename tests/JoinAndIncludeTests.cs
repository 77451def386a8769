/*
 * Checks join evaluation and reference loading on the fixture: a single join of people with teams,
 * a two-step chain, refusal of a Child carrying no join, and a [BsonRef] Team filled only when the
 * specification asks for it, with nested includes refused.
 */
using System.Linq.Expressions;
using Privivio.Data.Querying;

namespace Privivio.Data.LiteDb.Tests;

public class JoinAndIncludeTests
{
    [Fact]
    public async Task EvaluateJoinQuery_JoinsTwoSets_AndFollowsTheChain()
    {
        await using var dao = await TestDao.WithPeopleAsync();

        var join = new JoinQuery<Person, Team, string, string, string>
        {
            Criteria1 = p => p.Age > 25,
            KeySelector1 = p => p.TeamId,
            KeySelector2 = t => t.Id,
            Mapper = (p, t) => p.Name + "/" + t.Name,
        };
        var chain = new JoinQuery<Person, Team, string, Person, string>
        {
            Criteria2 = t => t.Name == "Red",
            KeySelector1 = p => p.TeamId,
            KeySelector2 = t => t.Id,
            Mapper = (p, t) => p,
            Child = new JoinQuery<Person, Team, string, string, string>
            {
                Criteria1 = p => p.Age == 25,
                KeySelector1 = p => p.Id,
                KeySelector2 = t => "p" + t.Id.Substring(1),
                Mapper = (p, t) => p.Name + "/" + t.Id,
            },
        };

        // Criteria1 drops Bob and Eve at 25, leaving Ann in Red and Cid and Dee in Blue, in the
        // people's insertion order.
        Assert.Equal(["Ann/Red", "Cid/Blue", "Dee/Blue"], await dao.EvaluateJoinQuery(join));
        // The child keeps people aged 25, Bob p2 and Eve p5, and its team key maps t1 to p1 and t2
        // to p2, so only Bob pairs, with t2.
        Assert.Equal(["Bob/t2"], await dao.EvaluateJoinQuery(chain));
    }

    [Fact]
    public async Task EvaluateJoinQuery_RefusesAChildWithNoJoin()
    {
        await using var dao = await TestDao.WithPeopleAsync();

        var join = new JoinQuery<Person, Team, string, Person, Person>
        {
            KeySelector1 = p => p.TeamId,
            KeySelector2 = t => t.Id,
            Mapper = (p, t) => p,
            Child = new NotAJoinQuery(),
        };

        await Assert.ThrowsAsync<NotSupportedException>(() => dao.EvaluateJoinQuery(join));
    }

    [Fact]
    public async Task Includes_FillTheReferencedRecord_AndRefuseNesting()
    {
        await using var dao = await TestDao.WithPeopleAsync();
        Expression<Func<Person, Team?>> team = p => p.Team;

        var included = new Specification<Person> { Criteria = p => p.Id == "p1" };
        included.IncludeInformations.Add(new IncludeInformation(team));
        var nested = new Specification<Person>();
        nested.IncludeInformations.Add(new IncludeInformation(team) { ThenIncludeInformation = new IncludeInformation(team) });

        // Without an include, the stored Team holds only its Id, so Name is null.
        Assert.Null((await dao.GetByIdAsync<Person>("p1")).Team!.Name);
        Assert.Equal("Red", (await dao.ListAsync(included)).Single().Team!.Name);
        // A ThenIncludeInformation makes the list call throw NotSupportedException.
        await Assert.ThrowsAsync<NotSupportedException>(() => dao.ListAsync(nested));
        Assert.Throws<NotSupportedException>(() => dao.GetIncludeEvaluator<Person>());
    }
}
