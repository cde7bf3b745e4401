/*
 * Contract for running raw SQL text, with an optional parameter object, on a new connection for
 * each call.
 */
namespace OBRETIX.Framework.MSSQL.Repository
{
    public interface IDapperRepository
    {
        Task<IEnumerable<T>> ExecuteScalarAsync<T>(string command, object? param = null) where T : class;
        void Execute(string command, object? param = null);
        Task<int> QueryFirstOrDefaultAsync(string command, object? param = null);
    }
}
