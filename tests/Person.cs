/*
 * Test person record; [BsonRef] stores Team as a reference, and the tests get its Name back
 * through an include.
 */
using LiteDB;
using Privivio.Data.Models;

namespace Privivio.Data.LiteDb.Tests;

public class Person : IEntity
{
    public string Id { get; set; } = "";

    public DateTime Update { get; set; }

    public string Name { get; set; } = "";

    public int Age { get; set; }

    public string TeamId { get; set; } = "";

    [BsonRef]
    public Team? Team { get; set; }
}
