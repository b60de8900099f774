/*
 * Writes the request's tenant id and organisation hierarchy into SQL Server session context each
 * time EF Core opens a connection, on both the synchronous and asynchronous open paths. Each key
 * is written only when its value is non-empty, and the whole step is skipped when there is no
 * request context. The base handler runs after the keys are written.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Synemex.Security.Core;
using System.Data.Common;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Administration.Data.EFCore
{
    public class RLSInterceptor : DbConnectionInterceptor
    {
        /// <summary>
        /// Source of TenantId and OrganisationHierarchy; its properties are read on every open
        /// rather than once at construction.
        /// </summary>
        private readonly IRequestContext _context;

        public RLSInterceptor(IRequestContext requestContext) 
        {
            _context = requestContext;
        }

        /// <summary>
        /// EF Core may open and close a connection several times during one context's life, so the
        /// keys are written again on every open.
        /// </summary>
        public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
        {
            // get tenant id from a request context or 
            // some other means at your disposal
            if (_context != null)
            {
                // A failing execution throws out of the open itself, so the query that needed the
                // connection does not run.
                using var cmd = connection.CreateCommand();
				
                if (!string.IsNullOrEmpty(_context.TenantId))
                {
                    // sp_set_session_context stores the value under the given key for this
                    // session, and the value travels as a parameter.
                    cmd.CommandText = "EXEC sp_set_session_context @key=N'TENANTID', @value=@TenantId;";
                    cmd.Parameters.Add(new SqlParameter("TenantId", _context.TenantId));
					cmd.ExecuteNonQuery();
                }

                if (!string.IsNullOrEmpty(_context.OrganisationHierarchy))
                {
                    cmd.CommandText = "EXEC sp_set_session_context @key=N'OrganisationHierarchy', @value=@OrganisationHierarchy;";
                    cmd.Parameters.Add(new SqlParameter("OrganisationHierarchy", _context.OrganisationHierarchy));
					cmd.ExecuteNonQuery();
				}
            }

            base.ConnectionOpened(connection, eventData);
        }

        /// <summary>
        /// Asynchronous counterpart of ConnectionOpened with the same steps. The cancellation token
        /// is passed to each execution, so a cancelled request stops before its query runs.
        /// </summary>
        public override async Task ConnectionOpenedAsync(DbConnection connection, ConnectionEndEventData eventData, CancellationToken cancellationToken = default)
        {
            // get tenant id from a request context or 
            // some other means at your disposal
            if (_context != null)
            {
                using var cmd = connection.CreateCommand();

                if (!string.IsNullOrEmpty(_context.TenantId))
                {
                    cmd.CommandText = "EXEC sp_set_session_context @key=N'TENANTID', @value=@TenantId;";
                    cmd.Parameters.Add(new SqlParameter("TenantId", _context.TenantId));
					await cmd.ExecuteNonQueryAsync(cancellationToken);

                }

                if (!string.IsNullOrEmpty(_context.OrganisationHierarchy))
                {
                    cmd.CommandText = "EXEC sp_set_session_context @key=N'OrganisationHierarchy', @value=@OrganisationHierarchy;";
					cmd.Parameters.Add(new SqlParameter("OrganisationHierarchy", _context.OrganisationHierarchy));
					await cmd.ExecuteNonQueryAsync(cancellationToken);
				}
			}

            await base.ConnectionOpenedAsync(connection, eventData, cancellationToken);
        }
    }
}
