/*
 * Reads and writes integration records in SQL Server, with every call going through the
 * NoHierachyRLSConnectionProvider. One query fetches a single integration for a tenant and
 * organisation as JSON typed as Integration, and another stamps its last run time. Two stored
 * procedures write group and user integration details (reference and external id) keyed by tenant
 * and integration. The methods share no mutable state, so they can be called in any order.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.Structure;
using Administration.Data.Providers;

using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

using System;
using System.Text.Json;
using System.Threading.Tasks;

namespace Administration.Data.Services
{
    public class IntegrationDataService : IIntegrationDataService
    {
        private readonly IConnectionProvider _connectionProvider;
        private readonly NoHierachyRLSConnectionProvider _noHierachyConnectionProvider;
        private readonly JsonSerializerOptions _jsonSerializerOptions;
        private readonly ILogger _logger;
        /// <summary>
        /// Stored procedure names, called by name through ExecuteNonQueryStoredProcedureAsync
        /// rather than as inline SQL.
        /// </summary>
        private const string GroupIntegrationCreateSP = "sp_GroupIntegrationCreateUpdate";
        private const string UserIntegrationCreateSP = "sp_UserIntegrationCreateUpdate";
        /// <summary>
        /// TOP 1 with FOR JSON PATH, WITHOUT_ARRAY_WRAPPER yields at most one row, shaped as a
        /// single JSON object rather than an array, which matches the single Integration the method
        /// returns.
        /// </summary>
        private const string GetIntegrationByIdSQL = @"
SELECT TOP 1 TenantId
      ,[OrganisationHierarchy]
      ,IntegrationId
      ,OrganisationId
      ,Reference
      ,LastRun
      ,DateCreated
      ,DateUpdated
  FROM [dbo].[Integrations]
WHERE TenantId = @tenantId AND OrganisationId = @organisationId
FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
";


        /// <summary>
        /// Uses GETDATE(), so LastRun takes the database server's clock, not the calling machine's.
        /// </summary>
        private const string UpdateLastRun = @"
  UPDATE[dbo].[Integrations]
        SET[LastRun] = GETDATE()

 WHERE IntegrationId = @integrationId
";

        /// <summary>
        /// Stores the injected dependencies as given, with no null checks.
        /// </summary>
        public IntegrationDataService(
            IConnectionProvider connectionProvider,
            NoHierachyRLSConnectionProvider noHierachyConnectionProvider,
            JsonSerializerOptions jsonSerializerOptions,
            ILogger<GroupDataService> log
            )
        {
            _connectionProvider = connectionProvider;
            _noHierachyConnectionProvider = noHierachyConnectionProvider;
            _jsonSerializerOptions = jsonSerializerOptions;
            _logger = log;
        }

        public async Task<Integration> GetIntegrationByTenantAndOrganisationId(Guid tenantId, Guid organisationId)
        {
            // Parameter order does not matter here because the SQL binds them by name.
            return await _noHierachyConnectionProvider.ExecuteQueryAsync<Integration>(GetIntegrationByIdSQL, new SqlParameter("organisationId", organisationId), new SqlParameter("tenantId", tenantId));
        }
        public async Task UpdateIntegrationLastRun(Guid integrationId)
        {
            await _noHierachyConnectionProvider.ExecuteQueryAsync<User>(UpdateLastRun, new SqlParameter("integrationId", integrationId));
        }

        public async Task UpdateIntegrationGroup(GroupIntegration integration)
        {

            // Parameters are bound by name, so each name must match the procedure's own parameter
            // names; the order they are listed in is irrelevant.
            await _noHierachyConnectionProvider.ExecuteNonQueryStoredProcedureAsync(GroupIntegrationCreateSP, new SqlParameter("groupId", integration.GroupId), new SqlParameter("tenantId", integration.TenantId), new SqlParameter("integrationId", integration.IntegrationId), new SqlParameter("reference", integration.Reference), new SqlParameter("externalId", integration.ExternalId));

        }

        public async Task UpdateIntegrationUser(UserIntegration integration)
        {
            await _noHierachyConnectionProvider.ExecuteNonQueryStoredProcedureAsync(UserIntegrationCreateSP, new SqlParameter("userId", integration.UserId), new SqlParameter("tenantId", integration.TenantId), new SqlParameter("integrationId", integration.IntegrationId), new SqlParameter("reference", integration.Reference), new SqlParameter("externalId", integration.ExternalId));
        }
    }
}
