/*
 * Creates, reads, updates and deletes tenants, and exports and imports a tenant with its language
 * list as one JSON document. Creation runs a stored procedure seeded with default group types,
 * roles, user statuses and every entry of Terminology.Default; reads go through FOR JSON queries
 * on the connection provider. Updates write through SQL or a procedure and then re-read, so the
 * caller gets the stored state back. ExportTenant builds its document from GetTenant and
 * GetTenantLanguages, and ImportTenant applies one through UpdateTenant and UpdateTenantLanguages.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.Structure;
using Administration.Data.Providers;
using Synemex.Security.Core;
using Synemex.Tenant.Core.Models;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System.Net.Http;
using System.Text.Json;
using Administration.Data.Models;

namespace Administration.Data.Services
{
    public class TenantDataService : ITenantDataService
    {
        private readonly IConnectionProvider _connectionProvider;
        private const string TenantCreateSP = "sp_TenantCreate";
        private const string TenantLanguagesUpdateSP = "sp_TenantLanguagesUpdate";
        private const string TenantDeleteSP = "sp_TenantDelete";
        private const string TenantDeleteAllDataSP = "sp_TenantDeleteAllData";
        private readonly JsonSerializerOptions _jsonSerializerOptions;
        private readonly ILogger _logger;
        private readonly ITerminologyDataService _terminologyDataService;
        private readonly NoHierachyRLSConnectionProvider _noHierachyConnectionProvider;
        /// <summary>
        /// Returns the stored FunctionsJson column as it is; unlike the other reads here it has no
        /// FOR JSON clause.
        /// </summary>
        private const string GetTenantFunctionsSQL = @"
    SELECT [FunctionsJson]
            FROM [dbo].[Tenants]
            WHERE [TenantId] = @TenantId";

        /// <summary>
        /// Renames columns to the model's names and derives TextDirection: LTR = 1 gives 0, any
        /// other value, NULL included, gives 1.
        /// </summary>
        private const string GetTenantLanguagesSQL = @"
    SELECT [Language] AS [Name],
           [CountryCode],
           [LanguageCode],
           [Default] AS [Default],
           CASE WHEN [LTR] = 1 THEN 0 ELSE 1 END AS [TextDirection]
            FROM [dbo].[TenantLanguages]
            WHERE [TenantId] = @TenantId
            FOR JSON PATH";

        /// <summary>
        /// Same column list as GetTenantsSQL, filtered to one id and unwrapped to a single JSON
        /// object.
        /// </summary>
        private const string GetSimpleTenantByIdSQL = @"
SELECT [TenantId]
      ,[TenantName]
      ,[PrimaryUrl]
      ,[TenantDescription]
      ,[TenantShortName]
      ,[ApigatewayUrl]
  FROM [dbo].[Tenants]
WHERE TenantId = @TenantId
FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
";

        private const string GetTenantsSQL = @"
SELECT [TenantId]
      ,[TenantName]
      ,[PrimaryUrl]
      ,[TenantDescription]
      ,[TenantShortName]
      ,[ApigatewayUrl]
  FROM [dbo].[Tenants]
FOR JSON PATH
";

        /// <summary>
        /// Only name, description and primary URL are written here; short name and gateway URL keep
        /// their values, which also limits what ImportTenant changes.
        /// </summary>
        private const string UpdateTenantSQL = @"
UPDATE [dbo].[Tenants]
   SET [TenantName] = @TenantName
      ,[TenantDescription] = @TenantDescription
      ,[PrimaryUrl] = @PrimaryUrl
 WHERE [TenantId] = @TenantId
";

        public TenantDataService(
            IConnectionProvider connectionProvider,
            JsonSerializerOptions jsonSerializerOptions,
            ILogger<TenantDataService> log,
            NoHierachyRLSConnectionProvider noHierachyConnectionProvider)
        {
            _connectionProvider = connectionProvider;
            _jsonSerializerOptions = jsonSerializerOptions;
            _logger = log;
            _noHierachyConnectionProvider = noHierachyConnectionProvider;
        }

        /// <summary>
        /// Calls the create procedure with name, description, fixed default JSON for two group
        /// types, eight roles and one user status, and one extra parameter per Terminology.Default
        /// entry named by its key, so each key has to match a parameter of sp_TenantCreate. Returns
        /// the Guid given back as the procedure's scalar result.
        /// </summary>
        public async Task<Guid> CreateTenantAsync(string name, string description = null)
        {
            List<SqlParameter> tenantSqlParameters = new List<SqlParameter>();
            tenantSqlParameters.Add(new SqlParameter("name", name));
            tenantSqlParameters.Add(new SqlParameter("description", description));
            tenantSqlParameters.Add(new SqlParameter("defaultGroupTypes", "[{\"name\":\"Group\"},{\"name\":\"Cohort\"}]"));
            tenantSqlParameters.Add(new SqlParameter("defaultRoles", "[{\"name\":\"SystemAdmin\"},{\"name\":\"Student\"},{\"name\":\"PracticeSupervisor\"},{\"name\":\"PracticeAssessor\"},{\"name\":\"Tutor\"},{\"name\":\"Coordinator\"},{\"name\":\"CourseAdmin\"},{\"name\":\"NominatedAssessor\"}]"));
            tenantSqlParameters.Add(new SqlParameter("defaultUserStatuses", "[{\"name\":\"Active\", \"colour\":\"#8bc34a\"}]"));

            foreach (var keyValuePair in Terminology.Default)
            {
                tenantSqlParameters.Add(new SqlParameter(keyValuePair.Key, keyValuePair.Value));
            }
            return await _connectionProvider.ExecuteScalarStoredProcedureAsync<Guid>(
                TenantCreateSP,
                tenantSqlParameters.ToArray());
        }

        /// <summary>
        /// Synchronous twin of CreateTenantAsync with an identical parameter list; the two lists
        /// have to be kept in step by hand.
        /// </summary>
        public Guid CreateTenant(string name, string description = null)
        {
            List<SqlParameter> tenantSqlParameters = new List<SqlParameter>();
            tenantSqlParameters.Add(new SqlParameter("name", name));
            tenantSqlParameters.Add(new SqlParameter("description", description));
            tenantSqlParameters.Add(new SqlParameter("defaultGroupTypes", "[{\"name\":\"Group\"},{\"name\":\"Cohort\"}]"));
            tenantSqlParameters.Add(new SqlParameter("defaultRoles", "[{\"name\":\"SystemAdmin\"},{\"name\":\"Student\"},{\"name\":\"PracticeSupervisor\"},{\"name\":\"PracticeAssessor\"},{\"name\":\"Tutor\"},{\"name\":\"Coordinator\"},{\"name\":\"CourseAdmin\"},{\"name\":\"NominatedAssessor\"}]"));
            tenantSqlParameters.Add(new SqlParameter("defaultUserStatuses", "[{\"name\":\"Active\", \"colour\":\"#8bc34a\"}]"));

            foreach (var keyValuePair in Terminology.Default)
            {
                tenantSqlParameters.Add(new SqlParameter(keyValuePair.Key, keyValuePair.Value));
            }
            return _connectionProvider.ExecuteScalarStoredProcedure<Guid>(
                TenantCreateSP,
                tenantSqlParameters.ToArray());
        }

        public async Task<List<Tenant>> GetTenants()
        {
            return await _connectionProvider.ExecuteListQueryAsync<Tenant>(GetTenantsSQL);
        }

        /// <summary>
        /// Null properties are sent as DBNull.Value so the columns become NULL; a SqlParameter
        /// holding plain null would count as not supplied. The tenant is then re-read with
        /// GetTenant, so the result reflects the stored row rather than the object passed in.
        /// </summary>
        public async Task<Tenant> UpdateTenant(Guid tenantId, Tenant tenant)
        {
            await _connectionProvider.ExecuteNonQueryAsync(UpdateTenantSQL,
                new SqlParameter("TenantId", tenantId.ToString()),
                new SqlParameter("TenantName", (object)tenant.TenantName ?? DBNull.Value),
                new SqlParameter("TenantDescription", (object)tenant.TenantDescription ?? DBNull.Value),
                new SqlParameter("PrimaryUrl", (object)tenant.PrimaryUrl ?? DBNull.Value));
            return await GetTenant(tenantId);
        }

        /// <summary>
        /// DeleteTenant and DeleteTenantAndAllData differ only in the procedure they call; what
        /// each removes is decided inside that procedure.
        /// </summary>
        public async Task DeleteTenant(Guid tenantId)
        {
            await _connectionProvider.ExecuteNonQueryStoredProcedureAsync(TenantDeleteSP, new SqlParameter("tenantId", tenantId));
        }

        public async Task DeleteTenantAndAllData(Guid tenantId)
        {
            await _connectionProvider.ExecuteNonQueryStoredProcedureAsync(TenantDeleteAllDataSP, new SqlParameter("tenantId", tenantId));
        }

        /// <summary>
        /// Writes the tenant and its languages as one JSON document, the form ImportTenant reads.
        /// </summary>
        public async Task<Stream> ExportTenant(Guid tenantId)
        {
            // The two reads run one after the other, since each await finishes before the next
            // initializer starts.
            var export = new TenantExport
            {
                Tenant = await GetTenant(tenantId),
                Languages = await GetTenantLanguages(tenantId)
            };
            var stream = new MemoryStream();
            await JsonSerializer.SerializeAsync(stream, export, _jsonSerializerOptions);
            // Rewound after writing so a reader starts at the first byte; the caller owns the
            // stream and has to dispose it.
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// Writes go to the tenantId argument, not to any id inside the document, so an export can
        /// be applied to another tenant. The tenant row is updated before the languages, and a
        /// failure in the second leaves the first in place. A stream that deserializes to null
        /// throws on import.Tenant.
        /// </summary>
        public async Task ImportTenant(Guid tenantId, Stream tenant)
        {
            var import = await JsonSerializer.DeserializeAsync<TenantExport>(tenant, _jsonSerializerOptions);
            await UpdateTenant(tenantId, import.Tenant);
            await UpdateTenantLanguages(tenantId, import.Languages);
        }

        /// <summary>
        /// Shape of the export document used by both ExportTenant and ImportTenant, so renaming a
        /// property changes the JSON format both sides read and write.
        /// </summary>
        private class TenantExport
        {
            public Tenant Tenant { get; set; }
            public List<LocalizationModel> Languages { get; set; }
        }

        public async Task<Tenant> GetTenant(Guid tenantId)
        {
            return await _connectionProvider.ExecuteQueryAsync<Tenant>(GetSimpleTenantByIdSQL, new SqlParameter[]
                {
                    new SqlParameter("TenantId", tenantId.ToString())
                });
        }
        /// <summary>
        /// Same query as GetTenant, run through NoHierachyRLSConnectionProvider.
        /// </summary>
        public async Task<Tenant> GetTenantNonHierarchy(Guid tenantId)
        {
            return await _noHierachyConnectionProvider.ExecuteQueryAsync<Tenant>(GetSimpleTenantByIdSQL, new SqlParameter[]
                {
                    new SqlParameter("TenantId", tenantId.ToString())
                });
        }
        public async Task<FunctionalAreaPermissions> GetTenantFunctions(Guid tenantId)
        {
            return await _connectionProvider.ExecuteQueryAsync<FunctionalAreaPermissions>(GetTenantFunctionsSQL,
                new SqlParameter[] { new SqlParameter("TenantId", tenantId.ToString()) });
        }

        public async Task<List<LocalizationModel>> GetTenantLanguages(Guid tenantId)
        {
            return await _connectionProvider.ExecuteListQueryAsync<LocalizationModel>(GetTenantLanguagesSQL,
                new SqlParameter[] { new SqlParameter("TenantId", tenantId.ToString()) });
        }

        /// <summary>
        /// The procedure receives only the serialized list, with no tenant id among its parameters;
        /// the languages are then re-read for tenantId and returned.
        /// </summary>
        public async Task<List<LocalizationModel>> UpdateTenantLanguages(Guid tenantId, List<LocalizationModel> localizations)
        {
            var localizationsJson = JsonSerializer.Serialize(localizations, _jsonSerializerOptions);
            await _connectionProvider.ExecuteNonQueryStoredProcedureAsync(TenantLanguagesUpdateSP,
            new SqlParameter[]{
                new SqlParameter("localizations", localizationsJson)
            });
            return await GetTenantLanguages(tenantId);
        }
    }
}
