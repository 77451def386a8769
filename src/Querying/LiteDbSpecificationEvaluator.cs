/*
 * Turns a specification into LiteDB results. Includes are applied to the collection first, paging
 * becomes a skip and take, and the criteria then run in LiteDB or, when ordering is set, in
 * memory. If a logger is given, it is warned whenever ordering forces the in-memory path.
 */
using LiteDB;
using Microsoft.Extensions.Logging;
using Privivio.Data.Models;
using Privivio.Data.Querying;

namespace Privivio.Data.LiteDb.Querying;

public static class LiteDbSpecificationEvaluator<T> where T: IEntity
{
    public static IEnumerable<T> GetQuery(ILiteCollection<T> inputQuery, ISpecification<T> specification, ILogger? logger = null)
    {
        CompatibilityCheck(specification,logger);
        
        // Falls back to the original collection if Includes yields null.
        var query  = Includes(specification, inputQuery) ?? inputQuery;
        var skip = specification.IsPagingEnabled ? specification.Skip : 0;
        // Without paging, skip 0 and take int.MaxValue return every match.
        var take = specification.IsPagingEnabled ? specification.Take : int.MaxValue;
        
        return Criteria(specification, query ,skip, take);
    }

    private static void CompatibilityCheck(ISpecification<T> specification, ILogger? logger)
    {
        if(specification.GetOrderByData() == null)
            return;

        if (logger == null)
            return;
        
        logger.LogWarning("Ordering is not supported by liteDb, performance may be impacted");
    }

    private static IEnumerable<T> Criteria(ISpecification<T> specification, ILiteCollection<T> query, int skip = 0,int take = int.MaxValue)
    {
        var orderByData = specification.GetOrderByData();
        if (orderByData != null)
        {
            // Ordering is not pushed to LiteDB, so every matching document is loaded and then
            // sorted in memory. A null criteria matches all documents.
            var matches = query.Find(specification.Criteria ?? (e => true), 0, int.MaxValue);

            var result = orderByData.IsDescending
                ? matches.OrderByDescending(orderByData.Expression.Compile())
                : matches.OrderBy(orderByData.Expression.Compile());
            
            // Apply ThenBy clauses
            var currentOrder = orderByData.ThenByData;
            // Walks the ThenByData chain, adding each key as a tiebreaker for the ones before it.
            // For example, Name then Age sorts equal names by age.
            while (currentOrder != null)
            {
                result = currentOrder.IsDescending
                    ? result.ThenByDescending(currentOrder.Expression.Compile())
                    : result.ThenBy(currentOrder.Expression.Compile());
                currentOrder = currentOrder.ThenByData;
            }
            // Apply Skip and Take
            return result.Skip(skip).Take(take);
        }
        
        
        // Filter, skip and take all go to Find, so LiteDB does the paging itself.
        return query.Find(specification.Criteria?? (e => true),skip,take);
    }

    private static ILiteCollection<T> IncludeGeneric<TInclude>(ILiteCollection<T> query, IIncludeInformation includeInformation)
    {
        // Only a single include level is supported; a nested then-include throws.
        if (includeInformation.ThenIncludeInformation != null )
        {
            throw new NotSupportedException("Then include is not supported by liteDb");
        }

        
            return query.Include(includeInformation.GetExpression<T,TInclude>());
    }
    
    private static ILiteCollection<T> Includes(ISpecification<T> specification, ILiteCollection<T> query)
    {
        foreach (var includeInformation in specification.GetIncludeInformations())
        {
            var method = typeof(LiteDbSpecificationEvaluator<T>)
                .GetMethod(nameof(IncludeGeneric),
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Static);
            
           
            // The include type is known only at runtime, so IncludeGeneric is closed over it
            // through reflection.
            var genericMethod = method?.MakeGenericMethod(includeInformation.GetIncludeType());
            // DoNotWrapExceptions lets NotSupportedException reach the caller unwrapped. Each
            // include's result feeds the next.
            query = genericMethod?.Invoke(null, System.Reflection.BindingFlags.DoNotWrapExceptions, null, [query, includeInformation], null) as ILiteCollection<T>;
        }

        return query;
    }
}
