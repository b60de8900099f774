using Microsoft.Data.SqlClient;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Administration.Data.Contracts
{
    /// <summary>
    /// Interface for a connection provider service, used to manage database connections and execute queries asynchronously.
    /// </summary>
    public interface IConnectionProvider
    {
        /// <summary>
        /// Retrieves an open SQL connection.
        /// </summary>
        /// <returns>An open SQL connection.</returns>
        SqlConnection GetOpenConnection();

        /// <summary>
        /// Retrieves an open SQL connection asynchronously.
        /// </summary>
        /// <returns>A task representing an open SQL connection.</returns>
        Task<SqlConnection> GetOpenConnectionAsync();

        /// <summary>
        /// Executes a query on the database and maps the full result set onto 
        /// an object of outbound type T.
        /// </summary>
        /// <typeparam name="T">The outbound type of the result.</typeparam>
        /// <param name="query">The query to execute.</param>
        /// <param name="parameters">Optional parameters for the query.</param>
        /// <returns>The result of the query.</returns>
        Task<T> ExecuteQueryAsync<T>(string query, params SqlParameter[] parameters) where T : new();

        /// <summary>
        /// Executes a query on the database and maps the full result set onto 
        /// an object of outbound type T.
        /// </summary>
        /// <typeparam name="T">The outbound type of the result.</typeparam>
        /// <param name="query">The query to execute.</param>
        /// <param name="parameters">Optional parameters for the query.</param>
        /// <returns>The result of the query.</returns>
        T ExecuteQuery<T>(string query, params SqlParameter[] parameters) where T : new();

        /// <summary>
        /// Executes a query on the database and maps the full result set onto
        /// a list of objects of outbound type T.
        /// </summary>
        /// <typeparam name="T">The outbound type of the elements in the result list.</typeparam>
        /// <param name="query">The query to execute.</param>
        /// <param name="parameters">Optional parameters for the query.</param>
        /// <returns>The result of the query as a list.</returns>
        Task<List<T>> ExecuteListQueryAsync<T>(string query, SqlParameter[] parameters = null, int? timeout = null) where T : new();

        /// <summary>
        /// Executes a query on the database and maps the full result set onto
        /// a list of objects of outbound type T, with the parameters given one by one.
        /// </summary>
        Task<List<T>> ExecuteListQueryAsync<T>(string query, params SqlParameter[] parameters) where T : new();

        /// <summary>
        /// Executes a scalar query asynchronously on the database connection and returns the result as the specified type.
        /// </summary>
        /// <typeparam name="T">The type of the result to return.</typeparam>
        /// <param name="query">The query to execute.</param>
        /// <param name="parameters">Optional parameters for the query.</param>
        /// <returns>The result of the query as the specified type.</returns>
        Task<T> ExecuteScalarAsync<T>(string query, params SqlParameter[] parameters);

        /// <summary>
        /// Executes a scalar query on the database connection and returns the result as the specified type.
        /// </summary>
        /// <typeparam name="T">The type of the result to return.</typeparam>
        /// <param name="query">The query to execute.</param>
        /// <param name="parameters">Optional parameters for the query.</param>
        /// <returns>The result of the query as the specified type.</returns>
        T ExecuteScalar<T>(string query, params SqlParameter[] parameters);

        /// <summary>
        /// Executes a query with no return type asynchronously on the database connection.
        /// </summary>
        /// <param name="query">The query to execute.</param>
        /// <param name="parameters">Optional parameters for the query.</param>
        Task ExecuteNonQueryAsync(string query, params SqlParameter[] parameters);

        /// <summary>
        /// Executes a non-query stored procedure asynchronously on the database connection.
        /// </summary>
        /// <param name="query">The stored procedure to execute.</param>
        /// <param name="parameters">Optional parameters for the stored procedure.</param>
        Task ExecuteNonQueryStoredProcedureAsync(string query, params SqlParameter[] parameters);

        /// <summary>
        /// Executes a non-query stored procedure on the database connection.
        /// </summary>
        /// <param name="query">The stored procedure to execute.</param>
        /// <param name="parameters">Optional parameters for the stored procedure.</param>
        void ExecuteNonQueryStoredProcedure(string query, params SqlParameter[] parameters);

        /// <summary>
        /// Executes a scalar query stored procedure asynchronously on the database connection and returns the result as the specified type.
        /// </summary>
        /// <typeparam name="T">The type of the result to return.</typeparam>
        /// <param name="storedProcedure">The stored procedure to execute.</param>
        /// <param name="parameters">Optional parameters for the stored procedure.</param>
        /// <returns>The result of the query as the specified type.</returns>
        Task<T> ExecuteScalarStoredProcedureAsync<T>(string storedProcedure, params SqlParameter[] parameters);

        /// <summary>
        /// Executes a scalar query stored procedure on the database connection and returns the result as the specified type.
        /// </summary>
        /// <typeparam name="T">The type of the result to return.</typeparam>
        /// <param name="storedProcedure">The stored procedure to execute.</param>
        /// <param name="parameters">Optional parameters for the stored procedure.</param>
        /// <returns>The result of the query as the specified type.</returns>
        T ExecuteScalarStoredProcedure<T>(string storedProcedure, params SqlParameter[] parameters);

        /// <summary>
        /// Executes a query stored procedure asynchronously on the database connection and maps the full result set onto 
        /// a list of objects of outbound type T.
        /// </summary>
        /// <typeparam name="T">The outbound type of the elements in the result list.</typeparam>
        /// <param name="storedProcedure">The stored procedure to execute.</param>
        /// <param name="parameters">Optional parameters for the stored procedure.</param>
        /// <returns>The result of the query as a list.</returns>
        Task<List<T>> ExecuteListQueryStoredProcedureAsync<T>(string storedProcedure, params SqlParameter[] parameters) where T : new();

        /// <summary>
        /// Executes a query stored procedure on the database connection and maps the full result set onto 
        /// a list of objects of outbound type T.
        /// </summary>
        /// <typeparam name="T">The outbound type of the elements in the result list.</typeparam>
        /// <param name="storedProcedure">The stored procedure to execute.</param>
        /// <param name="parameters">Optional parameters for the stored procedure.</param>
        /// <returns>The result of the query as a list.</returns>
        List<T> ExecuteListQueryStoredProcedure<T>(string storedProcedure, params SqlParameter[] parameters) where T : new();

        /// <summary>
        /// Executes a scalar query stored procedure asynchronously on the database connection and maps the full result set onto 
        /// a list of objects of outbound type T.
        /// </summary>
        /// <typeparam name="T">The outbound type of the elements in the result list.</typeparam>
        /// <param name="storedProcedure">The stored procedure to execute.</param>
        /// <param name="parameters">Optional parameters for the stored procedure.</param>
        /// <returns>The result of the query as a list.</returns>
        Task<List<T>> ExecuteListScalarQueryStoredProcedureAsync<T>(string storedProcedure, params SqlParameter[] parameters);

        /// <summary>
        /// Executes a scalar query stored procedure on the database connection and maps the full result set onto 
        /// a list of objects of outbound type T.
        /// </summary>
        /// <typeparam name="T">The outbound type of the elements in the result list.</typeparam>
        /// <param name="storedProcedure">The stored procedure to execute.</param>
        /// <param name="parameters">Optional parameters for the stored procedure.</param>
        /// <returns>The result of the query as a list.</returns>
        List<T> ExecuteListScalarQueryStoredProcedure<T>(string storedProcedure, params SqlParameter[] parameters);

        /// <summary>
        /// Executes a scalar query stored procedure asynchronously on the database connection and maps the full result set onto 
        /// a list of objects of outbound type T.
        /// </summary>
        /// <typeparam name="T">The outbound type of the elements in the result list.</typeparam>
        /// <param name="storedProcedure">The stored procedure to execute.</param>
        /// <param name="parameters">Optional parameters for the stored procedure.</param>
        /// <returns>The result of the query as a list.</returns>
        Task<List<T>> ExecuteListScalarQueryAsync<T>(string storedProcedure, params SqlParameter[] parameters);

        /// <summary>
        /// Executes a scalar query stored procedure on the database connection and maps the full result set onto 
        /// a list of objects of outbound type T.
        /// </summary>
        /// <typeparam name="T">The outbound type of the elements in the result list.</typeparam>
        /// <param name="storedProcedure">The stored procedure to execute.</param>
        /// <param name="parameters">Optional parameters for the stored procedure.</param>
        /// <returns>The result of the query as a list.</returns>
        List<T> ExecuteListScalarQuery<T>(string storedProcedure, params SqlParameter[] parameters);
    }
}
