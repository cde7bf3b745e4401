/*
 * Uses the library the way a caller does: the caller brings its own entity, its own DbContext (here
 * over a SQLite file made anew each run) and MediatR with one notification handler.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using OBRETIX.Framework.Domain;
using OBRETIX.Framework.MSSQL.Repository;

var services = new ServiceCollection();
services.AddMediatR(cfg => cfg.RegisterServicesFromAssemblyContaining<Product>());
using var provider = services.BuildServiceProvider();

using var db = new ShopContext();
db.Database.EnsureDeleted();
db.Database.EnsureCreated();
var products = new Repository<Product>(db, provider.GetRequiredService<IMediator>());
var none = CancellationToken.None;

var tea = new Product { Name = "Tea", CreatedById = 1 };
tea.AddDomainEvent(new ProductAdded("Tea"));
var teaId = await products.InsertAsync(tea, none);
var coffeeId = await products.InsertAsync(new Product { Name = "Coffee", CreatedById = 1 }, none);
Console.WriteLine($"Inserted Tea as {teaId} and Coffee as {coffeeId}");

tea.Name = "Green tea";
tea.UpdatedById = 1;
await products.UpdateAsync(tea, none);
await products.DeleteByIdAsync(coffeeId, 1, none);

Console.WriteLine("GetAll: " + string.Join(", ", products.GetAll().Select(p => $"{p.Id} {p.Name}")));
Console.WriteLine($"GetByIdAsync({coffeeId}): {(await products.GetByIdAsync(coffeeId, none))?.Name ?? "null"}");
Console.WriteLine($"IsExistByIdAsync({coffeeId}): {await products.IsExistByIdAsync(coffeeId, none)}");
Console.WriteLine($"Table count, deleted rows included: {products.Table.Count()}");

try
{
    await products.InsertAsync(new Product { Name = "Nobody's" }, none);
}
catch (ArgumentException e)
{
    Console.WriteLine($"Refused insert: {e.Message}");
}

public class Product : BaseEntity<int>
{
    public string Name { get; set; } = "";
}

public record ProductAdded(string Name) : INotification;

public class ProductAddedHandler : INotificationHandler<ProductAdded>
{
    public Task Handle(ProductAdded notification, CancellationToken cancellationToken)
    {
        Console.WriteLine($"Event: product {notification.Name} added");
        return Task.CompletedTask;
    }
}

public class ShopContext : DbContext
{
    public DbSet<Product> Products => Set<Product>();
    protected override void OnConfiguring(DbContextOptionsBuilder options) => options.UseSqlite("Data Source=example.db");
}
