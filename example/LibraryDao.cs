/*
 * Example DAO binding the LiteDB DAO base to LibraryContext, adding nothing.
 */
using Microsoft.Extensions.Logging;

namespace Privivio.Data.LiteDb.Example;

public class LibraryDao(LibraryContext context, ILogger<AbstractLiteDbDao<LibraryContext>> logger) : AbstractLiteDbDao<LibraryContext>(context, logger)
{
}
