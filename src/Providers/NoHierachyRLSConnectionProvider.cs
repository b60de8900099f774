using Administration.Data.Contracts;
using Synemex.Security.Core;
using System.Text.Json;

namespace Administration.Data.Providers
{
    /// <summary>
    /// The connection provider for reads and writes that must see the whole tenant: it writes the
    /// request's tenant id into session context and leaves the organisation hierarchy out.
    /// </summary>
    public class NoHierachyRLSConnectionProvider : RLSConnectionProvider
    {
        public NoHierachyRLSConnectionProvider(
            IDynamicConnectionStringProvider connectionStringProvider,
            IRequestContext requestContext,
            JsonSerializerOptions jsonSerializerOptions)
            : base(connectionStringProvider, requestContext, jsonSerializerOptions)
        {
        }

        protected override IEnumerable<(string Key, string Value)> SessionValues() =>
            base.SessionValues().Where(value => value.Key == "TENANTID");
    }
}
