/*
 * Wraps a pooled context factory so that every context it returns points at a connection string
 * chosen for the current request. The factory opens that connection and writes the caller's tenant
 * id and organisation hierarchy into SQL Server session context. Because the connection is opened
 * explicitly, EF Core keeps it open until the context is disposed, so those session keys stay on
 * the connection its queries use.
 */
using Administration.Data.Contracts;
using Administration.Data.Services;

using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Synemex.Security.Core;

using System.Linq;

namespace Administration.Data.EFCore
{
    // https://learn.microsoft.com/en-us/ef/core/dbcontext-configuration/#using-a-dbcontext-factory-eg-for-blazor
    // "If the application passes any external resources to the DbContext constructor that could result
    // in more than one concurrent use, then do not use the factory from multiple threads as doing so
    // may result in multiple threads concurrently using the same resources."
    // See also: https://learn.microsoft.com/en-us/aspnet/core/blazor/blazor-ef-core.
    public class EFCoreODataProviderScopedFactory : IDbContextFactory<EFCoreODataProvider>
    {
        /// <summary>
        /// Source of reused contexts; the connection string and session keys are applied again on
        /// every call rather than relied on from an earlier use.
        /// </summary>
        private readonly IDbContextFactory<EFCoreODataProvider> _pooledFactory;
        private readonly IRequestContext _context;
        private readonly IDynamicConnectionStringProvider _dynamicConnectionStringProvider;

        public EFCoreODataProviderScopedFactory(IDbContextFactory<EFCoreODataProvider> pooledFactory,
            IRequestContext requestContext,
            IDynamicConnectionStringProvider dynamicConnectionStringProvider)
        {
            _pooledFactory = pooledFactory;
            _context = requestContext;
            _dynamicConnectionStringProvider = dynamicConnectionStringProvider;
        }

        public EFCoreODataProvider CreateDbContext() 
        {
                var context = _pooledFactory.CreateDbContext();
            try
            {
                // The connection string is set before the connection is opened, so the open goes
                // to the request's database.
                context.Database.SetConnectionString(_dynamicConnectionStringProvider.GetConnectionString());
                // An explicit open keeps the connection open for the whole context lifetime rather
                // than per query, which keeps the session values written next in place.
                context.Database.OpenConnection();

                // One command is reused for both keys. It is disposed when the method returns,
                // while the connection stays open for the caller.
                using var cmd = context.Database.GetDbConnection().CreateCommand();
				
                // Skipped when the tenant id is null or empty, in which case no TENANTID key is
                // written for this context.
                if (!string.IsNullOrEmpty(_context.TenantId))
                {
                    // The value goes in as a parameter, so the tenant id is passed as data and
                    // never spliced into the SQL text.
                    cmd.CommandText = "EXEC sp_set_session_context @key=N'TENANTID', @value=@TenantId;";
                    cmd.Parameters.Add(new SqlParameter("TenantId", _context.TenantId));
					cmd.ExecuteNonQuery();
                }

                if (!string.IsNullOrEmpty(_context.OrganisationHierarchy))
                {
                    cmd.CommandText = "EXEC sp_set_session_context @key=N'OrganisationHierarchy', @value=@OrganisationHierarchy;";
                    // Because the command is shared, when a tenant id was set first, the TenantId
                    // parameter is still attached for this second execution; the statement refers
                    // only to @OrganisationHierarchy.
                    cmd.Parameters.Add(new SqlParameter("OrganisationHierarchy", _context.OrganisationHierarchy));
					cmd.ExecuteNonQuery();
				}

                // The caller owns the returned context and its open connection, and is responsible
                // for disposing them.
                return context;
            }
            catch
            {
                // A failed open or session-context command leaves the caller nothing to dispose.
                context.Dispose();
                throw;
            }
        }  
    }
}
