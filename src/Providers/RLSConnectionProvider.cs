using Administration.Data.Contracts;
using Microsoft.Data.SqlClient;
using Synemex.Security.Core;
using System.Data;
using System.Globalization;
using System.Text.Json;

namespace Administration.Data.Providers
{
    /// <summary>
    /// Opens connections to the administration database with the request's tenant id and
    /// organisation hierarchy written into SQL Server session context, which the row-level
    /// security policies read. Query answers are FOR JSON text, which SQL Server splits over
    /// rows: the first column of every row is joined and read as T.
    /// </summary>
    public class RLSConnectionProvider : IConnectionProvider
    {
        private const string SetSessionContextSQL = "EXEC sp_set_session_context @key=@key, @value=@value;";
        private readonly IDynamicConnectionStringProvider _connectionStringProvider;
        private readonly JsonSerializerOptions _jsonSerializerOptions;
        private readonly IRequestContext _requestContext;

        public RLSConnectionProvider(
            IDynamicConnectionStringProvider connectionStringProvider,
            IRequestContext requestContext,
            JsonSerializerOptions jsonSerializerOptions)
        {
            _connectionStringProvider = connectionStringProvider;
            _requestContext = requestContext;
            _jsonSerializerOptions = jsonSerializerOptions;
        }

        /// <summary>
        /// The session context keys written on every connection: the tenant and the organisation
        /// hierarchy, each only when the request has one.
        /// </summary>
        protected virtual IEnumerable<(string Key, string Value)> SessionValues()
        {
            if (!string.IsNullOrEmpty(_requestContext?.TenantId)) yield return ("TENANTID", _requestContext.TenantId);
            if (!string.IsNullOrEmpty(_requestContext?.OrganisationHierarchy)) yield return ("OrganisationHierarchy", _requestContext.OrganisationHierarchy);
        }

        public virtual SqlConnection GetOpenConnection()
        {
            var connection = new SqlConnection(_connectionStringProvider.GetConnectionString());
            connection.Open();
            foreach (var (key, value) in SessionValues())
            {
                using var command = CreateCommand(connection, SetSessionContextSQL, CommandType.Text, [new SqlParameter("key", key), new SqlParameter("value", value)], null);
                command.ExecuteNonQuery();
            }
            return connection;
        }

        public virtual async Task<SqlConnection> GetOpenConnectionAsync()
        {
            var connection = new SqlConnection(await _connectionStringProvider.GetConnectionStringAsync());
            await connection.OpenAsync();
            foreach (var (key, value) in SessionValues())
            {
                await using var command = CreateCommand(connection, SetSessionContextSQL, CommandType.Text, [new SqlParameter("key", key), new SqlParameter("value", value)], null);
                await command.ExecuteNonQueryAsync();
            }
            return connection;
        }

        public virtual async Task<T> ExecuteQueryAsync<T>(string query, params SqlParameter[] parameters) where T : new() =>
            FromJson<T>(await RunAsync(query, CommandType.Text, parameters, null, FirstColumnAsync));

        public virtual T ExecuteQuery<T>(string query, params SqlParameter[] parameters) where T : new() =>
            FromJson<T>(Run(query, CommandType.Text, parameters, FirstColumn));

        public virtual async Task<List<T>> ExecuteListQueryAsync<T>(string query, SqlParameter[] parameters = null, int? timeout = null) where T : new() =>
            FromJson<List<T>>(await RunAsync(query, CommandType.Text, parameters, timeout, FirstColumnAsync));

        public virtual Task<List<T>> ExecuteListQueryAsync<T>(string query, params SqlParameter[] parameters) where T : new() =>
            ExecuteListQueryAsync<T>(query, parameters, null);

        public virtual async Task<T> ExecuteScalarAsync<T>(string query, params SqlParameter[] parameters) =>
            ToValue<T>(await RunAsync(query, CommandType.Text, parameters, null, c => c.ExecuteScalarAsync()));

        public virtual T ExecuteScalar<T>(string query, params SqlParameter[] parameters) =>
            ToValue<T>(Run(query, CommandType.Text, parameters, c => c.ExecuteScalar()));

        public virtual Task ExecuteNonQueryAsync(string query, params SqlParameter[] parameters) =>
            RunAsync(query, CommandType.Text, parameters, null, c => c.ExecuteNonQueryAsync());

        public virtual Task ExecuteNonQueryStoredProcedureAsync(string query, params SqlParameter[] parameters) =>
            RunAsync(query, CommandType.StoredProcedure, parameters, null, c => c.ExecuteNonQueryAsync());

        public virtual void ExecuteNonQueryStoredProcedure(string query, params SqlParameter[] parameters) =>
            Run(query, CommandType.StoredProcedure, parameters, c => c.ExecuteNonQuery());

        public virtual async Task<T> ExecuteScalarStoredProcedureAsync<T>(string storedProcedure, params SqlParameter[] parameters) =>
            ToValue<T>(await RunAsync(storedProcedure, CommandType.StoredProcedure, parameters, null, c => c.ExecuteScalarAsync()));

        public virtual T ExecuteScalarStoredProcedure<T>(string storedProcedure, params SqlParameter[] parameters) =>
            ToValue<T>(Run(storedProcedure, CommandType.StoredProcedure, parameters, c => c.ExecuteScalar()));

        public virtual async Task<List<T>> ExecuteListQueryStoredProcedureAsync<T>(string storedProcedure, params SqlParameter[] parameters) where T : new() =>
            FromJson<List<T>>(await RunAsync(storedProcedure, CommandType.StoredProcedure, parameters, null, FirstColumnAsync));

        public virtual List<T> ExecuteListQueryStoredProcedure<T>(string storedProcedure, params SqlParameter[] parameters) where T : new() =>
            FromJson<List<T>>(Run(storedProcedure, CommandType.StoredProcedure, parameters, FirstColumn));

        public virtual async Task<List<T>> ExecuteListScalarQueryStoredProcedureAsync<T>(string storedProcedure, params SqlParameter[] parameters) =>
            (await RunAsync(storedProcedure, CommandType.StoredProcedure, parameters, null, FirstColumnAsync)).Select(ToValue<T>).ToList();

        public virtual List<T> ExecuteListScalarQueryStoredProcedure<T>(string storedProcedure, params SqlParameter[] parameters) =>
            Run(storedProcedure, CommandType.StoredProcedure, parameters, FirstColumn).Select(ToValue<T>).ToList();

        public virtual async Task<List<T>> ExecuteListScalarQueryAsync<T>(string query, params SqlParameter[] parameters) =>
            (await RunAsync(query, CommandType.Text, parameters, null, FirstColumnAsync)).Select(ToValue<T>).ToList();

        public virtual List<T> ExecuteListScalarQuery<T>(string query, params SqlParameter[] parameters) =>
            Run(query, CommandType.Text, parameters, FirstColumn).Select(ToValue<T>).ToList();

        private static SqlCommand CreateCommand(SqlConnection connection, string sql, CommandType commandType, SqlParameter[] parameters, int? timeout)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            command.CommandType = commandType;
            if (timeout.HasValue) command.CommandTimeout = timeout.Value;
            if (parameters != null) command.Parameters.AddRange(parameters);
            return command;
        }

        private async Task<TResult> RunAsync<TResult>(string sql, CommandType commandType, SqlParameter[] parameters, int? timeout, Func<SqlCommand, Task<TResult>> run)
        {
            await using var connection = await GetOpenConnectionAsync();
            await using var command = CreateCommand(connection, sql, commandType, parameters, timeout);
            try
            {
                return await run(command);
            }
            finally
            {
                // A parameter may sit in one command at a time; this frees them for a caller's retry.
                command.Parameters.Clear();
            }
        }

        private TResult Run<TResult>(string sql, CommandType commandType, SqlParameter[] parameters, Func<SqlCommand, TResult> run)
        {
            using var connection = GetOpenConnection();
            using var command = CreateCommand(connection, sql, commandType, parameters, null);
            try
            {
                return run(command);
            }
            finally
            {
                command.Parameters.Clear();
            }
        }

        private static async Task<List<object>> FirstColumnAsync(SqlCommand command)
        {
            var values = new List<object>();
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync()) values.Add(reader.GetValue(0));
            return values;
        }

        private static List<object> FirstColumn(SqlCommand command)
        {
            var values = new List<object>();
            using var reader = command.ExecuteReader();
            while (reader.Read()) values.Add(reader.GetValue(0));
            return values;
        }

        /// <summary>
        /// Reads the joined text as JSON; no rows, or a JSON null, give a new T.
        /// </summary>
        private T FromJson<T>(List<object> values) where T : new()
        {
            var json = string.Concat(values.Where(v => v != DBNull.Value));
            return string.IsNullOrWhiteSpace(json) ? new T() : JsonSerializer.Deserialize<T>(json, _jsonSerializerOptions) ?? new T();
        }

        /// <summary>
        /// DBNull and null give the type's default; other values are converted to T.
        /// </summary>
        private static T ToValue<T>(object value)
        {
            if (value == null || value == DBNull.Value) return default;
            if (value is T typed) return typed;
            var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)(target == typeof(Guid) ? Guid.Parse(value.ToString()) : Convert.ChangeType(value, target, CultureInfo.InvariantCulture));
        }
    }
}
