/*
 * Reads roles from the vw_Role_Get view, either all of them or those visible from one
 * organisation, where visible means attached to that organisation's node or any ancestor in the
 * OrganisationHierarchy tree. Every query builds JSON with FOR JSON and passes the SQL to a
 * connection provider, which returns Role objects. The NonHierarchy methods run the same SQL
 * through NoHierachyRLSConnectionProvider instead of IConnectionProvider, so they differ only in
 * what that provider does with the connection.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.Structure;
using Administration.Data.Providers;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System.Text;
using System.Text.Json;

namespace Administration.Data.Services
{
    public class RoleDataService : IRoleDataService
    {
        private readonly NoHierachyRLSConnectionProvider _noHierachyConnectionProvider;
        private readonly IConnectionProvider _connectionProvider;
        private readonly JsonSerializerOptions _jsonSerializerOptions;
        private readonly ILogger _logger;

        private const string GetAllRolesSQL = @"
select vwRg.* 
from [dbo].[vw_Role_Get] as vwRg
FOR JSON PATH
";
        /// <summary>
        /// IsDescendantOf counts a node as its own descendant, so roles on the organisation itself
        /// are included along with those of its ancestors; roles on its child organisations are
        /// not.
        /// </summary>
        private const string GetRolesSQL = @"
select vwRg.* 
from [dbo].[vw_Role_Get] as vwRg
inner join [dbo].[Organisations] as o on o.[OrganisationHierarchy].IsDescendantOf(vwRg.[OrganisationHierarchy])=1 and o.OrganisationId = @organisationId
FOR JSON PATH
";
        /// <summary>
        /// {0} is filled by GetRolesByReferences with generated parameter names, never with the
        /// reference values themselves.
        /// </summary>
        private const string GetRolesByReferenceSQL = @"
select vwRg.* 
from [dbo].[vw_Role_Get] as vwRg
inner join [dbo].[Organisations] as o on o.[OrganisationHierarchy].IsDescendantOf(vwRg.[OrganisationHierarchy])=1 and o.OrganisationId = @organisationId 
where vwRg.Reference IN ({0})
FOR JSON PATH
";
        /// <summary>
        /// TOP 1 with WITHOUT_ARRAY_WRAPPER yields a single JSON object rather than an array.
        /// </summary>
        private const string GetRoleByIdSQL = @"
select top 1 vwRg.* 
from [dbo].[vw_Role_Get] as vwRg
inner join [dbo].[Organisations] as o on o.[OrganisationHierarchy].IsDescendantOf(vwRg.[OrganisationHierarchy])=1 and o.OrganisationId = @organisationId 
where vwRg.RoleId = @roleId
FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
";

        public RoleDataService(
            IConnectionProvider connectionProvider,
            JsonSerializerOptions jsonSerializerOptions,
            ILogger<RoleDataService> log,
            NoHierachyRLSConnectionProvider noHierachyConnectionProvider)
        {
            _connectionProvider = connectionProvider;
            _jsonSerializerOptions = jsonSerializerOptions;
            _logger = log;
            _noHierachyConnectionProvider = noHierachyConnectionProvider;
        }

        public async Task<List<Role>> GetAllRoles()
        {
            return await _connectionProvider.ExecuteListQueryAsync<Role>(GetAllRolesSQL);
        }

        public async Task<List<Role>> GetRoles(Guid organisationId)
        {
            return await _connectionProvider.ExecuteListQueryAsync<Role>(GetRolesSQL, new SqlParameter[]
                    {
                        new SqlParameter("organisationId", organisationId),
                    });
        }

        public async Task<List<Role>> GetAllRolesNonHierarchy()
        {
            return await _noHierachyConnectionProvider.ExecuteListQueryAsync<Role>(GetAllRolesSQL);
        }

        public async Task<List<Role>> GetRolesNonHierarchy(Guid organisationId)
        {
            return await _noHierachyConnectionProvider.ExecuteListQueryAsync<Role>(GetRolesSQL, new SqlParameter[]
                    {
                        new SqlParameter("organisationId", organisationId),
                    });
        }

        public async Task<List<Role>> GetRolesByReferences(List<string> references, string organisationId)
        {
            if (references.Count == 0)
            {
                return new List<Role>();
            }

            // If your references are strings, create a parameterized list for IN clause
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("organisationId", organisationId)
            };

            // Create unique parameter names for each reference value
            var paramBuilder = new StringBuilder();
            for (int i = 0; i < references.Count; i++)
            {
                var paramName = $"@Reference{i}"; // Unique parameter name for each reference

                paramBuilder.Append(paramName);
                if (i < references.Count - 1) paramBuilder.Append(", "); // Add a comma between parameter names

                // Add each reference value as an individual parameter
                parameters.Add(new SqlParameter(paramName, references[i]));
            }

            // Build the SQL query with the dynamically created parameter names
            string sql = string.Format(GetRolesByReferenceSQL, paramBuilder);

            return await _connectionProvider.ExecuteListQueryAsync<Role>(sql, parameters.ToArray());
        }

        /// <summary>
        /// A role outside the organisation's ancestor chain gives no row, the same as an unknown
        /// role id.
        /// </summary>
        public async Task<Role> GetRoleById(Guid roleId, string organisationId)
        {
            return await _connectionProvider.ExecuteQueryAsync<Role>(GetRoleByIdSQL, new SqlParameter[]
                    {
                        new SqlParameter("roleId", roleId),
                        new SqlParameter("organisationId", organisationId)
                    });
        }
    }
}
