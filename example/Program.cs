/*
 * Opens a LiteDB file named by the first command-line argument, stores two authors and four books,
 * then prints the books after 1962 newest first and every book title joined with its author's
 * name. The DAO is disposed asynchronously when the program ends, and its logger discards every
 * message. The join pairs each book's AuthorId with an author's Id and maps each pair to one line
 * of text.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Privivio.Data.LiteDb;
using Privivio.Data.LiteDb.Example;
using Privivio.Data.Querying;

// args[0] must be supplied, or indexing it throws.
await using var dao = new LibraryDao(new LibraryContext(args[0]), NullLogger<AbstractLiteDbDao<LibraryContext>>.Instance);

// Records carry their own Id; adding a list replaces records of the same Id, so the example can run again.
await dao.AddAsync(new[]
{
    new Author { Id = "le-guin", Name = "Ursula K. Le Guin" },
    new Author { Id = "lem", Name = "Stanislaw Lem" },
});
await dao.AddAsync(new[]
{
    new Book { Id = "b1", Title = "Solaris", Year = 1961, AuthorId = "lem" },
    new Book { Id = "b2", Title = "The Left Hand of Darkness", Year = 1969, AuthorId = "le-guin" },
    new Book { Id = "b3", Title = "The Dispossessed", Year = 1974, AuthorId = "le-guin" },
    new Book { Id = "b4", Title = "The Cyberiad", Year = 1965, AuthorId = "lem" },
});

Console.WriteLine("Books after 1962, newest first:");
// Only b2 (1969), b3 (1974) and b4 (1965) pass the filter; descending by Year prints 1974, 1969,
// 1965.
var books = await dao.ListAsync(new Specification<Book>
{
    Criteria = b => b.Year > 1962,
    OrderByData = new OrderByData<Book> { Expression = b => b.Year, IsDescending = true },
});
foreach (var book in books)
{
    Console.WriteLine($"  {book.Year} {book.Title}");
}

Console.WriteLine("Books joined with their authors:");
var titles = await dao.EvaluateJoinQuery(new JoinQuery<Book, Author, string, string, string>
{
    KeySelector1 = b => b.AuthorId,
    KeySelector2 = a => a.Id,
    Mapper = (b, a) => b.Title + " by " + a.Name,
});
foreach (var title in titles)
{
    Console.WriteLine($"  {title}");
}
