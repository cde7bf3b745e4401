/*
 * Contract for a soft-delete store of int-keyed entities: reads leave out deleted rows, and writes
 * save at once and then publish domain events.
 */
using OBRETIX.Framework.Domain;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace OBRETIX.Framework.MSSQL.Repository
{
    public interface IRepository<T> where T : BaseEntity<int>, new()
    {
        /// <summary>
        /// Exposes the raw DbSet with no IsDeleted filter, for queries that need deleted rows or EF
        /// features the other members lack.
        /// </summary>
        public DbSet<T> Table { get; }
        IQueryable<T> GetAll();
        IQueryable<T> FindBy(Expression<Func<T, bool>> filter);
        /// <summary>
        /// A null result means there is no live row with that id.
        /// </summary>
        Task<T> GetByIdAsync(int id, CancellationToken cancellationToken, bool asNoTracking = false);
        Task<bool> IsExistByIdAsync(int id, CancellationToken cancellationToken);
        Task<int> InsertAsync(T entity, CancellationToken cancellationToken);
        Task BulkInsertAsync(List<T> entities, CancellationToken cancellationToken);
        Task UpdateAsync(T entity, CancellationToken cancellationToken);
        Task BulkUpdateAsync(List<T> entities, CancellationToken cancellationToken);
        Task DeleteAsync(T entity, CancellationToken cancellationToken);
        Task DeleteAsync(List<T> entities, int deletedById, CancellationToken cancellationToken);
        Task DeleteByIdAsync(int id, int deletedById, CancellationToken cancellationToken);
    }
}
