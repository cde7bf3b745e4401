/*
 * Tests Repository<Item> over a SQLite file made new for each test, and MediatR finds NotedHandler
 * in this assembly, so published Noted events land in NotedHandler.Seen. Seed inserts the names in
 * bulk and soft-deletes those named "gone" with deleter 9, so tests get both live and deleted
 * rows. Stored reads every row untracked, deleted ones included. It therefore shows what was
 * saved, not the tracked instances.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using OBRETIX.Framework.Domain;
using OBRETIX.Framework.MSSQL.Repository;
using Xunit;

public class Item : BaseEntity<int>
{
    public string Name { get; set; } = "";
}

public record Noted(string Text) : INotification;

public class NotedHandler : INotificationHandler<Noted>
{
    /// <summary>
    /// The handler instances come from the service provider, so the texts are kept in a static
    /// list, which the constructor clears for each test.
    /// </summary>
    public static readonly List<string> Seen = new();
    public Task Handle(Noted notification, CancellationToken cancellationToken)
    {
        Seen.Add(notification.Text);
        // The text is recorded before the throw, so a test can see that the handler ran and that
        // its exception reached the caller.
        return notification.Text == "fail" ? throw new InvalidOperationException() : Task.CompletedTask;
    }
}

public class ItemContext(DbContextOptions options) : DbContext(options)
{
    public DbSet<Item> Items => Set<Item>();
}

public class RepositoryTests
{
    private readonly ItemContext _db;
    private readonly Repository<Item> _repo;
    private readonly CancellationToken _none = CancellationToken.None;

    public RepositoryTests()
    {
        // A temp file per test keeps rows apart between tests, and EnsureCreated builds the Items
        // table in it.
        _db = new ItemContext(new DbContextOptionsBuilder().UseSqlite($"Data Source={Path.GetTempFileName()}").Options);
        _db.Database.EnsureCreated();
        var services = new ServiceCollection().AddMediatR(c => c.RegisterServicesFromAssemblyContaining<Item>());
        _repo = new Repository<Item>(_db, services.BuildServiceProvider().GetRequiredService<IMediator>());
        NotedHandler.Seen.Clear();
    }

    private static Item New(string name, params string[] events)
    {
        // CreatedById is 1 because an insert with 0 is refused.
        var item = new Item { Name = name, CreatedById = 1 };
        foreach (var e in events) item.AddDomainEvent(new Noted(e));
        return item;
    }

    private List<Item> Stored() => _repo.Table.AsNoTracking().ToList();

    /// <summary>
    /// A soft delete must set IsDeleted, clear IsActive and stamp DeletedDate, with the expected
    /// deleter.
    /// </summary>
    private static bool SoftDeleted(Item x, int by) => x is { IsDeleted: true, IsActive: false, DeletedDate: not null } && x.DeletedById == by;

    private async Task<List<Item>> Seed(params string[] names)
    {
        var items = names.Select(n => New(n)).ToList();
        await _repo.BulkInsertAsync(items, _none);
        await _repo.DeleteAsync(items.Where(x => x.Name == "gone").ToList(), 9, _none);
        return items;
    }

    [Fact]
    public async Task GetAll_and_FindBy_leave_out_deleted_rows_that_Table_shows()
    {
        await Seed("a", "gone", "b");
        // "gone" is hidden from GetAll and FindBy, yet Table still counts 3 rows.
        Assert.Equal(["a", "b"], _repo.GetAll().Select(x => x.Name));
        Assert.Equal(["b"], _repo.FindBy(x => x.Name != "a").Select(x => x.Name));
        Assert.Equal(3, _repo.Table.Count());
    }

    [Fact]
    public async Task GetByIdAsync_and_IsExistByIdAsync_see_live_rows_only()
    {
        var items = await Seed("a", "gone");
        // The tracked instance comes back unless asNoTracking is set, which gives a new object.
        Assert.Same(items[0], await _repo.GetByIdAsync(items[0].Id, _none));
        Assert.NotSame(items[0], await _repo.GetByIdAsync(items[0].Id, _none, asNoTracking: true));
        Assert.Null(await _repo.GetByIdAsync(items[1].Id, _none));
        Assert.True(await _repo.IsExistByIdAsync(items[0].Id, _none));
        Assert.False(await _repo.IsExistByIdAsync(items[1].Id, _none));
    }

    [Fact]
    public async Task InsertAsync_saves_returns_id_then_publishes_and_clears_events()
    {
        var item = New("a", "first", "second");
        Assert.Equal(await _repo.InsertAsync(item, _none), Assert.Single(Stored()).Id);
        // Events are published in the order they were queued, then cleared.
        Assert.Equal(["first", "second"], NotedHandler.Seen);
        Assert.Empty(item.DomainEvents);
    }

    [Fact]
    public async Task BulkInsertAsync_saves_all_and_publishes_in_list_order()
    {
        await _repo.BulkInsertAsync([New("a", "a1", "a2"), New("b", "b1")], _none);
        Assert.Equal(2, Stored().Count);
        // Events follow list order, then queue order within each entity.
        Assert.Equal(["a1", "a2", "b1"], NotedHandler.Seen);
    }

    [Fact]
    public async Task UpdateAsync_stamps_saves_and_publishes()
    {
        var item = (await Seed("a"))[0];
        item.Name = "changed";
        item.UpdatedById = 2;
        item.AddDomainEvent(new Noted("updated"));
        await _repo.UpdateAsync(item, _none);
        Assert.True(Stored() is [{ Name: "changed", UpdatedDate: not null }]);
        Assert.Equal(["updated"], NotedHandler.Seen);
    }

    [Fact]
    public async Task BulkUpdateAsync_stamps_and_saves_each()
    {
        var items = await Seed("a", "b");
        items.ForEach(x => x.Name += "!");
        await _repo.BulkUpdateAsync(items, _none);
        // "a!" and "b!" have length 2, so every name was saved and every UpdatedDate stamped.
        Assert.All(Stored(), x => Assert.True(x is { Name.Length: 2, UpdatedDate: not null }));
    }

    [Fact]
    public async Task DeleteAsync_soft_deletes_one_entity()
    {
        var item = (await Seed("a"))[0];
        // This overload takes the deleter from the entity's own DeletedById.
        item.DeletedById = 7;
        await _repo.DeleteAsync(item, _none);
        Assert.True(SoftDeleted(Assert.Single(Stored()), 7));
        Assert.Empty(_repo.GetAll());
    }

    [Fact]
    public async Task DeleteAsync_list_stamps_every_entity_and_an_empty_list_publishes_nothing()
    {
        var items = await Seed("a", "b");
        items[1].AddDomainEvent(new Noted("deleted"));
        await _repo.DeleteAsync(items, 7, _none);
        // An empty list neither throws nor publishes, so Seen holds only "deleted".
        await _repo.DeleteAsync(new List<Item>(), 7, _none);
        Assert.All(Stored(), x => Assert.True(SoftDeleted(x, 7)));
        Assert.Equal(["deleted"], NotedHandler.Seen);
    }

    [Fact]
    public async Task DeleteByIdAsync_soft_deletes_a_live_row_and_ignores_a_missing_id()
    {
        var items = await Seed("a");
        await _repo.DeleteByIdAsync(items[0].Id, 7, _none);
        // Id 99 matches no row, and the call returns without an error.
        await _repo.DeleteByIdAsync(99, 8, _none);
        Assert.True(SoftDeleted(Assert.Single(Stored()), 7));
    }

    [Fact]
    public async Task Writes_refuse_unset_audit_ids_and_save_nothing()
    {
        var item = (await Seed("a"))[0];
        // Each call leaves an audit id at 0 or unset: CreatedById, UpdatedById, DeletedById or the
        // deleter argument.
        await Assert.ThrowsAsync<ArgumentException>(() => _repo.InsertAsync(new Item(), _none));
        await Assert.ThrowsAsync<ArgumentException>(() => _repo.UpdateAsync(item, _none));
        await Assert.ThrowsAsync<ArgumentException>(() => _repo.DeleteAsync(item, _none));
        await Assert.ThrowsAsync<ArgumentException>(() => _repo.DeleteAsync([item], 0, _none));
        await Assert.ThrowsAsync<ArgumentException>(() => _repo.DeleteByIdAsync(item.Id, 0, _none));
        Assert.True(Stored() is [{ UpdatedDate: null, IsDeleted: false }]);
    }

    [Fact]
    public async Task Events_go_out_only_after_a_successful_save_and_stay_queued_when_a_handler_throws()
    {
        // A null Name breaks the required column, so the save fails and "unsaved" is never
        // published.
        await Assert.ThrowsAsync<DbUpdateException>(() => _repo.InsertAsync(New(null!, "unsaved"), _none));
        // Clearing drops the failed Added entity, which the next save would otherwise retry and
        // fail on again.
        _db.ChangeTracker.Clear();
        var item = New("a", "fail");
        // The save succeeds and the handler then throws, so the row is stored but the event stays
        // queued.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _repo.InsertAsync(item, _none));
        Assert.Single(Stored());
        Assert.Equal(["fail"], NotedHandler.Seen);
        Assert.Single(item.DomainEvents);
    }
}
