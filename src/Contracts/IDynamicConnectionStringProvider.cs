/*
 * Supplies a connection string, either synchronously or asynchronously.
 */
namespace Administration.Data.Contracts;

public interface IDynamicConnectionStringProvider
{
    string GetConnectionString();
    public Task<string> GetConnectionStringAsync();
}
