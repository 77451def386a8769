/*
 * Wraps one LiteDB database, opened from a file path or a stream, with a dedicated thread for its
 * calls. Both disposal paths close the database before releasing that thread.
 */
using LiteDB;
using Nito.AsyncEx;
using Privivio.Data.Models;

namespace Privivio.Data.LiteDb;

public abstract class AbstractLiteDbContext : IDisposable, IAsyncDisposable
{
    protected AbstractLiteDbContext(string databasePath)
    {
        Database = new LiteDatabase(databasePath);
    }

    protected AbstractLiteDbContext(Stream databaseStream)
    {
        Database = new LiteDatabase(databaseStream);
    }

    public LiteDatabase Database { get; }

    /// <summary>
    /// LiteDB keeps a transaction per thread, so the DAO runs every LiteDB call of this database on this one thread.
    /// </summary>
    public AsyncContextThread DatabaseThread { get; } = new();

    public async ValueTask DisposeAsync()
    {
        await DisposeAsyncCore();
        GC.SuppressFinalize(this);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    public ILiteCollection<T> Set<T>() where T : class, IEntity, new()
    {
        // The collection is named after the type's simple name, so entity types with the same name
        // in different namespaces share one collection; new documents get ObjectId keys.
        return Database.GetCollection<T>(typeof(T).Name, BsonAutoId.ObjectId);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            Database.Dispose();
            DatabaseThread.Dispose();
        }
    }

    protected virtual async ValueTask DisposeAsyncCore()
    {
        // Falls back to synchronous Dispose when the database offers no async disposal.
        if (Database is IAsyncDisposable asyncDisposable)
        {
            await asyncDisposable.DisposeAsync();
        }
        else
        {
            Database.Dispose();
        }
        // Joining after the database is closed means DisposeAsync completes only once the thread
        // has exited.
        await DatabaseThread.JoinAsync();
    }
}
