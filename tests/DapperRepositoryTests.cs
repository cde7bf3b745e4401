/*
 * Runs DapperRepository against a SqlServerStandIn over a new temp file, and xUnit builds a new
 * instance for each test, so each test starts with only an empty Rows table. Dispose then stops
 * the listener. The Item type from RepositoryTests serves as the row type for mapping.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using OBRETIX.Framework.MSSQL.Repository;
using Stubs.SqlServer;
using Xunit;

public class DapperRepositoryTests : IDisposable
{
    /// <summary>
    /// GetTempFileName leaves an empty file, which SQLite opens as an empty database.
    /// </summary>
    private readonly SqlServerStandIn _server = new(Path.GetTempFileName());
    private readonly DapperRepository _dapper;

    public DapperRepositoryTests()
    {
        var connection = $"Server=127.0.0.1,{_server.Port};User Id=test;Password=test;Encrypt=False";
        _dapper = new DapperRepository(Configuration(connection));
        _dapper.Execute("CREATE TABLE Rows (Id INT, Name TEXT)");
    }

    public void Dispose() => _server.Dispose();

    /// <summary>
    /// A null connection leaves DefaultConnection without a value, which is the missing case in the
    /// last test.
    /// </summary>
    private static IConfiguration Configuration(string? connection) => new ConfigurationBuilder()
        .AddInMemoryCollection([new("ConnectionStrings:DefaultConnection", connection)]).Build();

    [Fact]
    public async Task Execute_runs_a_command_with_parameters()
    {
        _dapper.Execute("INSERT INTO Rows VALUES (@Id, @Name)", new { Id = 1, Name = (string?)null });
        // The null Name must be stored as a database null, so exactly one row matches IS NULL.
        Assert.Equal(1, await _dapper.QueryFirstOrDefaultAsync("SELECT COUNT(*) FROM Rows WHERE Name IS NULL"));
    }

    [Fact]
    public async Task ExecuteScalarAsync_maps_every_row_to_T()
    {
        _dapper.Execute("INSERT INTO Rows VALUES (1, 'a'), (2, 'b'), (3, 'c')");
        // Id > 1 keeps rows 2 and 3, and each row is mapped to Item by its Id and Name columns.
        var rows = await _dapper.ExecuteScalarAsync<Item>("SELECT * FROM Rows WHERE Id > @Id", new { Id = 1 });
        Assert.Equal(["2 b", "3 c"], rows.Select(r => $"{r.Id} {r.Name}"));
    }

    [Fact]
    public async Task QueryFirstOrDefaultAsync_reads_the_first_column_of_the_first_row_or_0()
    {
        _dapper.Execute("INSERT INTO Rows VALUES (7, 'a'), (8, 'b')");
        // Both rows match, so the first column of the first row gives 7. A query with no rows
        // gives 0.
        Assert.Equal(7, await _dapper.QueryFirstOrDefaultAsync("SELECT Id, Name FROM Rows WHERE Name >= @Name", new { Name = "a" }));
        Assert.Equal(0, await _dapper.QueryFirstOrDefaultAsync("SELECT Id FROM Rows WHERE Id = 0"));
    }

    [Fact]
    public async Task A_failing_statement_surfaces_as_a_SqlException()
    {
        // The server's error must reach the caller as a SqlException, on the async path and on the
        // sync path alike.
        await Assert.ThrowsAsync<SqlException>(() => _dapper.ExecuteScalarAsync<Item>("SELECT * FROM Missing"));
        Assert.Throws<SqlException>(() => _dapper.Execute("DELETE FROM Missing"));
    }

    [Fact]
    public void A_missing_DefaultConnection_makes_the_constructor_throw()
    {
        // Assert.Throws matches the exact type, so a subclass of Exception would fail this test.
        Assert.Throws<Exception>(() => new DapperRepository(Configuration(null)));
    }
}
