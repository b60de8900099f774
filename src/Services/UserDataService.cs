/*
 * Reads and writes users in the administration database through SQL views and stored procedures,
 * and copies creates, updates and deletes on to the MyProgress, MyUsers and reporting data
 * services. Every query runs on one of two providers: the injected IConnectionProvider, or
 * NoHierachyRLSConnectionProvider for the NonHierarchy variants and EmailExists. Single-user reads
 * ask for one JSON object with WITHOUT_ARRAY_WRAPPER and pass through Found, so a missing row
 * comes back as null. Writes run their stored procedure first and then the copies, most of which
 * swallow their own failures. Creates and updates then read the user back.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;
using Administration.Data.Providers;
using Administration.Data.Utility;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using synemex.myusers.Models;
using System.Text;
using System.Text.Json;

namespace Administration.Data.Services
{
    public class UserDataService : IUserDataService
    {
        private readonly IConnectionProvider _connectionProvider;
        /// <summary>
        /// Runs the same SQL as _connectionProvider for the NonHierarchy methods,
        /// CreateUserNoHierarchy and EmailExists.
        /// </summary>
        private readonly NoHierachyRLSConnectionProvider _noHierachyConnectionProvider;
        private readonly JsonSerializerOptions _jsonSerializerOptions;
        private readonly ILogger _logger;
        private readonly IMyprogressUserDataService _myprogressUserDataService;
        private readonly IMyusersUserDataService _myusersUserDataService;
        private readonly IReportingDataService _repoReportingDataService;
        private readonly ITenantDataService _tenantDataService;
        private readonly IDataClient _dataClient;
        private const string UserCreateSP = "sp_UserCreate";
        private const string UserUpdateSP = "sp_UserUpdate";
        private const string UserDeleteSP = "sp_UserDelete";
        /// <summary>
        /// SendVerification fills {0} with the user's Guid in its default hyphenated form and sends
        /// the path to the tenant's PrimaryUrl.
        /// </summary>
        private const string SendVerificationApi = "api/users/{0}/sendverification";

        /// <summary>
        /// WITHOUT_ARRAY_WRAPPER returns a bare JSON object rather than a one-element array,
        /// matching the single User that ExecuteQueryAsync&lt;User&gt; deserializes.
        /// </summary>
        private const string GetUserByIdSQL = @"
select * 
from [dbo].[vw_User_Get]
where UserId = @UserId
FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
";
        /// <summary>
        /// With top 1 and no ORDER BY, an email held by several users yields one of their rows, and
        /// the database chooses which.
        /// </summary>
        private const string GetUserByEmailSQL = @"
select top 1 * 
from [dbo].[vw_User_Get]
where Email = @Email
FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
";
        /// <summary>
        /// GetUsersByIds fills {0} with a list of parameter names, never with the ids themselves.
        /// Without WITHOUT_ARRAY_WRAPPER the result is a JSON array, read as a list.
        /// </summary>
        private const string GetUsersByIdsSQL = @"
select * 
from [dbo].[vw_User_Get]
where UserId IN ({0})
FOR JSON PATH
";
        /// <summary>
        /// Each filter drops out when its parameter is NULL. An email alone matches on email only.
        /// With all four NULL, the first row of the view is returned.
        /// </summary>
        private const string GetUserBySearchPropertiesSQL = @"
select top 1 vwUg.* 
from [dbo].[vw_User_Get] as vwUg
where (@Email is null or vwUg.Email = @Email)
    and (@ExternalId is null or vwUg.ExternalIdentifier = @ExternalId)
    and (@FirstName is null or exists (select 1 from [dbo].[UserProperties] up where up.UserId = vwUg.UserId and up.FirstName = @FirstName))
    and (@LastName is null or exists (select 1 from [dbo].[UserProperties] up where up.UserId = vwUg.UserId and up.LastName = @LastName))
FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
";
        /// <summary>
        /// Matches the text either as the Guid written out by CONVERT or as ExternalIdentifier, so
        /// a caller may pass either form of identifier.
        /// </summary>
        private const string GetUserIdByIdentifierSQL = @"
select top 1 [UserId]
from [dbo].[Users]
where CONVERT(nvarchar(36), UserId) = @UserIdentifier
    OR ExternalIdentifier = @UserIdentifier
";
        /// <summary>
        /// Yields a single row holding 1 when the email is present and no row otherwise.
        /// EmailExists turns the missing row into false.
        /// </summary>
        private const string GetEmailExistsSQL = @"
select top 1 cast(1 as bit) as [exists]
from [dbo].[Users]
where [Email] = @Email
";
        private const string GetUsersForBulkExportSQL = @"
SELECT vwURg.*
FROM [dbo].[vw_UserRecord_Get] AS vwURg
INNER JOIN [dbo].[Organisations] AS o 
    ON vwURg.[OrganisationHierarchy].IsDescendantOf(o.[OrganisationHierarchy]) = 1 
WHERE o.OrganisationId = @organisationId
    AND (@includeArchived = 1 OR vwURg.Archived = 0)
FOR JSON PATH";

        // The rows external callers get, shaped as GroupDataService shapes its GroupModel rows.
        private const string UserModelSelect = @"
SELECT 
    uList.UserId
    ,uList.ExternalIdentifier as UserId3
    ,uList.FirstName
    ,uList.LastName
    ,uList.Email
    ,uList.OrganisationId as ParentId
    ,COALESCE(o.SystemId, o.Reference) as ParentReference
FROM [dbo].[UsersListing] uList
INNER JOIN Organisations o on o.OrganisationId = uList.OrganisationId
WHERE uList.TenantId = @tenantId
";
        // pageNumber counts from 0, as the OFFSET of GroupDataService's paginated query does.
        private const string GetAllUsersSQL = UserModelSelect + @"
ORDER BY uList.LastName, uList.UserId
OFFSET (@pageNumber)*@pageSize ROWS
FETCH NEXT @pageSize ROWS ONLY
FOR JSON PATH
";
        private const string GetUserByIdForExternalSQL = UserModelSelect + @"
    AND uList.UserId = @userId
FOR JSON PATH
";
        private const string GetUserByUserId3ForExternalSQL = UserModelSelect + @"
    AND uList.ExternalIdentifier = @userId3
FOR JSON PATH
";

        public UserDataService(
            IConnectionProvider connectionProvider,
            NoHierachyRLSConnectionProvider noHierachyConnectionProvider,
            JsonSerializerOptions jsonSerializerOptions,
            ILogger<UserDataService> log,
            IMyprogressUserDataService myprogressUserDataService,
            IReportingDataService reportingDataService,
            IMyusersUserDataService myusersUserDataService,
            ITenantDataService tenantDataService,
            IDataClient dataClient)
        {
            _connectionProvider = connectionProvider;
            _noHierachyConnectionProvider = noHierachyConnectionProvider;
            _jsonSerializerOptions = jsonSerializerOptions;
            _logger = log;
            _myprogressUserDataService = myprogressUserDataService;
            _repoReportingDataService = reportingDataService;
            _myusersUserDataService = myusersUserDataService;
            _tenantDataService = tenantDataService;
            _dataClient = dataClient;
        }

        public async Task<User> GetUserById(Guid id)
        {
            return Found(await _connectionProvider.ExecuteQueryAsync<User>(GetUserByIdSQL, new SqlParameter(Strings.pUserId, id)));
        }

        public async Task<User> GetUserByIdNonHierarchy(Guid id)
        {
            return Found(await _noHierachyConnectionProvider.ExecuteQueryAsync<User>(GetUserByIdSQL, new SqlParameter(Strings.pUserId, id)));
        }

        public async Task<User> GetUserByEmail(string email)
        {
            return Found(await _connectionProvider.ExecuteQueryAsync<User>(GetUserByEmailSQL, new SqlParameter(Strings.pEmail, email)));
        }

        public async Task<List<User>> GetUsersByIds(List<Guid> userIds)
        {
            // Returns early because an empty list would produce "IN ()", which is not valid SQL.
            if (userIds == null || userIds.Count == 0)
            {
                return new List<User>();
            }

            List<SqlParameter> parameters = new List<SqlParameter>();
            StringBuilder idList = new StringBuilder();
            for (int i = 0; i < userIds.Count; i++)
            {
                string parameterName = $"@UserId{i}";
                idList.Append(parameterName);
                // The comma goes between names only, so the last name has none after it.
                if (i < userIds.Count - 1)
                {
                    idList.Append(", ");
                }
                parameters.Add(new SqlParameter(parameterName, userIds[i]));
            }

            return await _connectionProvider.ExecuteListQueryAsync<User>(string.Format(GetUsersByIdsSQL, idList), parameters.ToArray());
        }

        public async Task<User> GetUserBySearchProperties(string emailAddress, string uniqueIdentifier, string firstName, string lastName)
        {
            // Nulls are sent as DBNull.Value so that the "@x is null" tests in the SQL skip that
            // filter. A SqlParameter whose Value is a C# null is not sent at all, and the query
            // would then fail for lack of it.
            return Found(await _connectionProvider.ExecuteQueryAsync<User>(GetUserBySearchPropertiesSQL,
                new SqlParameter(Strings.pEmail, (object)emailAddress ?? DBNull.Value),
                new SqlParameter(Strings.pExternalId, (object)uniqueIdentifier ?? DBNull.Value),
                new SqlParameter("firstName", (object)firstName ?? DBNull.Value),
                new SqlParameter("lastName", (object)lastName ?? DBNull.Value)));
        }

        public async Task<Guid?> GetUserIdByIdentifier(string userIdentifier)
        {
            return await _connectionProvider.ExecuteScalarAsync<Guid?>(GetUserIdByIdentifierSQL, new SqlParameter(Strings.pUserIdentifier, userIdentifier));
        }

        public async Task<bool> EmailExists(string email)
        {
            // No matching row gives a null bool?, which GetValueOrDefault turns into false.
            return (await _noHierachyConnectionProvider.ExecuteScalarAsync<bool?>(GetEmailExistsSQL, new SqlParameter(Strings.pEmail, email))).GetValueOrDefault(false);
        }

        public async Task GetUserByIdToStream(Guid id, Stream stream)
        {
            // Serializes whatever GetUserById returns, so a missing user writes the JSON literal
            // null to the stream.
            await JsonSerializer.SerializeAsync(stream, await GetUserById(id), _jsonSerializerOptions);
        }

        public async Task<List<UserRecord>> GetUsersForBulkExport(Guid organisationId, bool includeArchived)
        {
            return await _connectionProvider.ExecuteListQueryAsync<UserRecord>(GetUsersForBulkExportSQL,
                new SqlParameter(Strings.pOrganisationId, organisationId),
                new SqlParameter(Strings.pIncludeArchived, includeArchived));
        }

        public async Task<User> CreateUser(User user, string authToken, string tenantId, bool sendVerifcation)
        {
            // Both create methods share Create. They differ only in the provider that runs the
            // stored procedure and in the read used to fetch the new user back.
            return await Create(_connectionProvider, GetUserById, user, authToken, tenantId, sendVerifcation);
        }

        public async Task<User> CreateUserNoHierarchy(User user, string authToken, string tenantId, bool sendVerifcation)
        {
            return await Create(_noHierachyConnectionProvider, GetUserByIdNonHierarchy, user, authToken, tenantId, sendVerifcation);
        }

        public async Task<List<User>> CreateUserBulk(List<User> users)
        {
            // Users are created one after another, each awaited. No verification is sent and no
            // auth token is passed. If the stored procedure throws for one user, the loop stops
            // and the users before it stay created.
            List<User> result = new List<User>();
            foreach (User user in users)
            {
                result.Add(await CreateUser(user, null, user.TenantId.ToString(), false));
            }
            return result;
        }

        public async Task<User> UpdateUser(Guid id, User user, string tenant, Guid orgininalOrganisationId)
        {
            // The whole user goes to the stored procedure as one JSON string, serialized with the
            // shared options.
            await _connectionProvider.ExecuteNonQueryStoredProcedureAsync(UserUpdateSP,
                new SqlParameter(Strings.pUserId, id),
                new SqlParameter(Strings.pUser, JsonSerializer.Serialize(user, _jsonSerializerOptions)));

            // The MyProgress and MyUsers copies swallow any exception without logging it, so the
            // update carries on. MyProgress also receives orgininalOrganisationId next to the
            // user's current OrganisationId.
            try
            {
                await _myprogressUserDataService.UpdateUser(user, id, user.OrganisationId, tenant, orgininalOrganisationId);
            }
            catch { }
            try
            {
                await _myusersUserDataService.UpdateUser(user, id, user.OrganisationId.ToString(), tenant);
            }
            catch { }

            // A null or empty tenant skips the reporting update. An exception from it is not
            // caught, so it reaches the caller after the database and the copies have already
            // changed.
            if (!string.IsNullOrEmpty(tenant))
            {
                await _repoReportingDataService.UpdateUser(id, user, tenant);
            }

            return await GetUserById(id);
        }

        public async Task<User> UpdateUserNonHierarchy(Guid id, User user, string tenantId, Guid originalOrganisationId)
        {
            // Copies only to reporting, not to MyProgress or MyUsers, and reads the result back
            // through the same NonHierarchy provider.
            await _noHierachyConnectionProvider.ExecuteNonQueryStoredProcedureAsync(UserUpdateSP,
                new SqlParameter(Strings.pUserId, id),
                new SqlParameter(Strings.pUser, JsonSerializer.Serialize(user, _jsonSerializerOptions)));

            if (!string.IsNullOrEmpty(tenantId))
            {
                await _repoReportingDataService.UpdateUser(id, user, tenantId);
            }

            return await GetUserByIdNonHierarchy(id);
        }

        public async Task DeleteUser(Guid id, string tenantId, string deleter)
        {
            // Only this stored procedure's failure reaches the caller. Each copy after it is tried
            // in turn with errors swallowed, so a failing MyProgress delete still lets the MyUsers
            // and reporting deletes run.
            await _connectionProvider.ExecuteNonQueryStoredProcedureAsync(UserDeleteSP, new SqlParameter(Strings.pUserId, id));
            try
            {
                await _myprogressUserDataService.DeleteUser(id, tenantId);
            }
            catch { }
            try
            {
                await _myusersUserDataService.DeleteUser(id, tenantId, deleter);
            }
            catch { }
            try
            {
                await _repoReportingDataService.DeleteUser(id, tenantId);
            }
            catch { }
        }

        public async Task SendVerification(Guid userId, string authToken, string tenantId, string json = "")
        {
            // new Guid throws FormatException unless tenantId is a Guid string, and it does so
            // before any request is sent.
            Tenant tenant = await _tenantDataService.GetTenant(new Guid(tenantId));
            await _dataClient.SendAsync(tenant.PrimaryUrl, string.Format(SendVerificationApi, userId), authToken, json);
        }

        public async Task<List<UserModel>> GetAllUsers(string topLevelOrgId, int pageNumber, int pageSize)
        {
            // topLevelOrgId is sent as @tenantId. For example, pageNumber 2 with pageSize 25 skips
            // 50 rows and returns rows 51 to 75 by last name. UserId breaks ties so that pages do
            // not overlap.
            return await _connectionProvider.ExecuteListQueryAsync<UserModel>(GetAllUsersSQL,
                new SqlParameter(Strings.pTenantId, topLevelOrgId),
                new SqlParameter(Strings.pPageNumber, pageNumber),
                new SqlParameter(Strings.pPageSize, pageSize));
        }

        public async Task<UserModel> GetUserByIdForExternal(Guid userId, string topLevelOrgId)
        {
            List<UserModel> users = await _connectionProvider.ExecuteListQueryAsync<UserModel>(GetUserByIdForExternalSQL,
                new SqlParameter(Strings.pTenantId, topLevelOrgId),
                new SqlParameter(Strings.pUserId, userId));
            // The query yields an array, so FirstOrDefault turns no match into null.
            return users.FirstOrDefault();
        }

        public async Task<UserModel> GetUserByUserId3ForExternal(string userId3, string topLevelOrgId)
        {
            List<UserModel> users = await _connectionProvider.ExecuteListQueryAsync<UserModel>(GetUserByUserId3ForExternalSQL,
                new SqlParameter(Strings.pTenantId, topLevelOrgId),
                new SqlParameter(Strings.pUserId3, userId3));
            return users.FirstOrDefault();
        }

        /// <summary>
        /// Stores a new user, copies it to MyProgress, MyUsers and reporting (a copy that fails stops
        /// neither the create nor the other copies), then sends the verification when asked.
        /// </summary>
        private async Task<User> Create(IConnectionProvider provider, Func<Guid, Task<User>> readBack, User user, string authToken, string tenantId, bool sendVerifcation)
        {
            // The stored procedure takes the user as JSON and returns the new id, which every
            // later step uses. If it throws, nothing is copied.
            Guid userId = await provider.ExecuteScalarStoredProcedureAsync<Guid>(UserCreateSP,
                new SqlParameter(Strings.pUser, JsonSerializer.Serialize(user, _jsonSerializerOptions)));

            try
            {
                // A null or empty ExternalIdentifier goes to MyProgress as an empty string.
                string userId2 = string.IsNullOrEmpty(user.ExternalIdentifier) ? "" : user.ExternalIdentifier;
                // The email is passed for two arguments, followed by the fixed string "student".
                await _myprogressUserDataService.CreateUser(user, userId, userId2, user.OrganisationId, user.Email, user.Email, tenantId, "student");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Problem copying new user {userId}");
            }
            try
            {
                await _myusersUserDataService.CreateUser(user, userId, user.OrganisationId.ToString(), user.Email, user.Email, tenantId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Problem copying new user {userId}");
            }

            // The read-back happens after the MyProgress and MyUsers copies but before reporting,
            // so reporting receives the user as the database stores it. If the read finds nothing,
            // Found gives null, and that null goes to reporting and back to the caller.
            User newUser = await readBack(userId);
            try
            {
                await _repoReportingDataService.CreateUser(newUser, tenantId);
            }
            catch { }

            // Verification failures are not caught, so they reach the caller even though the user
            // is already stored and copied.
            if (sendVerifcation)
            {
                await SendVerification(userId, authToken, tenantId);
            }
            return newUser;
        }

        // The connection provider answers a missing row with an empty user; callers test for null.
        private static User Found(User user) => user == null || user.UserId == Guid.Empty ? null : user;
    }
}
