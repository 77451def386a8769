/*
 * Example author record, keyed by a caller-chosen Id.
 */
using Privivio.Data.Models;

namespace Privivio.Data.LiteDb.Example;

public class Author : IEntity
{
    public string Id { get; set; } = "";

    public DateTime Update { get; set; }

    public string Name { get; set; } = "";
}
