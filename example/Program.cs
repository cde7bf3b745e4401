/*
 * Uses the library as a caller does, with its own entity, DbContext (over a SQLite file made anew),
 * MediatR handler and IConfiguration, whose DefaultConnection names the stand-in of stubs/SqlServer.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using OBRETIX.Framework.Domain;
using OBRETIX.Framework.MSSQL.Repository;
using Stubs.SqlServer;

// Scanning the assembly that holds Product registers ProductAddedHandler, so the ProductAdded
// event that the repository publishes reaches it.
using var provider = new ServiceCollection().AddMediatR(cfg => cfg.RegisterServicesFromAssemblyContaining<Product>())
    .BuildServiceProvider();

using var db = new ShopContext();
// Deleting before creating gives a new example.db each run. Product ids therefore start again at
// 1, and the Orders table can be created later without failing.
db.Database.EnsureDeleted();
db.Database.EnsureCreated();
// The repository saves through db and publishes each entity's queued events through the mediator.
var products = new Repository<Product>(db, provider.GetRequiredService<IMediator>());
var none = CancellationToken.None;

var tea = new Product { Name = "Tea", CreatedById = 1 };
// The event waits on the entity. The repository publishes it only after the row is saved, so the
// handler's line prints before the "Inserted" line.
tea.AddDomainEvent(new ProductAdded("Tea"));
// On a fresh file Tea gets id 1 and Coffee gets id 2.
var teaId = await products.InsertAsync(tea, none);
var coffeeId = await products.InsertAsync(new Product { Name = "Coffee", CreatedById = 1 }, none);
Console.WriteLine($"Inserted Tea as {teaId} and Coffee as {coffeeId}");

tea.Name = "Green tea";
// If UpdatedById is left unset, UpdateAsync refuses the entity with an ArgumentException.
tea.UpdatedById = 1;
await products.UpdateAsync(tea, none);
// The delete is soft: Coffee's row stays, flagged as deleted by user 1.
await products.DeleteByIdAsync(coffeeId, 1, none);

// Soft-deleted rows are left out, so this prints only "1 Green tea".
Console.WriteLine("GetAll: " + string.Join(", ", products.GetAll().Select(p => $"{p.Id} {p.Name}")));
// A deleted row is not found, so this prints "null", and the next line prints False.
Console.WriteLine($"GetByIdAsync({coffeeId}): {(await products.GetByIdAsync(coffeeId, none))?.Name ?? "null"}");
Console.WriteLine($"IsExistByIdAsync({coffeeId}): {await products.IsExistByIdAsync(coffeeId, none)}");
// Table still holds the deleted Coffee row, so this prints 2.
Console.WriteLine($"Table count, deleted rows included: {products.Table.Count()}");

try
{
    // CreatedById stays 0, so the insert is refused and nothing is saved.
    await products.InsertAsync(new Product { Name = "Nobody's" }, none);
}
catch (ArgumentException e)
{
    Console.WriteLine($"Refused insert: {e.Message}");
}

// Against a real SQL Server, DefaultConnection names that server instead.
using var server = new SqlServerStandIn("example.db");
// Port is whatever the operating system gave the listener. The server answers only with
// Encrypt=False and never checks the user or password.
var connection = $"Server=127.0.0.1,{server.Port};User Id=example;Password=example;Encrypt=False";
var dapper = new DapperRepository(new ConfigurationBuilder()
    .AddInMemoryCollection([new("ConnectionStrings:DefaultConnection", connection)]).Build());
// Orders goes into the same example.db as Products, because both name that file.
dapper.Execute("CREATE TABLE Orders (Id INTEGER PRIMARY KEY, Customer TEXT, Total INT)");
dapper.Execute("INSERT INTO Orders (Customer, Total) VALUES (@Customer, @Total)",
    new[] { new { Customer = "Ada", Total = 30 }, new { Customer = "Bob", Total = 12 } });
// Ada's 30 and Bob's 12 both exceed 10, so both rows print. A minimum of 20 would leave only Ada.
foreach (var order in await dapper.ExecuteScalarAsync<Order>("SELECT * FROM Orders WHERE Total > @Min", new { Min = 10 }))
{
    Console.WriteLine($"Order {order.Id}: {order.Customer}, {order.Total}");
}
// Both orders are counted, so this prints 2.
Console.WriteLine($"Orders counted: {await dapper.QueryFirstOrDefaultAsync("SELECT COUNT(*) FROM Orders")}");

try
{
    // A configuration without DefaultConnection makes the constructor throw.
    new DapperRepository(new ConfigurationBuilder().Build());
}
catch (Exception e)
{
    Console.WriteLine($"Refused construction: {e.Message}");
}

/// <summary>
/// The property names match the Orders columns, and rows are mapped to Order by those names.
/// </summary>
public class Order
{
    public int Id { get; set; }
    public string Customer { get; set; } = "";
    public int Total { get; set; }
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
    /// <summary>
    /// This is the same relative file that SqlServerStandIn opens, so it depends on the working
    /// directory.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder options) => options.UseSqlite("Data Source=example.db");
}
