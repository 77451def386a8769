/*
 * A generic base for data access over LiteDB, working through a context that supplies typed
 * collections, the raw database and a task factory named DatabaseThread. Most reads and writes,
 * and the transaction calls, are queued on that factory with StartNew and awaited. Specification
 * queries go through ApplySpecification, which hands the collection to
 * LiteDbSpecificationEvaluator; the async wrapper turns the result into a list, and counting,
 * mapping, min, max and grouping then run in memory with compiled expressions. Writes use Upsert,
 * updates stamp the entity's Update time, and nested join queries are walked one level at a time
 * by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using LiteDB;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Privivio.Data.LiteDb.Querying;
using Privivio.Data.Models;
using Privivio.Data.Querying;

namespace Privivio.Data.LiteDb;

/// <summary>
/// Derived classes fix the context type; the DAO disposes that context when it is disposed, so a
/// context should not be shared with something that outlives the DAO.
/// </summary>
public abstract class AbstractLiteDbDao<TDbContext>(TDbContext dbContext, ILogger<AbstractLiteDbDao<TDbContext>> logger) : IDao<TDbContext> where TDbContext: AbstractLiteDbContext, IDaoContext
{
    /// <summary>
    /// A null logger is swapped for NullLogger, so the evaluator in ApplySpecification always
    /// receives a logger.
    /// </summary>
    private readonly ILogger<AbstractLiteDbDao<TDbContext>> _logger = logger ?? new NullLogger<AbstractLiteDbDao<TDbContext>>();

    public TDbContext Context { get; } = dbContext;

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    public virtual async ValueTask DisposeAsync()
    {
        // Task.Run puts the synchronous dispose on the thread pool, not on the DatabaseThread
        // factory.
        await Task.Run(() => Dispose(true));
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Runs synchronously on the caller's thread, not through DatabaseThread. The mapped records
    /// are wrapped with AsQueryable, so the method works on objects in memory; for example, a
    /// method of q =&gt; q.Count() counts the mapped records.
    /// </summary>
    public TReturn SelectMethod<T, TSelect, TReturn>(ISpecification<T> spec, Expression<Func<T, TSelect>> mapper, Expression<Func<IQueryable<TSelect>, TReturn>> method) where T : class, IEntity, new()
    {
        var mapped = ApplySpecification(spec).Select(mapper.Compile()).AsQueryable();
        return method.Compile()(mapped);
    }

    public async Task<T> AddAsync<T>(T entity, CancellationToken cancellationToken = default) where T : class, IEntity, new()
    {
        var dbSet = Context.Set<T>();
        // An existing id is refused before Upsert, which would replace that record.
        if (!await Context.DatabaseThread.Factory.StartNew(() => dbSet.FindById(entity.Id) == null && dbSet.Upsert(entity), cancellationToken))
        {
            // Thrown when FindById finds a record with this id, or when Upsert returns false
            // instead of reporting an insert.
            throw new ArgumentException($"Can't insert {entity.Id}");
        }
        return entity;
    }

    public async Task AddAsync<T>(IEnumerable<T> entities, CancellationToken cancellationToken = default) where T : class, IEntity, new()
    {
        var dbSet = Context.Set<T>();
        // Unlike the single-entity overload, this does no id check, so an entity whose id already
        // exists replaces the stored record. Each entity is its own task, so a failure or
        // cancellation partway leaves the earlier entities written.
        foreach (var entity in entities)
        {
            await Context.DatabaseThread.Factory.StartNew(() => dbSet.Upsert(entity), cancellationToken);
        }
    }

    public async Task<bool> AnyAsync<T>(ISpecification<T> spec, CancellationToken cancellationToken = default) where T : class, IEntity, new()
    {
        // The matching records are loaded into a list first, and Any then runs on that list.
        return (await ApplySpecificationAsync(spec, cancellationToken)).Any();
    }

    public async Task<int> CountAsync<T>(ISpecification<T> spec, CancellationToken cancellationToken = default) where T : class, IEntity, new()
    {
        return (await ApplySpecificationAsync(spec, cancellationToken)).Count();
    }

    public async Task DeleteAsync<T>(ISpecification<T> spec, CancellationToken cancellationToken = default) where T : class, IEntity, new()
    {
        var dbSet = Context.Set<T>();
        // Only Criteria is passed to DeleteMany, so any ordering or paging on the spec has no
        // effect on which records are deleted.
        await Context.DatabaseThread.Factory.StartNew(() => dbSet.DeleteMany(spec.Criteria), cancellationToken);
    }

    public Task DeleteByIdAsync<T>(string id, CancellationToken cancellationToken = default) where T : class, IEntity, new()
    {
        return DeleteAsync(new Specification<T> { Criteria = t => t.Id.Equals(id) }, cancellationToken);
    }

    public Task DeleteByIdAsync<T>(IEnumerable<string> ids, CancellationToken cancellationToken = default) where T : class, IEntity, new()
    {
        // The ids sequence is captured in the expression and is read only when DeleteAsync runs
        // the delete.
        return DeleteAsync(new Specification<T> { Criteria = t => ids.Contains(t.Id) }, cancellationToken);
    }

    public async Task<T> FirstOrDefaultAsync<T>(ISpecification<T> spec, CancellationToken cancellationToken = default) where T : class, IEntity, new()
    {
        // The caller's spec is limited to one record for this query only.
        var (isPagingEnabled, take) = (spec.IsPagingEnabled, spec.Take);
        // The spec object itself is changed until the query returns, so a caller sharing it on
        // another thread would see Take as 1 in the meantime.
        spec.IsPagingEnabled = true;
        spec.Take = 1;
        var result = (await ApplySpecificationAsync(spec, cancellationToken)).FirstOrDefault();
        (spec.IsPagingEnabled, spec.Take) = (isPagingEnabled, take);
        return result;
    }

    public async Task<T> GetByIdAsync<T>(string id, CancellationToken cancellationToken = default) where T : class, IEntity, new()
    {
        var dbSet = Context.Set<T>();
        // FindOne gives null when no record matches the id.
        return await Context.DatabaseThread.Factory.StartNew(() => dbSet.FindOne(t => t.Id.Equals(id)), cancellationToken);
    }

    public IIncludeEvaluator<T> GetIncludeEvaluator<T>() where  T : class, IEntity
    {
        // Include evaluation is not available for this store, and any call to it throws.
        throw new NotSupportedException();
    }

    public async Task<IReadOnlyList<T>> ListAllAsync<T>(CancellationToken cancellationToken = default) where T : class, IEntity, new()
    {
        var dbSet = Context.Set<T>();
        // ToList runs inside the task, so the whole cursor is read through DatabaseThread before
        // the await completes.
        return await Context.DatabaseThread.Factory.StartNew(() => dbSet.FindAll().ToList(), cancellationToken);
    }

    public async Task<IReadOnlyList<T>> ListAsync<T>(ISpecification<T> spec, CancellationToken cancellationToken = default) where T : class, IEntity, new()
    {
        return (await ApplySpecificationAsync(spec, cancellationToken)).ToList();
    }

    public async Task<IReadOnlyList<TS>> SelectAllAsync<T, TS>(Expression<Func<T, TS>> mapper, CancellationToken cancellationToken = default) where T : class, IEntity, new()
    {
        var dbSet = Context.Set<T>();
        // The whole collection is loaded through DatabaseThread; the mapper runs afterwards, in
        // memory on the awaiting thread.
        return (await Context.DatabaseThread.Factory.StartNew(() => dbSet.FindAll().ToList(), cancellationToken)).Select(mapper.Compile()).ToList();
    }

    public async Task<IReadOnlyList<TS>> SelectAsync<T, TS>(ISpecification<T> spec, Expression<Func<T, TS>> mapper, CancellationToken cancellationToken = default) where T : class, IEntity, new()
    {
        return (await ApplySpecificationAsync(spec, cancellationToken)).Select(mapper.Compile()).ToList();
    }

    public async IAsyncEnumerable<TSelect> SelectAsAsyncEnumerable<T, TSelect>(ISpecification<T> spec, Expression<Func<T, TSelect>> mapper, [EnumeratorCancellation]CancellationToken cancellationToken = default) where T : class, IEntity, new()
    {
        // All matching records are loaded before the first item is yielded, so the token only
        // affects that load, not the yielding.
        foreach (var e in (await ApplySpecificationAsync(spec, cancellationToken)).Select(mapper.Compile()))
        {
            yield return e;
        }
    }

    public Task<TS> SelectByIdAsync<T, TS>(string id, Expression<Func<T, TS>> mapper, CancellationToken cancellationToken = default) where T : class, IEntity, new()
    {
        // Goes through SelectFirstOrDefaultAsync, which limits the query to one record, so the
        // result is the default of TS when no id matches.
        return SelectFirstOrDefaultAsync(new Specification<T> { Criteria = e => e.Id == id }, mapper, cancellationToken);
    }

    public async Task<TS> SelectFirstOrDefaultAsync<T, TS>(ISpecification<T> spec, Expression<Func<T, TS>> mapper, CancellationToken cancellationToken = default) where T : class, IEntity, new()
    {
        // As in FirstOrDefaultAsync, the passed spec is limited to one record for this query only.
        var (isPagingEnabled, take) = (spec.IsPagingEnabled, spec.Take);
        spec.IsPagingEnabled = true;
        spec.Take = 1;
        var result = (await ApplySpecificationAsync(spec, cancellationToken)).Select(mapper.Compile()).FirstOrDefault();
        (spec.IsPagingEnabled, spec.Take) = (isPagingEnabled, take);
        return result;
    }

    public async Task<TSelect> MinAsync<T, TSelect>(ISpecification<T> spec, Expression<Func<T, TSelect>> fieldSelector, CancellationToken cancellationToken = default) where T : class, IEntity, new()
    {
        // Enumerable.Min over no records throws InvalidOperationException when TSelect is a
        // non-nullable value type such as int, and returns null for a reference or nullable type.
        return (await ApplySpecificationAsync(spec, cancellationToken)).Min(fieldSelector.Compile());
    }

    public async Task<TSelect> MaxAsync<T, TSelect>(ISpecification<T> spec, Expression<Func<T, TSelect>> fieldSelector, CancellationToken cancellationToken = default) where T : class, IEntity, new()
    {
        return (await ApplySpecificationAsync(spec, cancellationToken)).Max(fieldSelector.Compile());
    }

    public async Task<IReadOnlyList<TS>> SelectGroupBy<T, TKey, TS>(ISpecification<T> spec, Expression<Func<T, TKey>> groupBy, Expression<Func<IGrouping<TKey, T>, TS>> mapper, CancellationToken cancellationToken = default) where T : class, IEntity, new()
    {
        // Grouping and mapping happen in memory, after all records matching the spec have been
        // loaded.
        return (await ApplySpecificationAsync(spec, cancellationToken)).GroupBy(groupBy.Compile()).Select(mapper.Compile()).ToList();
    }

    public async Task TransactionBegin(CancellationToken cancellationToken = default)
    {
        // BeginTrans returns false when a transaction is already open, and that is raised as an
        // exception here.
        if (!await Context.DatabaseThread.Factory.StartNew(() => Context.Database.BeginTrans(), cancellationToken))
        {
            throw new NotSupportedException("Transaction already started");
        }
    }

    public async Task TransactionCommit(CancellationToken cancellationToken = default)
    {
        // Commit's false result, which it reports when there is nothing to commit, is raised as an
        // exception here.
        if (!await Context.DatabaseThread.Factory.StartNew(() => Context.Database.Commit(), cancellationToken))
        {
            throw new NotSupportedException("Transaction can't be committed");
        }
    }

    public Task TransactionMakeSavePoint(string name, CancellationToken cancellationToken = default)
    {
        // Savepoints are not available, and all of the savepoint methods throw.
        throw new NotSupportedException();
    }

    public Task TransactionRemoveSavePoint(string name, CancellationToken cancellationToken = default)
    {
        throw new NotSupportedException();
    }

    public async Task TransactionRollback(CancellationToken cancellationToken = default)
    {
        if (!await Context.DatabaseThread.Factory.StartNew(() => Context.Database.Rollback(), cancellationToken))
        {
            throw new NotSupportedException("Transaction can't be rollback");
        }
    }

    public Task TransactionRollbackToSavePoint(string name, CancellationToken cancellationToken = default)
    {
        throw new NotSupportedException();
    }

    public async Task UpdateAsync<T>(T entity, CancellationToken cancellationToken = default) where T : class, IEntity, new()
    {
        var dbSet = Context.Set<T>();
        // The time is stamped before the upsert, so the stored record carries it. Upsert inserts
        // when the id is absent, so this method can also create records.
        SetUpdateDateOnEntity(entity);
        await Context.DatabaseThread.Factory.StartNew(() => dbSet.Upsert(entity), cancellationToken);
    }

    /// <summary>
    /// Virtual so that a derived class can change how the time is stamped. Every UpdateAsync
    /// overload ends up calling this hook.
    /// </summary>
    protected virtual void SetUpdateDateOnEntity<T>(T entity) where T : class, IEntity, new()
    {
        entity.Update = DateTime.UtcNow;
    }

    public async Task UpdateAsync<T>(IEnumerable<T> entities, CancellationToken cancellationToken = default) where T : class, IEntity, new()
    {
        // Runs one entity at a time with no transaction around the loop, so earlier entities stay
        // written if a later one fails.
        foreach (var e in entities)
        {
            await UpdateAsync(e, cancellationToken);
        }
    }

    public async Task UpdateAsync<T>(ISpecification<T> spec, Action<T> updater, CancellationToken cancellationToken = default) where T : class, IEntity, new()
    {
        // The matches are loaded into a list before any updater runs, so the changes never alter
        // the query while its results are being read.
        var toBeUpdated = (await ApplySpecificationAsync(spec, cancellationToken)).ToList();
        foreach (var t in toBeUpdated)
        {
            InvokeUpdater(updater, t);
        }
        // Each entity goes through SetUpdateDateOnEntity, so the time stamped by the hook replaces
        // the one that InvokeUpdater set.
        await UpdateAsync(toBeUpdated, cancellationToken);
    }

    public async Task<IReadOnlyList<TFinal>> EvaluateJoinQuery<T1, T2, TKey, TSelect, TFinal>(IJoinQuery<T1, T2, TKey, TSelect, TFinal> joinQuery, CancellationToken cancellationToken = default) where T1 : class, IEntity, new() where T2 : class, IEntity, new()
    {
        // Find here runs on the calling thread, not through DatabaseThread. The rows it returns
        // are filtered by Criteria1 again inside EvaluateJoinAsQueryGeneric.
        var firstSet = Context.Set<T1>().Find(joinQuery.Criteria1).AsQueryable();
        var res = EvaluateJoinAsQueryGeneric(firstSet, joinQuery);
        // The result is null when the last cast to IQueryable<TFinal> fails, and an empty list is
        // returned in that case.
        return res != null ? res.ToList() : new List<TFinal>();
    }

    /// <summary>
    /// Joins the source with the second collection on the two key selectors, maps each pair to
    /// TSelect, then passes the joined query on to the child join. This repeats until a query has
    /// no child.
    /// </summary>
    protected IQueryable<TFinal> EvaluateJoinAsQueryGeneric<T1, T2, TKey, TSelect, TFinal>(IQueryable<T1> joinSource, IJoinQuery<T1, T2, TKey, TSelect, TFinal> joinQuery) where T2 : class, IEntity, new()
    {
        if (joinQuery is null)
        {
            // When the source is not already of type TFinal, the as cast gives null.
            return joinSource as IQueryable<TFinal>;
        }
        var firstSet = joinSource.Where(joinQuery.Criteria1);
        var secondSet = Context.Set<T2>().Find(joinQuery.Criteria2);
        var joined = firstSet.Join(secondSet, joinQuery.KeySelector1, joinQuery.KeySelector2, joinQuery.Mapper);
        return EvaluateJoinAsQuery<TSelect, TFinal>(joined, joinQuery.Child);
    }

    private IQueryable<TFinal> EvaluateJoinAsQuery<TSelect, TFinal>(IQueryable<TSelect> joinSource, IJoinQuery joinQuery)
    {
        if (joinQuery is null)
        {
            return joinSource as IQueryable<TFinal>;
        }
        var mi = GetType().GetMethod(nameof(EvaluateJoinAsQueryGeneric), BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
        // Takes the first implemented interface that has five type arguments and is assignable to
        // IJoinQuery. For IJoinQuery<Order, Customer, string, OrderView, Report>, those five types
        // become the method's type arguments, so the child's T1 has to match the TSelect produced
        // at the level above.
        var genericTypes = joinQuery.GetType().GetInterfaces().FirstOrDefault(i => i.GenericTypeArguments.Length == 5 && i.IsAssignableTo(typeof(IJoinQuery)))?.GetGenericArguments();
        if (genericTypes == null)
        {
            throw new NotSupportedException("type " + joinQuery.GetType().FullName + " is not IJoinQuery<T1,T2,Tkey,TSelect,TFinal>");
        }
        var generic = mi?.MakeGenericMethod(genericTypes);
        if (generic == null)
        {
            throw new NotSupportedException("type " + joinQuery.GetType().FullName + " is not IJoinQuery<T1,T2,Tkey,TSelect,TFinal>");
        }
        // Invoke calls EvaluateJoinAsQueryGeneric again, which is how the chain of children is
        // walked.
        return generic.Invoke(this, new object[] { joinSource, joinQuery }) as IQueryable<TFinal>;
    }

    #region Private Methods

    protected virtual void Dispose(bool disposing)
    {
        // The disposing flag is ignored, so the context is disposed on every call.
        Context.Dispose();
    }

    /// <summary>
    /// The query is built and read on the context's database thread, so it sees the writes of an open
    /// transaction; the token only prevents the start, not a running query.
    /// </summary>
    protected virtual Task<IEnumerable<T>> ApplySpecificationAsync<T>(ISpecification<T> spec, CancellationToken cancellationToken = default) where T : class, IEntity, new()
    {
        return Context.DatabaseThread.Factory.StartNew<IEnumerable<T>>(() => ApplySpecification(spec).ToList(), cancellationToken);
    }

    protected virtual IEnumerable<T> ApplySpecification<T>(ISpecification<T> spec) where T : class, IEntity, new()
    {
        // The evaluator turns the spec into a query on the collection, and the records are only
        // read when the caller enumerates the result.
        return LiteDbSpecificationEvaluator<T>.GetQuery(Context.Set<T>(), spec, _logger);
    }

    private static void InvokeUpdater<T>(Action<T> updater, T t) where T: class, IEntity, new()
    {
        // The updater runs first, and the stamp after it replaces any Update value the updater
        // set.
        updater.Invoke(t);
        t.Update = DateTime.UtcNow;
    }

    #endregion
}
