/*
 * Example book record; AuthorId holds an Author's Id, which the example joins on.
 */
using Privivio.Data.Models;

namespace Privivio.Data.LiteDb.Example;

public class Book : IEntity
{
    public string Id { get; set; } = "";

    public DateTime Update { get; set; }

    public string Title { get; set; } = "";

    public int Year { get; set; }

    public string AuthorId { get; set; } = "";
}
