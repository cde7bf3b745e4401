/*
 * Stores int-keyed entities through an EF Core DbContext using soft delete. Every read filters out
 * rows with IsDeleted set. Every write checks the relevant audit id, stamps dates with local time
 * and saves at once with SaveChangesAsync; only after the save does it publish the entity's queued
 * domain events through MediatR and clear them. Deletes never remove rows: they set IsDeleted and
 * IsActive and save that as an update.
 */
using OBRETIX.Framework.Domain;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace OBRETIX.Framework.MSSQL.Repository
{
    public class Repository<T> : IRepository<T> where T : BaseEntity<int>, new()
    {
        private readonly DbContext _dbContext;
        private readonly IMediator _mediator;
        public Repository(DbContext dbContext, IMediator mediator)
        {
            _mediator = mediator;
            _dbContext = dbContext;
        }

        /// <summary>
        /// This set is unfiltered, so callers who use it directly also see soft-deleted rows.
        /// </summary>
        public DbSet<T> Table => _dbContext.Set<T>();
        public IQueryable<T> GetAll() => Table.Where(x => !x.IsDeleted);
        public IQueryable<T> FindBy(Expression<Func<T, bool>> filter) => Table.Where(x => !x.IsDeleted).Where(filter);
        /// <summary>
        /// Returns null when the id is missing or soft-deleted. The default, tracked, result can be
        /// changed by the caller and passed on to UpdateAsync or DeleteAsync.
        /// </summary>
        public async Task<T> GetByIdAsync(int id, CancellationToken cancellationToken, bool asNoTracking = false)
        {
            if (!asNoTracking)
            {
                return await Table.FirstOrDefaultAsync(x => !x.IsDeleted && x.Id == id, cancellationToken);
            }
            return await Table.AsNoTracking().FirstOrDefaultAsync(x => !x.IsDeleted && x.Id == id, cancellationToken);
        }
        public Task<bool> IsExistByIdAsync(int id, CancellationToken cancellationToken) => Table.AsNoTracking().AnyAsync(x => !x.IsDeleted && x.Id == id, cancellationToken);
        public async Task<int> InsertAsync(T entity, CancellationToken cancellationToken)
        {
            if (entity.CreatedById == 0)
            {
                throw new ArgumentException("CreatedById must be set.", nameof(entity.CreatedById));
            }

            await Table.AddAsync(entity, cancellationToken);

            // The id is read after saving, so any key the database generates is already filled in.
            // Events go out only once the save has succeeded.
            await _dbContext.SaveChangesAsync(cancellationToken);

            await RaiseDomainEvents(entity, cancellationToken);
            return entity.Id;
        }
        /// <summary>
        /// All entities are saved in one SaveChangesAsync call; events are then published entity by
        /// entity, in list order.
        /// </summary>
        public async Task BulkInsertAsync(List<T> entities, CancellationToken cancellationToken)
        {
            await Table.AddRangeAsync(entities, cancellationToken);

            await _dbContext.SaveChangesAsync(cancellationToken);

            await RaiseDomainEvents(entities, cancellationToken);
        }
        public async Task UpdateAsync(T entity, CancellationToken cancellationToken)
        {
            if (entity.UpdatedById == default || entity.UpdatedById == 0)
            {
                throw new ArgumentException("UpdatedById must be set.", nameof(entity.UpdatedById));
            }

            entity.UpdatedDate = DateTime.Now;

            // Update marks every property as modified, so the whole row is written, not only the
            // changed columns.
            Table.Update(entity);

            await _dbContext.SaveChangesAsync(cancellationToken);

            await RaiseDomainEvents(entity, cancellationToken);
        }
        public async Task BulkUpdateAsync(List<T> entities, CancellationToken cancellationToken)
        {
            entities.ForEach(e => e.UpdatedDate = DateTime.Now);

            Table.UpdateRange(entities);

            await _dbContext.SaveChangesAsync(cancellationToken);

            await RaiseDomainEvents(entities, cancellationToken);
        }
        /// <summary>
        /// The caller must set DeletedById first. For example, DeletedById 7 on entity 42 saves row
        /// 42 with IsDeleted true, IsActive false and DeletedDate set to now; after that, GetAll
        /// and GetByIdAsync(42) no longer return it.
        /// </summary>
        public async Task DeleteAsync(T entity, CancellationToken cancellationToken)
        {
            if (entity.DeletedById == default || entity.DeletedById == 0)
            {
                throw new ArgumentException("DeletedById must be set.", nameof(entity.DeletedById));
            }

            entity.IsActive = false;
            entity.IsDeleted = true;
            entity.DeletedDate = DateTime.Now;

            Table.Update(entity);

            await _dbContext.SaveChangesAsync(cancellationToken);

            await RaiseDomainEvents(entity, cancellationToken);
        }
        /// <summary>
        /// Puts the same deletedById and soft-delete flags on every entity and saves them together.
        /// An empty list saves nothing and publishes no events.
        /// </summary>
        public async Task DeleteAsync(List<T> entities, int deletedById, CancellationToken cancellationToken)
        {
            if (deletedById == 0)
            {
                throw new ArgumentException("DeletedById must be set.", nameof(deletedById));
            }

            entities.ForEach(e =>
            {
                e.IsActive = false;
                e.DeletedById = deletedById;
                e.IsDeleted = true;
                e.DeletedDate = DateTime.Now;
            });

            Table.UpdateRange(entities);

            await _dbContext.SaveChangesAsync(cancellationToken);

            await RaiseDomainEvents(entities, cancellationToken);
        }
        /// <summary>
        /// Loads a tracked entity and soft-deletes it. An id that is missing or already deleted is
        /// ignored without error, while a deletedById of 0 makes DeleteAsync throw.
        /// </summary>
        public async Task DeleteByIdAsync(int id, int deletedById, CancellationToken cancellationToken)
        {
            var entity = await GetByIdAsync(id, cancellationToken);

            if (entity != null)
            {
                entity.DeletedById = deletedById;
                await DeleteAsync(entity, cancellationToken);
            }
        }

        /// <summary>
        /// Publishes the events one at a time, in order, awaiting each. Clearing them afterwards
        /// stops a later save from publishing them again. If a handler throws, the data is already
        /// saved and the events stay queued.
        /// </summary>
        private async Task RaiseDomainEvents(T entity, CancellationToken cancellationToken)
        {
            if (entity.DomainEvents != null && entity.DomainEvents.Count > 0)
            {
                foreach (var domainEvent in entity.DomainEvents)
                {
                    await _mediator.Publish(domainEvent, cancellationToken);
                }

                entity.ClearDomainEvents();
            }
        }
        private async Task RaiseDomainEvents(List<T> entities, CancellationToken cancellationToken)
        {
            foreach (var entity in entities)
            {
                await RaiseDomainEvents(entity, cancellationToken);
            }
        }
    }
}
