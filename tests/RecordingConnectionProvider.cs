/*
 * Fakes the database layer for the service tests without any SQL Server. Every query, statement or
 * stored procedure call goes through Reply, which first logs the SQL text and parameters in Sent
 * and then asks the Answer delegate. Object and list reads deserialize a string answer as JSON.
 * Scalar reads cast the answer directly. Non-query calls record the call and drop the answer.
 * Tests set Answer before calling a service, then inspect Sent or use Value to check what was
 * sent.
 */
using Administration.Data.Providers;
using Microsoft.Data.SqlClient;
using System.Text.Json;

namespace Administration.Data.Tests;

/// <summary>
/// Answers for the database at IConnectionProvider: keeps every SQL text or stored procedure it is
/// sent with its parameters, and answers through Answer. A string answer to a query is read as the
/// FOR JSON text SQL Server would give; a scalar answer is returned as it is. It stands in for both
/// the IConnectionProvider and the NoHierachyRLSConnectionProvider the services are handed.
/// </summary>
public class RecordingConnectionProvider() : NoHierachyRLSConnectionProvider(null, null, Json)
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching, so PascalCase row JSON and
    /// camelCase payloads both read back. Tests reuse this instance to build their own services.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Calls are appended in the order the service makes them, so tests can pick a call by
    /// position, as with Sent[0].
    /// </summary>
    public List<(string Sql, SqlParameter[] Parameters)> Sent { get; } = new();
    public Func<string, SqlParameter[], object> Answer { get; set; } = (_, _) => null;

    /// <summary>
    /// Uses the latest call with exactly this SQL text. It throws if that text was never sent, or
    /// if the parameter name is missing or appears twice.
    /// </summary>
    public object Value(string sql, string parameter) =>
        Sent.Last(s => s.Sql == sql).Parameters.Single(p => p.ParameterName == parameter).Value;

    /// <summary>
    /// Records the call before answering, so the call stays in Sent even when Answer throws. A null
    /// parameter array is stored and passed on as empty.
    /// </summary>
    private object Reply(string sql, SqlParameter[] parameters)
    {
        Sent.Add((sql, parameters ?? []));
        return Answer(sql, parameters ?? []);
    }

    /// <summary>
    /// Any answer that is not a string, including the default null, yields new T(). For example, an
    /// unanswered list query returns an empty list rather than null.
    /// </summary>
    private T FromJson<T>(string sql, SqlParameter[] parameters) where T : new() =>
        Reply(sql, parameters) is string json ? JsonSerializer.Deserialize<T>(json, Json) : new T();

    /// <summary>
    /// The answer must already be a T. A Guid answer read as ExecuteScalar&lt;Guid&gt; comes back
    /// unchanged, while the same answer read as a string gives null.
    /// </summary>
    private T Scalar<T>(string sql, SqlParameter[] parameters) => Reply(sql, parameters) is T value ? value : default;

    /// <summary>
    /// Only an answer that is an IEnumerable&lt;T&gt; is copied into a list; anything else gives an
    /// empty list.
    /// </summary>
    private List<T> Scalars<T>(string sql, SqlParameter[] parameters) =>
        Reply(sql, parameters) is IEnumerable<T> values ? values.ToList() : new List<T>();

    /// <summary>
    /// Opening a connection throws, so service code that bypasses the Execute methods fails the
    /// test instead of reaching a server.
    /// </summary>
    public override SqlConnection GetOpenConnection() => throw new NotSupportedException();
    public override Task<SqlConnection> GetOpenConnectionAsync() => throw new NotSupportedException();
    public override Task<T> ExecuteQueryAsync<T>(string query, params SqlParameter[] parameters) => Task.FromResult(FromJson<T>(query, parameters));
    public override T ExecuteQuery<T>(string query, params SqlParameter[] parameters) => FromJson<T>(query, parameters);
    public override Task<List<T>> ExecuteListQueryAsync<T>(string query, SqlParameter[] parameters = null, int? timeout = null) => Task.FromResult(FromJson<List<T>>(query, parameters));
    public override Task<List<T>> ExecuteListQueryAsync<T>(string query, params SqlParameter[] parameters) => Task.FromResult(FromJson<List<T>>(query, parameters));
    public override Task<T> ExecuteScalarAsync<T>(string query, params SqlParameter[] parameters) => Task.FromResult(Scalar<T>(query, parameters));
    public override T ExecuteScalar<T>(string query, params SqlParameter[] parameters) => Scalar<T>(query, parameters);
    /// <summary>
    /// Non-query calls complete at once; whatever Answer returns is ignored.
    /// </summary>
    public override Task ExecuteNonQueryAsync(string query, params SqlParameter[] parameters) => Task.FromResult(Reply(query, parameters));
    public override Task ExecuteNonQueryStoredProcedureAsync(string query, params SqlParameter[] parameters) => Task.FromResult(Reply(query, parameters));
    public override void ExecuteNonQueryStoredProcedure(string query, params SqlParameter[] parameters) => Reply(query, parameters);
    public override Task<T> ExecuteScalarStoredProcedureAsync<T>(string storedProcedure, params SqlParameter[] parameters) => Task.FromResult(Scalar<T>(storedProcedure, parameters));
    public override T ExecuteScalarStoredProcedure<T>(string storedProcedure, params SqlParameter[] parameters) => Scalar<T>(storedProcedure, parameters);
    public override Task<List<T>> ExecuteListQueryStoredProcedureAsync<T>(string storedProcedure, params SqlParameter[] parameters) => Task.FromResult(FromJson<List<T>>(storedProcedure, parameters));
    public override List<T> ExecuteListQueryStoredProcedure<T>(string storedProcedure, params SqlParameter[] parameters) => FromJson<List<T>>(storedProcedure, parameters);
    public override Task<List<T>> ExecuteListScalarQueryStoredProcedureAsync<T>(string storedProcedure, params SqlParameter[] parameters) => Task.FromResult(Scalars<T>(storedProcedure, parameters));
    public override List<T> ExecuteListScalarQueryStoredProcedure<T>(string storedProcedure, params SqlParameter[] parameters) => Scalars<T>(storedProcedure, parameters);
    public override Task<List<T>> ExecuteListScalarQueryAsync<T>(string storedProcedure, params SqlParameter[] parameters) => Task.FromResult(Scalars<T>(storedProcedure, parameters));
    public override List<T> ExecuteListScalarQuery<T>(string storedProcedure, params SqlParameter[] parameters) => Scalars<T>(storedProcedure, parameters);
}
