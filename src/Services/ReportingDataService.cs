/*
 * Mirrors organisation, group and user changes into the store behind ReportConnectionString by
 * calling its stored procedures, passing entities as JSON plus a tenant id. Every write goes
 * through ExecuteNonQueryStoredProcedureAsync, and each call opens a new connection from the
 * connection string read in the constructor. The Update methods first ask that store whether the
 * row exists and call the matching create procedure when it does not, so an update can also seed a
 * missing record. The other public methods catch and log their own exceptions, so a reporting
 * failure does not reach their caller, and the create and update methods return the value they
 * were given.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.Options;
using Administration.Data.Models.Structure;
using Azure.Core;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Data;
using System.Text.Json;

namespace Administration.Data.Services
{
    public class ReportingDataService : IReportingDataService
    {
        /// <summary>
        /// Stored procedure names run on the reporting connection; UpdateGroup,
        /// UpdateOrganisationAsync and UpdateUser also reuse the create procedures as the fallback
        /// for rows missing there.
        /// </summary>
        private const string UserCreateSP = "sp_UserCreate";
        private const string UserUpdateSP = "sp_UserUpdate";
        private const string UserDeleteSP = "sp_UserDelete";
        /// <summary>
        /// Used only for the parent-organisation lookup in UpdateOrganisationAsync, the one query
        /// here that does not go through the reporting connection string.
        /// </summary>
        private readonly IConnectionProvider _connectionProvider;

        private const string OrganisationCreateSP = "sp_OrganisationCreate";

        private const string OrganisationUpdateSP = "sp_OrganisationUpdate";

        private const string OrganisationDeleteSP = "sp_OrganisationDelete";

        private const string OrganisationReParentSP = "sp_OrganisationReparent";
        private const string GroupCreateSP = "sp_GroupCreate";

        private const string GroupUpdateSP = "sp_GroupUpdate";

        private const string GroupDeleteSP = "sp_GroupDelete";
        /// <summary>
        /// Read once in the constructor; every stored procedure call and existence check opens its
        /// own connection with it.
        /// </summary>
        private readonly string _reportingConnectionString;
        /// <summary>
        /// Applied to every entity this class serializes before handing it to a procedure.
        /// </summary>
        private readonly JsonSerializerOptions _jsonSerializerOptions;
        private readonly ILogger _logger;

        private const string GetParentOrgIdByOrganisationId = @"
SELECT 

    parent.[OrganisationId] AS ParentOrganisationId
FROM 
    [dbo].[Organisations] AS child
LEFT JOIN 
    [dbo].[Organisations] AS parent 
    ON child.OrganisationHierarchy.GetAncestor(1) = parent.OrganisationHierarchy
	WHERE child.OrganisationId = @organisationId
";

        /// <summary>
        /// Reads options.Value a single time, so this instance keeps the connection string it saw
        /// at construction.
        /// </summary>
        public ReportingDataService(
            IOptions<DynamicConnectionStringOptions> options,
            ILogger<ReportingDataService> log,
            JsonSerializerOptions jsonSerializerOptions, IConnectionProvider connectionProvider)
        {
            _reportingConnectionString = options.Value.ReportConnectionString;
            _jsonSerializerOptions = jsonSerializerOptions;
            _logger = log;
            _connectionProvider = connectionProvider;
        }

        /// <summary>
        /// Serializes the organisation and sends it with its parent id and tenant to the create
        /// procedure. Any exception, from serialization or SQL, is logged with the organisation id
        /// and swallowed, so the caller gets org back whether or not the reporting row was written.
        /// </summary>
        public async Task<Organisation> CreateChildOrganisation(Guid parentId, Organisation org, string tenantId)
        {
            try
            {
                var json = JsonSerializer.Serialize(org, _jsonSerializerOptions);
                await ExecuteNonQueryStoredProcedureAsync(OrganisationCreateSP, new[] {
                new SqlParameter("parentId", parentId),
                new SqlParameter("organisation",json),
                new SqlParameter("tenantId", tenantId)
            });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Problem  creating  organisation record {org.OrganisationId} for reporting dw.");
            }
            return org;
        }

        /// <summary>
        /// Same pattern as CreateChildOrganisation without a parent id: the group's JSON and the
        /// tenant go to the group create procedure, failures are only logged, and gr is returned
        /// either way.
        /// </summary>
        public async Task<Group> CreateGroup(Group gr, string tenantId)
        {
            try
            {
                var json = JsonSerializer.Serialize(gr, _jsonSerializerOptions);
                await ExecuteNonQueryStoredProcedureAsync(GroupCreateSP, new[] {
                new SqlParameter("group",json),
                new SqlParameter("tenantId", tenantId)
            });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Problem  creating  group record {gr.GroupId} for reporting dw.");
            }
            return gr;
        }

        /// <summary>
        /// Sends the user as JSON to the user create procedure; unlike UpdateUser it sends the
        /// Emails list as it is.
        /// </summary>
        public async Task<User> CreateUser(User u, string tenantId)
        {
            try
            {
                var json = JsonSerializer.Serialize(u, _jsonSerializerOptions);
                await ExecuteNonQueryStoredProcedureAsync(UserCreateSP, new[] {
                new SqlParameter("user", json),
                new SqlParameter("tenantId", tenantId)
            });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Problem  creating  user record {u.UserId} for reporting dw.");
            }
            return u;
        }

        /// <summary>
        /// Errors are logged, not thrown, so the caller cannot tell whether the group row was
        /// removed.
        /// </summary>
        public async Task DeleteGroup(Guid groupId, string tenantId)
        {
            try
            {
                await ExecuteNonQueryStoredProcedureAsync(GroupDeleteSP, new[] {
                new SqlParameter("groupId", groupId),
                new SqlParameter("tenantId", tenantId)
            });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Problem deleteing group {groupId} for reporting dw.");
            }
        }

        /// <summary>
        /// Same as DeleteGroup for organisations: id and tenant go to the delete procedure,
        /// failures are only logged.
        /// </summary>
        public async Task DeleteOrganisationById(Guid organisationId, string tenantId)
        {
            try
            {
                await ExecuteNonQueryStoredProcedureAsync(OrganisationDeleteSP, new[] {
                new SqlParameter("organisationId", organisationId),
                new SqlParameter("tenantId", tenantId)
            });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Problem deleteing organisation {organisationId} for reporting dw.");
            }
        }

        /// <summary>
        /// Moves the organisation under a new parent through the reparent procedure; it is the only
        /// write here that sends no tenant id, and a failure is logged with both ids.
        /// </summary>
        public async Task ReparentOrganisation(Guid id, Guid parentId)
        {
            try
            {
                await ExecuteNonQueryStoredProcedureAsync(OrganisationReParentSP, new[] {
                new SqlParameter("organisationId", id),
                new SqlParameter("parentId", parentId)
            });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"error reparenting org {id} to parentId {parentId}");
            }
        }

        public async Task DeleteUser(Guid userId, string tenantId)
        {
            try
            {
                await ExecuteNonQueryStoredProcedureAsync(UserDeleteSP, new[] {
                new SqlParameter("userId", userId),
                new SqlParameter("tenantId", tenantId) });

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Problem deleteing {userId} for reporting dw.");
            }
        }

        /// <summary>
        /// When the reporting Groups table has the group, the update procedure gets id, JSON and
        /// tenant; otherwise the create procedure is called with the same three values, including
        /// groupId, which CreateGroup does not send.
        /// </summary>
        public async Task<Group> UpdateGroup(Guid groupId, Group gr, string tenantId)
        {
            try
            {
                // GetGroupById rethrows its errors, which land in this method's catch, so a failed
                // existence check skips both writes.
                var exists = await GetGroupById(groupId, _reportingConnectionString, tenantId);
                var json = JsonSerializer.Serialize(gr, _jsonSerializerOptions);
                // GetGroupById returns true or false, never null, so a missing row takes the
                // create branch.
                if (exists.HasValue && exists.Value)
                {
                    await ExecuteNonQueryStoredProcedureAsync(GroupUpdateSP, new[] {
                    new SqlParameter("groupId", groupId),
                    new SqlParameter("group", json),
                    new SqlParameter("tenantId", tenantId)
                });
                }
                else
                {
                    await ExecuteNonQueryStoredProcedureAsync(GroupCreateSP, new[] {
                    new SqlParameter("groupId", groupId),
                    new SqlParameter("group", json),
                    new SqlParameter("tenantId", tenantId)
                });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Problem  updating  group  record {groupId} for reporting dw.");
            }
            return gr;
        }

        /// <summary>
        /// Takes the organisation already as JSON text and returns the id it was given, whether or
        /// not the write succeeded. An existing reporting row goes to the update procedure; a
        /// missing one is created under the parent found by GetParentOrgIdByOrganisationId.
        /// </summary>
        public async Task<Guid> UpdateOrganisationAsync(Guid organisationId, string org, string tenantId)
        {
            try
            {
                var exists = await GetOrganisationById(organisationId, _reportingConnectionString, tenantId);
                if (exists.HasValue && exists.Value)
                {
                    await ExecuteNonQueryStoredProcedureAsync(OrganisationUpdateSP, new[] {
                    new SqlParameter("organisationId", organisationId),
                    new SqlParameter("organisation",org),
                    new SqlParameter("tenantId", tenantId)
                });
                }
                else
                {
                    // The parent lookup runs through _connectionProvider rather than the reporting
                    // connection string, so the hierarchy is read from whatever database that
                    // provider targets; for a root organisation the query yields NULL.
                    var parentOrgId = await _connectionProvider.ExecuteScalarAsync<Guid>(GetParentOrgIdByOrganisationId, new[] { new SqlParameter("organisationId", organisationId) });
                    await ExecuteNonQueryStoredProcedureAsync(OrganisationCreateSP, new[] {
                    new SqlParameter("parentId", parentOrgId),
                    new SqlParameter("organisation",org),
                    new SqlParameter("tenantId", tenantId)
                });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Problem  updating  organisation  record {organisationId} for reporting dw.");
            }
            return organisationId;
        }

        /// <summary>
        /// Existence probe on the reporting Organisations table: the query returns a single bit 1
        /// when the id is present and no row otherwise, which QuerySingleOrDefaultAsync turns into
        /// null and the ?? into false. Unlike the public methods it logs and rethrows, leaving the
        /// outcome to the caller's catch.
        /// </summary>
        private async Task<bool?> GetOrganisationById(Guid organisationId, string connString, string tenantId)
        {
            string sql = @"
         select top 1 cast(1 as bit) as [exists] FROM [dbo].[Organisations] WHERE [OrganisationId] = @organisationId
    ";

            try
            {
                using var connection = new SqlConnection(connString);
                return await connection.QuerySingleOrDefaultAsync<bool?>(sql, new { organisationId, tenantId }) ?? false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Problem checking if organisation exists");
                throw;
            }
        }

        private async Task<bool?> GetGroupById(Guid groupId, string connString, string tenantId)
        {
            string sql = @"
         select top 1 cast(1 as bit) as [exists] FROM [dbo].[Groups] WHERE [GroupId] = @groupId
    ";

            try
            {
                using var connection = new SqlConnection(connString);
                return await connection.QuerySingleOrDefaultAsync<bool?>(sql, new { groupId, tenantId }) ?? false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Problem checking if groups exists");
                throw;
            }
        }

        private async Task<bool?> GetUserById(Guid userId, string connString, string tenantId)
        {
            string sql = @"
         select top 1 cast(1 as bit) as [exists] FROM [dbo].[Users] WHERE [UserId] = @userId
    ";

            try
            {
                using var connection = new SqlConnection(connString);
                return await connection.QuerySingleOrDefaultAsync<bool?>(sql, new { userId, tenantId }) ?? false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Problem checking if user exists");
                throw;
            }
        }

        /// <summary>
        /// Upserts the user like UpdateGroup, but the create fallback receives only the JSON and
        /// tenant, the same values CreateUser sends.
        /// </summary>
        public async Task<User> UpdateUser(Guid userId, User u, string tenantId)
        {
            try
            {
                var exists = await GetUserById(userId, _reportingConnectionString, tenantId);
                // Drops every Emails entry equal to the primary Email before serializing; with
                // Emails holding the primary address and one other, only the other remains. The
                // list is reassigned on the caller's object, so the returned u carries the
                // filtered list, and a null Emails throws here and ends in the catch, skipping the
                // write.
                u.Emails = u.Emails.Where(a => a.EmailAddress != u.Email).ToList();
                var json = JsonSerializer.Serialize(u, _jsonSerializerOptions);
                if (exists.HasValue && exists.Value)
                {
                    await ExecuteNonQueryStoredProcedureAsync(UserUpdateSP, new[] {
                    new SqlParameter("userId", userId),
                    new SqlParameter("user", json),
                    new SqlParameter("tenantId", tenantId) });
                }
                else
                {
                    await ExecuteNonQueryStoredProcedureAsync(UserCreateSP, new[] {
                        new SqlParameter("user", json),
                        new SqlParameter("tenantId", tenantId) });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Problem  updating  user record {u.UserId} for reporting dw.");
            }
            return u;
        }

        /// <summary>
        /// Opens a new connection for each call, runs the named stored procedure with the given
        /// parameters and disposes both command and connection afterwards. It has no catch, so
        /// errors reach the calling method's catch. The connection is opened synchronously; only
        /// the execute is awaited.
        /// </summary>
        public async Task ExecuteNonQueryStoredProcedureAsync(string storedProcedure, SqlParameter[] parameters = null)
        {
            using (var connection = new SqlConnection(_reportingConnectionString))
            {
                connection.Open();

                using (var command = connection.CreateCommand())
                {
                    command.CommandType = CommandType.StoredProcedure;
                    command.CommandText = storedProcedure;

                    // A null array is allowed, for a procedure called without arguments.
                    if (parameters != null) command.Parameters.AddRange(parameters);

                    await command.ExecuteNonQueryAsync();
                }
            }
        }
    }
}
