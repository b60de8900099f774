using Administration.Data.Contracts;
using Administration.Data.Models.Options;
using Microsoft.Extensions.Options;

namespace Administration.Data.Providers
{
    /// <summary>
    /// Gives the administration database's connection string from DynamicConnectionStringOptions.
    /// </summary>
    public class DynamicConnectionStringProvider : IDynamicConnectionStringProvider
    {
        private readonly DynamicConnectionStringOptions _options;

        public DynamicConnectionStringProvider(IOptions<DynamicConnectionStringOptions> options)
        {
            _options = options.Value;
        }

        public string GetConnectionString() => _options.DefaultConnectionString;

        public Task<string> GetConnectionStringAsync() => Task.FromResult(GetConnectionString());
    }
}
