/*
 * Runs raw SQL text against the connection string named DefaultConnection. Every call opens its
 * own SqlConnection and closes it before returning, so calls share no connection or transaction.
 * Dapper binds the members of the optional parameter object to the named placeholders in the
 * command.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using System.Data;

namespace OBRETIX.Framework.MSSQL.Repository
{
    public class DapperRepository : IDapperRepository
    {
        private readonly IConfiguration _configuration;
        private readonly string _connectionString;
        public DapperRepository(IConfiguration configuration)
        {
            _configuration = configuration;
            // The lookup runs once, at construction, so a missing DefaultConnection entry fails
            // when the repository is created rather than at the first query.
            _connectionString = _configuration.GetConnectionString("DefaultConnection") ?? throw new Exception("Undefined DapperRepository ConnectionString");
        }

        /// <summary>
        /// Despite its name, this maps every row of the result to T and returns them all. Dapper
        /// buffers by default, so the rows are already in memory before the connection closes.
        /// </summary>
        public async Task<IEnumerable<T>> ExecuteScalarAsync<T>(string command, object? param = null) where T : class
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(_connectionString))
                {
                    var query = await connection.QueryAsync<T>(command, param, null, null, CommandType.Text);

                    await connection.CloseAsync();
                    await connection.DisposeAsync();

                    return query;
                }
            }
            catch
            {
                throw;
            }
        }
        public void Execute(string command, object? param = null)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(_connectionString))
                {
                    connection.Execute(command, param, null, null, CommandType.Text);

                    connection.Close();
                    connection.Dispose();
                }
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// Reads only the first column of the first row as an int. An empty result gives 0, the
        /// default for int.
        /// </summary>
        public async Task<int> QueryFirstOrDefaultAsync(string command, object? param = null)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(_connectionString))
                {
                    var query = await connection.QueryFirstOrDefaultAsync<int>(command, param, null, null, CommandType.Text);

                    await connection.CloseAsync();
                    await connection.DisposeAsync();

                    return query;
                }
            }
            catch
            {
                throw;
            }
        }
    }
}
