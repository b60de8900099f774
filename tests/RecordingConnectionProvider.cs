using Administration.Data.Contracts;
using Microsoft.Data.SqlClient;
using System.Text.Json;

namespace Administration.Data.Tests;

/// <summary>
/// Answers for the database at IConnectionProvider: keeps every SQL text or stored procedure it is
/// sent with its parameters, and answers through Answer. A string answer to a query is read as the
/// FOR JSON text SQL Server would give; a scalar answer is returned as it is.
/// </summary>
public class RecordingConnectionProvider : IConnectionProvider
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public List<(string Sql, SqlParameter[] Parameters)> Sent { get; } = new();
    public Func<string, SqlParameter[], object> Answer { get; set; } = (_, _) => null;

    public object Value(string sql, string parameter) =>
        Sent.Last(s => s.Sql == sql).Parameters.Single(p => p.ParameterName == parameter).Value;

    private object Reply(string sql, SqlParameter[] parameters)
    {
        Sent.Add((sql, parameters ?? []));
        return Answer(sql, parameters ?? []);
    }

    private T FromJson<T>(string sql, SqlParameter[] parameters) where T : new() =>
        Reply(sql, parameters) is string json ? JsonSerializer.Deserialize<T>(json, Json) : new T();

    private T Scalar<T>(string sql, SqlParameter[] parameters) => Reply(sql, parameters) is T value ? value : default;

    private List<T> Scalars<T>(string sql, SqlParameter[] parameters) =>
        Reply(sql, parameters) is IEnumerable<T> values ? values.ToList() : new List<T>();

    public SqlConnection GetOpenConnection() => throw new NotSupportedException();
    public Task<SqlConnection> GetOpenConnectionAsync() => throw new NotSupportedException();
    public Task<T> ExecuteQueryAsync<T>(string query, params SqlParameter[] parameters) where T : new() => Task.FromResult(FromJson<T>(query, parameters));
    public T ExecuteQuery<T>(string query, params SqlParameter[] parameters) where T : new() => FromJson<T>(query, parameters);
    public Task<List<T>> ExecuteListQueryAsync<T>(string query, SqlParameter[] parameters = null, int? timeout = null) where T : new() => Task.FromResult(FromJson<List<T>>(query, parameters));
    public Task<List<T>> ExecuteListQueryAsync<T>(string query, params SqlParameter[] parameters) where T : new() => Task.FromResult(FromJson<List<T>>(query, parameters));
    public Task<T> ExecuteScalarAsync<T>(string query, params SqlParameter[] parameters) => Task.FromResult(Scalar<T>(query, parameters));
    public T ExecuteScalar<T>(string query, params SqlParameter[] parameters) => Scalar<T>(query, parameters);
    public Task ExecuteNonQueryAsync(string query, params SqlParameter[] parameters) => Task.FromResult(Reply(query, parameters));
    public Task ExecuteNonQueryStoredProcedureAsync(string query, params SqlParameter[] parameters) => Task.FromResult(Reply(query, parameters));
    public void ExecuteNonQueryStoredProcedure(string query, params SqlParameter[] parameters) => Reply(query, parameters);
    public Task<T> ExecuteScalarStoredProcedureAsync<T>(string storedProcedure, params SqlParameter[] parameters) => Task.FromResult(Scalar<T>(storedProcedure, parameters));
    public T ExecuteScalarStoredProcedure<T>(string storedProcedure, params SqlParameter[] parameters) => Scalar<T>(storedProcedure, parameters);
    public Task<List<T>> ExecuteListQueryStoredProcedureAsync<T>(string storedProcedure, params SqlParameter[] parameters) where T : new() => Task.FromResult(FromJson<List<T>>(storedProcedure, parameters));
    public List<T> ExecuteListQueryStoredProcedure<T>(string storedProcedure, params SqlParameter[] parameters) where T : new() => FromJson<List<T>>(storedProcedure, parameters);
    public Task<List<T>> ExecuteListScalarQueryStoredProcedureAsync<T>(string storedProcedure, params SqlParameter[] parameters) => Task.FromResult(Scalars<T>(storedProcedure, parameters));
    public List<T> ExecuteListScalarQueryStoredProcedure<T>(string storedProcedure, params SqlParameter[] parameters) => Scalars<T>(storedProcedure, parameters);
    public Task<List<T>> ExecuteListScalarQueryAsync<T>(string storedProcedure, params SqlParameter[] parameters) => Task.FromResult(Scalars<T>(storedProcedure, parameters));
    public List<T> ExecuteListScalarQuery<T>(string storedProcedure, params SqlParameter[] parameters) => Scalars<T>(storedProcedure, parameters);
}
