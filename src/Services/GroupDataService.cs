/*
 * Reads and writes groups in a SQL Server database through two connection providers, and after
 * each create, update or delete it passes the change on to two user data services and a reporting
 * service. Reads are mostly FOR JSON queries held as constants. The hierarchy-aware queries join
 * Organisations with hierarchyid IsDescendantOf to limit results to a tenant's organisation tree.
 * Writes go through stored procedures that take the group serialized as JSON, and the stored group
 * is then read back by ID so callers and the reporting service get the database's copy. Lookups by
 * many references are split into batches of 2000, with one SQL parameter per reference, and
 * methods ending in NonHierarchy repeat the same steps through the second provider.
 */
using Administration.Data.Contracts;
using Administration.Data.Models;
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;
using Administration.Data.Providers;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using synemex.myusers.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Administration.Data.Services
{
    /// <summary>
    /// All fields are readonly and assigned only in the constructor; each method builds its own
    /// parameters and query text per call.
    /// </summary>
    public class GroupDataService : IGroupDataService
    {
        private readonly IConnectionProvider _connectionProvider;
        /// <summary>
        /// Runs the same SQL and stored procedures as _connectionProvider for the NonHierarchy
        /// methods, ReferenceExists and GetGroupByTypeAndOrganisation.
        /// </summary>
        private readonly NoHierachyRLSConnectionProvider _noHierachyConnectionProvider;
        /// <summary>
        /// Used for every group serialization sent to the create and update stored procedures, so
        /// both providers' paths send the same JSON shape.
        /// </summary>
        private readonly JsonSerializerOptions _jsonSerializerOptions;
        private readonly Microsoft.Extensions.Logging.ILogger _logger;
        /// <summary>
        /// These stored procedure names are shared by both providers; create and update take the
        /// group as one JSON parameter named group, while update and delete identify the row by
        /// groupId.
        /// </summary>
        private const string GroupCreateSP = "sp_GroupCreate";
        private const string GroupUpdateSP = "sp_GroupUpdate";
        private const string GroupDeleteSP = "sp_GroupDelete";
        /// <summary>
        /// Together with the two services below, these receive group changes after the database
        /// write, mostly inside try blocks that discard their failures.
        /// </summary>
        private readonly IMyprogressUserDataService _myprogressUserDataService;
        private readonly IMyusersUserDataService _myusersUserDataService;
        private readonly IReportingDataService _repoReportingDataService;



        private const string GetGroupsByReferencesQuery = @"
        SELECT SystemId AS Reference, GroupId
        FROM [dbo].[Groups]
        WHERE SystemId IN ({0})
        FOR JSON PATH
        ";

        /// <summary>
        /// {0} appears twice, so the same parameter names fill both IN lists and the parameter
        /// count stays at one per reference plus tenantId. A group under nested organisations joins
        /// once per ancestor in the tenant, and DISTINCT collapses those repeats; ExternalGroupId
        /// prefers SystemId and falls back to Reference.
        /// </summary>
        private const string GetUsersInGroupsByReferencesQuery = @"
        SELECT DISTINCT
	        up.FirstName
	        ,up.LastName
	        ,u.Email as PrimaryEmail
	        ,u.UserId as SynemexUserId
	        ,u.Email as SynemexUserName
	        ,u.ExternalIdentifier as ExternalUserId
	        ,gp.Name as [Group]
	        ,COALESCE(g.systemId, g.reference) as ExternalGroupId
	        ,gu.RoleId as [Role]
	        ,gu.DateCreated as DateJoinedGroup
        FROM [dbo].[GroupUsers] gu
        INNER JOIN [Users] u on u.UserId = gu.UserId
        INNER JOIN [UserProperties] up on up.UserId = gu.UserId
        INNER JOIN [Groups] g on g.GroupId = gu.GroupId
        INNER JOIN [GroupProperties] gp on gp.GroupId = g.GroupId
        INNER JOIN [dbo].[Organisations] as o on g.TenantId = @tenantId AND o.TenantId = @tenantId
            AND g.[OrganisationHierarchy].IsDescendantOf(o.[OrganisationHierarchy]) = 1
        WHERE g.SystemId IN({0}) OR g.Reference IN ({0})
        FOR JSON PATH
        ";

        /// <summary>
        /// Same columns and tenant filter as GetUsersInGroupsByReferencesQuery but with no group
        /// filter, so it returns every membership row in the tenant.
        /// </summary>
        private const string GetUsersInTenantQuery = @"
        SELECT DISTINCT
	        up.FirstName
	        ,up.LastName
	        ,u.Email as PrimaryEmail
	        ,u.UserId as SynemexUserId
	        ,u.Email as SynemexUserName
	        ,u.ExternalIdentifier as ExternalUserId
	        ,gp.Name as [Group]
	        ,COALESCE(g.systemId, g.reference) as ExternalGroupId
	        ,gu.RoleId as [Role]
	        ,gu.DateCreated as DateJoinedGroup
        FROM [dbo].[GroupUsers] gu
        INNER JOIN [Users] u on u.UserId = gu.UserId
        INNER JOIN [UserProperties] up on up.UserId = gu.UserId
        INNER JOIN [Groups] g on g.GroupId = gu.GroupId
        INNER JOIN [GroupProperties] gp on gp.GroupId = g.GroupId
        INNER JOIN [dbo].[Organisations] as o on g.TenantId = @tenantId AND o.TenantId = @tenantId
            AND g.[OrganisationHierarchy].IsDescendantOf(o.[OrganisationHierarchy]) = 1
        FOR JSON PATH
        ";

        /// <summary>
        /// Same shape and tenant filter again, limited to the memberships of one user ID.
        /// </summary>
        private const string GetUsersGroupsQuery = @"
        SELECT DISTINCT
            up.FirstName
            ,up.LastName
            ,u.Email as PrimaryEmail
            ,u.UserId as SynemexUserId
            ,u.Email as SynemexUserName
            ,u.ExternalIdentifier as ExternalUserId
            ,gp.Name as [Group]
            ,COALESCE(g.systemId, g.reference) as ExternalGroupId
            ,gu.RoleId as [Role]
            ,gu.DateCreated as DateJoinedGroup
        FROM [dbo].[GroupUsers] gu
        INNER JOIN [Users] u on u.UserId = gu.UserId
        INNER JOIN [UserProperties] up on up.UserId = gu.UserId
        INNER JOIN [Groups] g on g.GroupId = gu.GroupId
        INNER JOIN [GroupProperties] gp on gp.GroupId = g.GroupId
        INNER JOIN [dbo].[Organisations] as o on g.TenantId = @tenantId AND o.TenantId = @tenantId
            AND g.[OrganisationHierarchy].IsDescendantOf(o.[OrganisationHierarchy]) = 1
        WHERE u.UserId = @userId
        FOR JSON PATH
        ";

        /// <summary>
        /// WITHOUT_ARRAY_WRAPPER makes the JSON a single object rather than an array, matching the
        /// single Group type the callers request.
        /// </summary>
        private const string GetGroupByIdSQL = @"
		select * 
		from [dbo].[vw_Group_Get]
		where groupId = @GroupId
		FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
		";
        /// <summary>
        /// Matches either SystemId or Reference, so one value can identify a group by either
        /// column.
        /// </summary>
        private const string GetGroupIdByReference = @"
        select [GroupId]
        from [dbo].[Groups]
        where SystemId = @groupReference
        OR Reference = @groupReference
        ";
        private const string GetGroupByNameSQL = @"
		select * 
		from [dbo].[vw_Group_Get]
		where Name = @GroupName
		FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
		";

        /// <summary>
        /// Restricted to one tenant and matched by SystemId or Reference; GroupId1 is the external
        /// identifier with SystemId first, and SubgroupType is always an empty string.
        /// </summary>
        private const string GetGroupByReferenceInHierarchy = @"
        SELECT 
	        gpList.GroupId
	        ,COALESCE(gpList.SystemId, gpList.Reference) as GroupId1
	        ,gpList.Name as GroupName
	        ,gpList.GroupTypeName as GroupType
	        ,gpList.StartDate
	        ,gpList.EndDate
	        ,gpList.OrganisationId as ParentId
	        ,COALESCE(o.SystemId, o.Reference) as ParentReference
	        ,'' as SubgroupType
        FROM [dbo].[GroupsListing] gpList
        INNER JOIN Organisations o on o.OrganisationId = gpList.OrganisationId
        WHERE gpList.TenantId = @tenantId
            AND (gpList.SystemId = @groupReference
                OR gpList.Reference = @groupReference)
        FOR JSON PATH
        ";

        /// <summary>
        /// Two halves: groups where the user's membership row carries the requested role, plus
        /// groups where the membership row has no role and the user's own RoleId in Users equals
        /// it. A membership row is either null-role or not, so it contributes to at most one half.
        /// </summary>
        private const string GetGroupIdsByUserId = @"
        select [GroupId]
        from [dbo].[GroupUsers]
        where UserId = @UserId AND RoleId = @RoleId
        union all
        select gu.[GroupId]
        from [dbo].[GroupUsers] as gu
        inner join [dbo].[Users] as u on u.UserId = @UserId and u.TenantId = gu.TenantId
        where gu.UserId = @UserId AND gu.RoleId is null and u.RoleId = @RoleId
        ";

        private const string GetUserIdsByUserId = @"
        select distinct gu2.[UserId]
        from [dbo].[GroupUsers] as gu1
        inner join [dbo].[GroupUsers] as gu2 on gu1.TenantId = gu2.TenantId and gu1.GroupId = gu2.GroupId
        where gu1.UserId = @UserId and gu1.RoleId = @RoleId
        union all
        select distinct gu2.[UserId]
        from [dbo].[GroupUsers] as gu1
        inner join [dbo].[GroupUsers] as gu2 on gu1.TenantId = gu2.TenantId and gu1.GroupId = gu2.GroupId
        inner join [dbo].[Users] as u on u.UserId = @UserId and u.TenantId = gu1.TenantId
        where gu1.UserId = @UserId and gu1.RoleId is null and u.RoleId = @RoleId
        ";

        private const string GetGroupsByTenantIdSQL = @"
        SELECT * 
        FROM [dbo].[vw_Group_Get]
        WHERE TenantId = @TenantId
        FOR JSON PATH
        ";

        private const string GetGroupsByTenantIdPaginatedSQL = @"
        SELECT 
			gpList.GroupId
			,COALESCE(gpList.SystemId, gpList.Reference) as GroupId1
			,gpList.Name as GroupName
			,gpList.GroupTypeName as GroupType
			,gpList.StartDate
			,gpList.EndDate
			,gpList.OrganisationId as ParentId
			,COALESCE(o.SystemId, o.Reference) as ParentReference
			,'' as SubgroupType
        FROM [dbo].[GroupsListing] gpList
		INNER JOIN Organisations o on o.OrganisationId = gpList.OrganisationId
        WHERE gpList.TenantId = @tenantid
        ORDER BY Name
        OFFSET (@pageNumber)*@pageSize ROWS
        FETCH NEXT @pageSize ROWS ONLY
        FOR JSON PATH
";

        /// <summary>
        /// The distinct (GroupId, UserId) pairs are counted before the DELETE because the rows are
        /// gone afterwards; the count is then returned as the only result, cast to varchar. The
        /// join requires o to be the group's own organisation, which passes IsDescendantOf because
        /// a hierarchyid node counts as its own descendant.
        /// </summary>
        private const string RemoveAllUsersFromGroupSQL = @"
        DECLARE @deleteCount int = 0;
        SET @deleteCount = 
	        (
		        SELECT COUNT(*) FROM
		        (
			        SELECT DISTINCT gu.[GroupId],gu.[UserId]
			        FROM [dbo].[GroupUsers] gu
			        INNER JOIN dbo.[Groups] g on g.GroupId = gu.GroupId 
                        AND (g.SystemId = @groupReference 
                        OR g.Reference = @groupReference)
			        INNER JOIN [dbo].[Organisations] as o on g.TenantId = @tenantId 
                        AND o.TenantId = @tenantId
		                AND o.OrganisationId = g.OrganisationId 
                        AND g.[OrganisationHierarchy].IsDescendantOf(o.[OrganisationHierarchy]) = 1
		        ) as countQuery
	        )

        DELETE gu
	    FROM [dbo].[GroupUsers] gu
		INNER JOIN dbo.[Groups] g on g.GroupId = gu.GroupId 
            AND (g.SystemId = @groupReference 
            OR g.Reference = @groupReference)
		INNER JOIN [dbo].[Organisations] as o on g.TenantId = @tenantId 
            AND o.TenantId = @tenantId
		    AND o.OrganisationId = g.OrganisationId 
            AND g.[OrganisationHierarchy].IsDescendantOf(o.[OrganisationHierarchy]) = 1

        SELECT CAST(@deleteCount as varchar)
        ";

        private const string RemoveUserFromGroupByUserId3SQL = @"
        DECLARE @deleteCount int = 0;
        SET @deleteCount = 
            (
                SELECT COUNT(*) FROM
                (
	                SELECT DISTINCT gu.[GroupId], gu.[UserId]
			        FROM [dbo].[GroupUsers] gu
			        INNER JOIN dbo.[Groups] g on g.GroupId = gu.GroupId 
				        AND (g.SystemId = @groupReference 
				        OR g.Reference = @groupReference) 
			        INNER JOIN dbo.[Users] u on u.UserId = gu.UserId 
				        AND u.ExternalIdentifier = @userId3
			        INNER JOIN [dbo].[Organisations] as o on g.TenantId = @tenantId 
                        AND o.TenantId = @tenantId 
                        AND o.OrganisationId = g.OrganisationId 
                        AND g.[OrganisationHierarchy].IsDescendantOf(o.[OrganisationHierarchy]) = 1
                ) as countQuery
            )

        DELETE gu
        FROM [dbo].[GroupUsers] gu
        INNER JOIN dbo.[Groups] g on g.GroupId = gu.GroupId 
	        AND (g.SystemId = @groupReference 
	        OR g.Reference = @groupReference) 
        INNER JOIN dbo.[Users] u on u.UserId = gu.UserId 
	        AND u.ExternalIdentifier = @userId3
        INNER JOIN [dbo].[Organisations] as o on g.TenantId = @tenantId 
            AND o.TenantId = @tenantId 
            AND o.OrganisationId = g.OrganisationId 
            AND g.[OrganisationHierarchy].IsDescendantOf(o.[OrganisationHierarchy]) = 1

        SELECT CAST(@deleteCount as varchar)
        ";

        private const string RemoveGroupByReferenceSQL = @"
        DELETE g
        FROM [dbo].[Groups] g
	    INNER JOIN [dbo].[Organisations] as o on g.TenantId = @tenantId AND o.TenantId = @tenantId
		    AND o.OrganisationId = g.OrganisationId 
            AND g.[OrganisationHierarchy].IsDescendantOf(o.[OrganisationHierarchy]) = 1
	    WHERE g.SystemId = @groupReference 
            OR g.Reference = @groupReference
        ";

        /// <summary>
        /// Filters only by organisation and group type, with no tenant join; it runs through the
        /// non-hierarchy provider.
        /// </summary>
        private const string GetGroupByTypeAndOrganisationSQL = @"
        select * 
        from [dbo].[vw_Group_Get]
        where organisationid = @organisationId AND groupTypeId = @groupTypeId
        FOR JSON PATH
        ";

        private const string GetGroupsForBulkExportSQL = @"
        SELECT vwGRg.*
        FROM [dbo].[vw_GroupRecord_Get] AS vwGRg
        INNER JOIN [dbo].[Organisations] AS o 
            ON vwGRg.[OrganisationHierarchy].IsDescendantOf(o.[OrganisationHierarchy]) = 1 
        WHERE o.OrganisationId = @organisationId
            AND (@includeArchived = 1 OR vwGRg.Archived = 0)
        FOR JSON PATH";

        /// <summary>
        /// Stores the injected dependencies; nothing is queried or opened here.
        /// </summary>
        public GroupDataService(
            IConnectionProvider connectionProvider,
            NoHierachyRLSConnectionProvider noHierachyConnectionProvider,
            JsonSerializerOptions jsonSerializerOptions,
            Microsoft.Extensions.Logging.ILogger<GroupDataService> log,
            IMyprogressUserDataService myprogressUserDataService,
            IReportingDataService reportingDataService,
            IMyusersUserDataService myusersUserDataService)
        {
            _connectionProvider = connectionProvider;
            _noHierachyConnectionProvider = noHierachyConnectionProvider;
            _jsonSerializerOptions = jsonSerializerOptions;
            _logger = log;
            _myprogressUserDataService = myprogressUserDataService;
            _repoReportingDataService = reportingDataService;
            _myusersUserDataService = myusersUserDataService;
        }

        /// <summary>
        /// Looks the group up by SystemId or Reference, whichever equals the given value.
        /// </summary>
        public async Task<Guid?> GetGroupIdByReferenceAsync(string reference)
        {
            return await _connectionProvider.ExecuteScalarAsync<Guid?>(
                GetGroupIdByReference,
                new SqlParameter("groupReference", reference));
        }

        /// <summary>
        /// Runs within the tenant passed as topLevelOrgId and returns the first matching row, or
        /// null when the query yields none.
        /// </summary>
        public async Task<GroupModel> GetGroupByReferenceInHierarchyAsync(string reference, string topLevelOrgId)
        {
            try
            {
                List<GroupModel> groups = await _connectionProvider.ExecuteListQueryAsync<GroupModel>(GetGroupByReferenceInHierarchy, new SqlParameter("groupReference", reference), new SqlParameter("tenantId", topLevelOrgId));

                return groups.FirstOrDefault();
            }
            catch (Exception ex)
            {

                throw ex;
            }
        }

        public async Task<List<GroupModel>> GetGroupsByTenantIdPaginated(string tenantId, int pageNumber, int pageSize)
        {
            List<GroupModel> groups = await _connectionProvider.ExecuteListQueryAsync<GroupModel>(
                GetGroupsByTenantIdPaginatedSQL, 
                new SqlParameter("tenantId", tenantId),
                new SqlParameter("pageNumber", pageNumber),
                new SqlParameter("pageSize", pageSize));
                
            return groups;
        }

        /// <summary>
        /// Maps references to GroupIds by SystemId only; references with no match are absent from
        /// the dictionary, so callers must check keys rather than expect every input to map.
        /// </summary>
        public async Task<Dictionary<string, Guid>> GetGroupsByReferencesAsync(List<string> references)
        {
            if (references == null || references.Count == 0)
            {
                return new Dictionary<string, Guid>();
            }

            Dictionary<string, Guid> result = new Dictionary<string, Guid>();
            // 2000 references per query keeps the parameter count under SQL Server's limit of 2100
            // per request; for example, 4500 references run as batches starting at 0, 2000 and
            // 4000 with 2000, 2000 and 500 items.
            int batchSize = 2000;
            int batchStart = 0;

            while (batchStart < references.Count)
            {
                List<string> batchReferences = references.Skip(batchStart).Take(batchSize).ToList();

                List<SqlParameter> parameters = new List<SqlParameter>();
                StringBuilder referenceList = new StringBuilder();

                for (int i = 0; i < batchReferences.Count; i++)
                {
                    // Parameter names restart at @Reference0 in each batch, which works because
                    // every batch builds a fresh parameter list and query string.
                    string parameterName = $"@Reference{i}";
                    referenceList.Append(parameterName);
                    // The separator goes only between names, so three references give
                    // "@Reference0, @Reference1, @Reference2".
                    if (i < batchReferences.Count - 1)
                    {
                        referenceList.Append(", ");
                    }
                    parameters.Add(new SqlParameter(parameterName, batchReferences[i]));
                }

                string query = string.Format(GetGroupsByReferencesQuery, referenceList.ToString());

                List<GroupReferenceResult> batchResults = await _connectionProvider.ExecuteListQueryAsync<GroupReferenceResult>(query, parameters.ToArray());

                foreach (GroupReferenceResult item in batchResults)
                {
                    // If a reference matches several rows or repeats across batches, the first
                    // GroupId seen is kept and later ones are ignored, so Add never meets a
                    // duplicate key.
                    if (!result.ContainsKey(item.Reference))
                    {
                        result.Add(item.Reference, item.GroupId);
                    }
                }

                batchStart += batchSize;
            }

            return result;
        }

        /// <summary>
        /// A null Users list in the result is replaced with an empty list so callers can enumerate
        /// Users without a null check.
        /// </summary>
        public async Task<Group> GetGroupById(Guid id)
        {
            Group groupResult = await _connectionProvider.ExecuteQueryAsync<Group>(GetGroupByIdSQL, new SqlParameter("groupId", id));

            if (groupResult.Users == null)
            {
                groupResult.Users = new List<User>();
            }

            return groupResult;
        }

        /// <summary>
        /// Same as GetGroupById but matched by Name, with the same empty-Users default.
        /// </summary>
        public async Task<Group> GetGroupByName(string groupName)
        {
            Group groupResult = await _connectionProvider.ExecuteQueryAsync<Group>(GetGroupByNameSQL, new SqlParameter("groupName", groupName));

            if (groupResult.Users == null)
            {
                groupResult.Users = new List<User>();
            }
            
            return groupResult;
        }

        /// <summary>
        /// Requests the whole JSON array as one List&lt;Group&gt;; unlike the single-group reads,
        /// Users lists are not defaulted here.
        /// </summary>
        public async Task<List<Group>> GetGroupsByTenantId(Guid tenantId)
        {
            List<Group> result = await _connectionProvider.ExecuteQueryAsync<List<Group>>(GetGroupsByTenantIdSQL, new SqlParameter("tenantId", tenantId));

            return result;
        }

        /// <summary>
        /// The database update runs first, then the other services; the group is re-read at the end
        /// so the result reflects what the stored procedure saved rather than the input object.
        /// </summary>
        public async Task<Group> UpdateGroup(Guid id, Group group, string tenantId)
        {

            var groupJson = JsonSerializer.Serialize(group, _jsonSerializerOptions);

            await _connectionProvider.ExecuteNonQueryStoredProcedureAsync(GroupUpdateSP,
                   new SqlParameter("groupId", id),
                   new SqlParameter("group", groupJson));


            // Each user-service update sits in its own empty catch, so a failure in one neither
            // stops the other nor fails the update already stored.
            try
            {
                await _myprogressUserDataService.UpdateGroup(id, group.OrganisationId, group, tenantId);
            }
            catch { }
            try
            {
                await _myusersUserDataService.UpdateGroup(id, group.OrganisationId, group, tenantId);
            }
            catch { }
               
            // The reporting update runs only with a non-empty tenantId and is not wrapped, so its
            // exception propagates after the database and user-service updates have already
            // happened.
            if (!string.IsNullOrEmpty(tenantId))
            {
                await _repoReportingDataService.UpdateGroup(id, group, tenantId);
            }

            var result = await GetGroupById(id);

            return result;
        }

        /// <summary>
        /// The stored procedure returns the new GroupId, which every later call needs; the second
        /// user data service also receives userId.
        /// </summary>
        public async Task<Group> CreateGroup(Group group, string tenantId, string userId)
        {
            var groupJson = JsonSerializer.Serialize(group, _jsonSerializerOptions);

            Guid groupId = await _connectionProvider.ExecuteScalarStoredProcedureAsync<Guid>(GroupCreateSP,
                   new SqlParameter("group", groupJson));

            try
            {
                await _myprogressUserDataService.CreateGroup(groupId, group.OrganisationId, group, tenantId);
            }
            catch { }
            try
            {
                await _myusersUserDataService.CreateGroup(groupId, group.OrganisationId, userId, group, tenantId);
            }
            catch { }
           
            // The group is re-read before the reporting call because that service is given the
            // stored group, not the input; unlike UpdateGroup, this call is wrapped and runs even
            // with an empty tenantId.
            var newGroup = await GetGroupById(groupId);
            try {
                await _repoReportingDataService.CreateGroup(newGroup, tenantId);
            } catch { }
           

            return newGroup;
        }

        /// <summary>
        /// The database delete runs first; each of the three following deletes swallows its own
        /// failure, so once the stored procedure succeeds the method completes even if some copies
        /// keep the group.
        /// </summary>
        public async Task DeleteGroup(Guid id, string tenantId)
        {
            await _connectionProvider.ExecuteNonQueryStoredProcedureAsync(GroupDeleteSP, new SqlParameter("groupId", id));
            try
            {
                await _myprogressUserDataService.DeleteOrganisationGroup(id, tenantId);
            }
            catch { }
            try
            {
                await _myusersUserDataService.DeleteOrgOrGroup(id, tenantId);
            }
            catch { }
            try
            {
                await _repoReportingDataService.DeleteGroup(id, tenantId);
            }
            catch { }
        }
        private const string GetExistsReference = @"
select top 1 cast(1 as bit) as [exists]
from [dbo].[Groups]
where [Reference] = @GroupReference
";
        /// <summary>
        /// Checks only the Reference column, not SystemId; when no row matches the scalar is null
        /// and GetValueOrDefault turns it into false.
        /// </summary>
        public async Task<bool> ReferenceExists(string reference)
        {
            return (await _noHierachyConnectionProvider.ExecuteScalarAsync<bool?>(GetExistsReference, new SqlParameter("groupReference", reference))).GetValueOrDefault(false);
        }
        
        public async Task<List<Group>> GetGroupByTypeAndOrganisation(Guid organisationId, Guid groupTypeId)
        {
            var groups = await _noHierachyConnectionProvider.ExecuteListQueryAsync<Group>(GetGroupByTypeAndOrganisationSQL,
                new SqlParameter("groupTypeId", groupTypeId),
                new SqlParameter("organisationId", organisationId));
            return groups;
        }

        /// <summary>
        /// Same flow as UpdateGroup through the non-hierarchy provider, except that the two user
        /// data services are not called.
        /// </summary>
        public async Task<Group> UpdateGroupNonHierarchy(Guid id, Group group, string tenantId)
        {
            string groupJson = JsonSerializer.Serialize(group, _jsonSerializerOptions);
            
            await _noHierachyConnectionProvider.ExecuteNonQueryStoredProcedureAsync(GroupUpdateSP,
                   new SqlParameter("groupId", id),
                   new SqlParameter("group", groupJson));
            if (!string.IsNullOrEmpty(tenantId))
            {
                await _repoReportingDataService.UpdateGroup(id, group, tenantId);
            }
            return await GetGroupByIdNonHierarchy(id);
        }

        /// <summary>
        /// Follows CreateGroup through the non-hierarchy provider, passing creatorId where
        /// CreateGroup passes userId, and reads the new group back through the same provider.
        /// </summary>
        public async Task<Group> CreateGroupNonHierarchy(Group group, string tenantId, string creatorId)
        {
            var groupJson = JsonSerializer.Serialize(group, _jsonSerializerOptions);

            Guid groupId = await _noHierachyConnectionProvider.ExecuteScalarStoredProcedureAsync<Guid>(GroupCreateSP,
                   new SqlParameter("group", groupJson));

            try
            {
                await _myprogressUserDataService.CreateGroup(groupId, group.OrganisationId, group, tenantId);
            }
            catch { }
            try
            {
                await _myusersUserDataService.CreateGroup(groupId, group.OrganisationId, creatorId, group, tenantId);
            }
            catch { }
            var newGroup = await GetGroupByIdNonHierarchy(groupId);
            try
            {
                await _repoReportingDataService.CreateGroup(newGroup, tenantId);
            }
            catch { }
            return newGroup;
        }

        /// <summary>
        /// Non-hierarchy counterpart of GetGroupById, with the same empty-Users default.
        /// </summary>
        public async Task<Group> GetGroupByIdNonHierarchy(Guid id)
        {
            Group groupResult = await _noHierachyConnectionProvider.ExecuteQueryAsync<Group>(GetGroupByIdSQL, new SqlParameter("groupId", id));

            if (groupResult.Users == null)
            {
                groupResult.Users = new List<User>();
            }

            return groupResult;
        }
        /// <summary>
        /// includeArchived is sent as a bool parameter, which the query compares with 1 to decide
        /// whether archived groups are kept.
        /// </summary>
        public async Task<List<GroupRecord>> GetGroupsForBulkExport(Guid organisationId, bool includeArchived)
        {
            var result = await _connectionProvider.ExecuteListQueryAsync<GroupRecord>(GetGroupsForBulkExportSQL, 
                new SqlParameter("organisationId", organisationId),
                new SqlParameter("includeArchived", includeArchived));
            return result;
        }

        /// <summary>
        /// Returns the groups where the user holds roleId, either on the membership row or through
        /// their Users role when the membership role is null.
        /// </summary>
        public async Task<List<Guid>> GetGroupIdsForUserId(Guid userId, Guid roleId)
        {
            return await _connectionProvider.ExecuteListScalarQueryAsync<Guid>(GetGroupIdsByUserId,
                    new SqlParameter("userId", userId),
                    new SqlParameter("roleId", roleId));
        }
        
        /// <summary>
        /// Returns the users who share a qualifying group with userId, including userId itself; an
        /// ID can appear twice when it qualifies through both halves of the query.
        /// </summary>
        public async Task<List<Guid>> GetUserIdsByGroupMembership(Guid userId, Guid roleId)
        {
            return await _connectionProvider.ExecuteListScalarQueryAsync<Guid>(GetUserIdsByUserId,
                    new SqlParameter("userId", userId),
                    new SqlParameter("roleId", roleId));
        }

        /// <summary>
        /// Batches like GetGroupsByReferencesAsync, but every batch's rows are appended without
        /// merging, so a user in several groups yields one row per group.
        /// </summary>
        public async Task<List<UserInGroup>> GetUsersInGroupsByReferencesAsync(List<string> groupReferences, string tenantId)
        {
            List<UserInGroup> result = new List<UserInGroup>();
            
            if (groupReferences == null || groupReferences.Count == 0)
            {
                return result;
            }

            int batchSize = 2000;
            int batchStart = 0;

            while (batchStart < groupReferences.Count)
            {
                List<string> batchReferences = groupReferences.Skip(batchStart).Take(batchSize).ToList();

                // tenantId is added to each batch on top of up to 2000 reference parameters,
                // giving at most 2001 parameters per query.
                List<SqlParameter> parameters = new List<SqlParameter>
                {
                    new SqlParameter("tenantId", tenantId)
                };

                StringBuilder referenceList = new StringBuilder();

                for (int i = 0; i < batchReferences.Count; i++)
                {
                    string parameterName = $"@Reference{i}";
                    referenceList.Append(parameterName);
                    if (i < batchReferences.Count - 1)
                    {
                        referenceList.Append(", ");
                    }
                    parameters.Add(new SqlParameter(parameterName, batchReferences[i]));
                }

                string query = string.Format(GetUsersInGroupsByReferencesQuery, referenceList.ToString());

                List<UserInGroup> batchResults = await _connectionProvider.ExecuteListQueryAsync<UserInGroup>(query, parameters.ToArray());

                result.AddRange(batchResults);

                batchStart += batchSize;
            }

            return result;
        }
        /// <summary>
        /// No batching is needed because the only parameter is tenantId; the result has one row per
        /// distinct membership in the tenant.
        /// </summary>
        public async Task<List<UserInGroup>> GetUsersInTenantAsync(string tenantId)
        {
            List<SqlParameter> parameters = new List<SqlParameter>
            {
                new SqlParameter("tenantId", tenantId)
            };

            var result = await _connectionProvider.ExecuteListQueryAsync<UserInGroup>(GetUsersInTenantQuery, parameters.ToArray());
            return result;
        }

        /// <summary>
        /// userId is passed as a string and compared with Users.UserId inside the tenant filter.
        /// </summary>
        public async Task<List<UserInGroup>> GetUsersGroups(string userId, string tenantId)
        {
            List<SqlParameter> parameters = new List<SqlParameter>
            {
                new SqlParameter("tenantId", tenantId),
                new SqlParameter("userId", userId)
            };

            var result = await _connectionProvider.ExecuteListQueryAsync<UserInGroup>(GetUsersGroupsQuery, parameters.ToArray());
            return result;
        }
                

        /// <summary>
        /// Returns the count the SQL computes before deleting, that is, the distinct membership
        /// pairs matched; 0 means no group matched in the tenant or it had no members.
        /// </summary>
        public async Task<int> RemoveAllUsersFromGroup(string reference, string topLevelOrgId)
        {
            var result = await _connectionProvider.ExecuteQueryAsync<Int32>(RemoveAllUsersFromGroupSQL,
                   new SqlParameter("tenantId", topLevelOrgId),
                   new SqlParameter("groupReference", reference)
                   );

            return result;
        }

        /// <summary>
        /// Removes one user, identified by ExternalIdentifier rather than UserId, from the
        /// referenced group and returns how many distinct memberships matched before the delete.
        /// </summary>
        public async Task<int> RemoveUserFromGroupByUserId3(string reference, string userId3, string topLevelOrgId)
        {
            var result = await _connectionProvider.ExecuteQueryAsync<Int32>(RemoveUserFromGroupByUserId3SQL,
                   new SqlParameter("tenantId", topLevelOrgId),
                   new SqlParameter("userId3", userId3),
                   new SqlParameter("groupReference", reference)
                   );

            return result;
        }
        /// <summary>
        /// Resolves the reference within the tenant first and returns 0 when nothing matches or the
        /// GroupId is Guid.Empty; otherwise it deletes through DeleteGroup, which also notifies the
        /// other services, using topLevelOrgId as the tenant, and returns 1.
        /// </summary>
        public async Task<int> DeleteGroupByIdentifier(string reference, string topLevelOrgId)
        {
            try {
                GroupModel model = await GetGroupByReferenceInHierarchyAsync(reference, topLevelOrgId);
                if (model == null) { return 0; }
                if (model.GroupId == Guid.Empty) { return 0; }
                await DeleteGroup(model.GroupId, topLevelOrgId);
                return 1;
            }
            catch (Exception ex) {
                throw ex;
            }
            
        }
    }
}
