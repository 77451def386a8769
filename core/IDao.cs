/*
 * Declares the data-access contract over an IDaoContext: adding, reading, counting, updating and
 * deleting IEntity records by string Id or by an ISpecification, projecting them through mapper
 * expressions, aggregating and grouping them, evaluating chained two-set joins, and bracketing
 * work in explicit transactions. Every entity type must be a class with a parameterless
 * constructor implementing IEntity. The DAO is disposable, and the tests expect disposing it to
 * dispose its context's database as well.
 */
using System.Linq.Expressions;
using Privivio.Data.Models;
using Privivio.Data.Querying;

namespace Privivio.Data;

public interface IDao<TDbContext> : IDisposable, IAsyncDisposable where TDbContext : IDaoContext
{
    TDbContext Context { get; }

    /// <summary>
    /// The LiteDB tests expect an ArgumentException when the Id is already stored, with the stored
    /// record left unchanged.
    /// </summary>
    Task<T> AddAsync<T>(T entity, CancellationToken cancellationToken = default) where T : class, IEntity, new();

    Task AddAsync<T>(IEnumerable<T> entities, CancellationToken cancellationToken = default) where T : class, IEntity, new();

    Task<bool> AnyAsync<T>(ISpecification<T> spec, CancellationToken cancellationToken = default) where T : class, IEntity, new();

    Task<int> CountAsync<T>(ISpecification<T> spec, CancellationToken cancellationToken = default) where T : class, IEntity, new();

    Task DeleteAsync<T>(ISpecification<T> spec, CancellationToken cancellationToken = default) where T : class, IEntity, new();

    Task DeleteByIdAsync<T>(string id, CancellationToken cancellationToken = default) where T : class, IEntity, new();

    Task DeleteByIdAsync<T>(IEnumerable<string> ids, CancellationToken cancellationToken = default) where T : class, IEntity, new();

    Task<T> FirstOrDefaultAsync<T>(ISpecification<T> spec, CancellationToken cancellationToken = default) where T : class, IEntity, new();

    /// <summary>
    /// The return type is not nullable, yet the tests expect null for an Id that is not stored.
    /// </summary>
    Task<T> GetByIdAsync<T>(string id, CancellationToken cancellationToken = default) where T : class, IEntity, new();

    IIncludeEvaluator<T> GetIncludeEvaluator<T>() where T : class, IEntity;

    Task<IReadOnlyList<T>> ListAllAsync<T>(CancellationToken cancellationToken = default) where T : class, IEntity, new();

    Task<IReadOnlyList<T>> ListAsync<T>(ISpecification<T> spec, CancellationToken cancellationToken = default) where T : class, IEntity, new();

    Task<IReadOnlyList<TS>> SelectAllAsync<T, TS>(Expression<Func<T, TS>> mapper, CancellationToken cancellationToken = default) where T : class, IEntity, new();

    Task<IReadOnlyList<TS>> SelectAsync<T, TS>(ISpecification<T> spec, Expression<Func<T, TS>> mapper, CancellationToken cancellationToken = default) where T : class, IEntity, new();

    IAsyncEnumerable<TSelect> SelectAsAsyncEnumerable<T, TSelect>(ISpecification<T> spec, Expression<Func<T, TSelect>> mapper, CancellationToken cancellationToken = default) where T : class, IEntity, new();

    Task<TS> SelectByIdAsync<T, TS>(string id, Expression<Func<T, TS>> mapper, CancellationToken cancellationToken = default) where T : class, IEntity, new();

    Task<TS> SelectFirstOrDefaultAsync<T, TS>(ISpecification<T> spec, Expression<Func<T, TS>> mapper, CancellationToken cancellationToken = default) where T : class, IEntity, new();

    /// <summary>
    /// Runs synchronously: the matching records are mapped, and method is applied to the resulting
    /// IQueryable, e.g. ages =&gt; ages.Sum() over team t1's ages 30, 25 and 25 gives 80.
    /// </summary>
    TReturn SelectMethod<T, TSelect, TReturn>(ISpecification<T> spec, Expression<Func<T, TSelect>> mapper, Expression<Func<IQueryable<TSelect>, TReturn>> method) where T : class, IEntity, new();

    Task<TSelect> MinAsync<T, TSelect>(ISpecification<T> spec, Expression<Func<T, TSelect>> fieldSelector, CancellationToken cancellationToken = default) where T : class, IEntity, new();

    Task<TSelect> MaxAsync<T, TSelect>(ISpecification<T> spec, Expression<Func<T, TSelect>> fieldSelector, CancellationToken cancellationToken = default) where T : class, IEntity, new();

    /// <summary>
    /// groupBy partitions the matching records and mapper turns each IGrouping into one result; the
    /// tests see groups in the order their keys first appear.
    /// </summary>
    Task<IReadOnlyList<TS>> SelectGroupBy<T, TKey, TS>(ISpecification<T> spec, Expression<Func<T, TKey>> groupBy, Expression<Func<IGrouping<TKey, T>, TS>> mapper, CancellationToken cancellationToken = default) where T : class, IEntity, new();

    /// <summary>
    /// The tests expect a second Begin while one is open, or a Commit with none open, to throw
    /// NotSupportedException.
    /// </summary>
    Task TransactionBegin(CancellationToken cancellationToken = default);

    Task TransactionCommit(CancellationToken cancellationToken = default);

    Task TransactionMakeSavePoint(string name, CancellationToken cancellationToken = default);

    Task TransactionRemoveSavePoint(string name, CancellationToken cancellationToken = default);

    Task TransactionRollback(CancellationToken cancellationToken = default);

    Task TransactionRollbackToSavePoint(string name, CancellationToken cancellationToken = default);

    Task UpdateAsync<T>(T entity, CancellationToken cancellationToken = default) where T : class, IEntity, new();

    Task UpdateAsync<T>(IEnumerable<T> entities, CancellationToken cancellationToken = default) where T : class, IEntity, new();

    /// <summary>
    /// updater mutates each matching record in place before it is stored, e.g. p =&gt; p.Age += 1
    /// raises every match by one.
    /// </summary>
    Task UpdateAsync<T>(ISpecification<T> spec, Action<T> updater, CancellationToken cancellationToken = default) where T : class, IEntity, new();

    /// <summary>
    /// The tests expect a chain's results to come from its Child's Mapper, and a Child with no join
    /// of its own to be refused with NotSupportedException.
    /// </summary>
    Task<IReadOnlyList<TFinal>> EvaluateJoinQuery<T1, T2, TKey, TSelect, TFinal>(IJoinQuery<T1, T2, TKey, TSelect, TFinal> joinQuery, CancellationToken cancellationToken = default) where T1 : class, IEntity, new() where T2 : class, IEntity, new();
}
