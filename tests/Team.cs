/*
 * Test team record whose Name is null in references that were not included.
 */
using Privivio.Data.Models;

namespace Privivio.Data.LiteDb.Tests;

public class Team : IEntity
{
    public string Id { get; set; } = "";

    public DateTime Update { get; set; }

    public string? Name { get; set; }
}
