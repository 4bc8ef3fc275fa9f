/*
 * Generic asynchronous data-access contract for one entity type: adding, filtered reads and
 * counts, updating, hard and soft deleting, and bulk writes. Entity-specific repository interfaces
 * close TEntity on one model type and add their own queries.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace SessionLimit.Data.Repository.DataAccess
{
    /// <summary>
    /// TEntity must be a class with a public parameterless constructor.
    /// </summary>
    public interface IRepository<TEntity> where TEntity : class, new()
    {
        Task<TEntity> Add(TEntity entity);
        Task<IEnumerable<TEntity>> AddRange(IEnumerable<TEntity> pEntities);
        /// <summary>
        /// Filters arrive as expression trees rather than compiled delegates, and related
        /// properties are named as strings, so callers may pass none.
        /// </summary>
        Task<TEntity> Get(Expression<Func<TEntity, bool>> filter, params string[] includeProperties);
        Task<List<TEntity>> GetList(Expression<Func<TEntity, bool>> filter, params string[] includeProperties);
        Task<int> GetCount(Expression<Func<TEntity, bool>> filter);
        Task<TEntity> Update(TEntity pEntity);
        Task<IEnumerable<TEntity>> UpdateRange(IEnumerable<TEntity> pEntities);
        /// <summary>
        /// Removes the rows for good.
        /// </summary>
        Task<bool> DeleteRange(IEnumerable<TEntity> pEntities);
        /// <summary>
        /// Sets IsDeleted to 1 and saves; null as in UpdateRange.
        /// </summary>
        Task<IEnumerable<TEntity>> SoftDeleteRange(IEnumerable<TEntity> pEntities);
        Task<bool> BulkInsertAsync(IEnumerable<TEntity> pEntities);
        Task<bool> BulkUpdateAsync(IEnumerable<TEntity> pEntities, List<string> propertiesToInclude = null);
    }
}
