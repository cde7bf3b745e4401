/*
 * Base of every entity the repository stores: the key, the active and soft-delete flags, the audit
 * ids and dates the repository checks and stamps, and the domain events queued on the entity until
 * the repository publishes them, in order, after a save. A new entity starts active and not deleted.
 */
using MediatR;

namespace OBRETIX.Framework.Domain
{
    public abstract class BaseEntity<TKey>
    {
        private readonly List<INotification> _domainEvents = new();

        public TKey Id { get; set; } = default!;
        public bool IsActive { get; set; } = true;
        public bool IsDeleted { get; set; }
        public int CreatedById { get; set; }
        public int? UpdatedById { get; set; }
        public DateTime? UpdatedDate { get; set; }
        public int? DeletedById { get; set; }
        public DateTime? DeletedDate { get; set; }

        public IReadOnlyCollection<INotification> DomainEvents => _domainEvents.AsReadOnly();
        public void AddDomainEvent(INotification domainEvent) => _domainEvents.Add(domainEvent);
        public void ClearDomainEvents() => _domainEvents.Clear();
    }
}
