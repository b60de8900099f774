/*
 * Writes users, organisations and groups into a per-tenant SQL Server database with Dapper. Most
 * public methods first load the tenant, pass its primary URL with a null short code to the
 * settings provider to get a connection string, and then run parameterised SQL on a new connection
 * for each statement. Creating a user chains base-class helpers (CreateAspnetUser,
 * AddUserOrgRecord, CreateUpdateProfile) with a role link. Creating an organisation first inserts
 * a tbl_orgGroups row to get an integer id, which ef_GroupType and ef_Organisation then reuse.
 * Each statement commits on its own, and every failure is logged and rethrown.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.Structure;
using Dapper;
using Azure.Core;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Synemex.Security.B2C.Contracts;
using Synemex.Tenant.Core.Models;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace Administration.Data.Services
{
    /// <summary>
    /// Groups (ef_Organisation rows with Type 3) and organisations (Type 0) share one table, so the
    /// membership helper and the delete method serve both; _logger and the user, profile and
    /// membership helpers come from the base class.
    /// </summary>
    public class MyprogressUserDataService : ExternalUserDataService, IMyprogressUserDataService
    {
        /// <summary>
        /// Used only to turn a tenant's primary URL into the connection string for that tenant's
        /// database.
        /// </summary>
        private readonly IApplicationSettingsProvider _applicationSettingsProvider;
        private readonly ITenantDataService _tenantDataService;
        private readonly IRoleDataService _roleDataService;

        public MyprogressUserDataService(IApplicationSettingsProvider applicationSettingsProvider, ILogger<MyprogressUserDataService> log, ITenantDataService tenantDataService, IRoleDataService roleDataService) : base(log)
        {
            _applicationSettingsProvider = applicationSettingsProvider;
            _tenantDataService = tenantDataService;
            _roleDataService = roleDataService;
        }
        /// <summary>
        /// Throws FormatException from new Guid when tenantId is not a GUID, and
        /// InvalidOperationException when the tenant has no language marked Default. The roleName
        /// argument is only a fallback, because the role found from user.RoleId can replace it.
        /// </summary>
        public async Task CreateUser(User user,  Guid userId, string userId2, Guid organisationId, string userName, string email, string tenantId, string roleName)
        {
            var tenant = await _tenantDataService.GetTenant(new Guid(tenantId));
            List<LocalizationModel> localizations = await _tenantDataService.GetTenantLanguages(new Guid(tenantId));
            var defaultLanguage = localizations.First(l => l.Default);

            var mpUrl = tenant.PrimaryUrl;
            string shortcode = null;
            // The generated password goes only to the membership record and is not returned.
            var password = await CreatePassword(10);
            var referer = mpUrl;

            // The role list for the organisation is searched for user.RoleId; when no role
            // matches, or its Reference is empty, the caller's roleName is kept.
            var roleData = await _roleDataService.GetRolesNonHierarchy(organisationId);
            var role = roleData.FirstOrDefault(a => a.RoleId == user.RoleId);
            if (role != null && !string.IsNullOrEmpty(role.Reference)) {
                // some role names are not user friendly - admin groups (my.administrator) etc
                roleName = role.Reference;
            }
            var connString = await _applicationSettingsProvider.GetMPConnectionStringFromReplyUrlOrShortCodeAsync(referer, shortcode);
            try
            {
                    // The membership user is created before any organisation, profile or role rows
                    // that are keyed on the same userId.
                    await CreateAspnetUser(userName, userId, email, password, connString);
                    // The primary organisation and then each group get a membership row through
                    // the same helper, because groups are also ef_Organisation rows.
                    await AddUserOrgRecord(userId, organisationId, connString);
                    if (user.Groups != null)
                    {
                        foreach (var s in user.Groups)
                        {
                            await AddUserOrgRecord(userId, s.GroupId, connString);
                        }
                    }
                    // The name entry is matched on the default language code joined by a hyphen to
                    // its country code, for example en and GB give en-GB; the profile value is
                    // written only when that entry's Value is not null.
                    var fname = user.FirstName.FirstOrDefault(a => a.Key == defaultLanguage.LanguageCode + "-" + defaultLanguage.CountryCode);
                    if (fname.Value != null)
                    {
                        await CreateUpdateProfile(userId, "FirstName", fname.Value, connString);
                    }

                    var lname = user.LastName.FirstOrDefault(a => a.Key == defaultLanguage.LanguageCode + "-" + defaultLanguage.CountryCode);
                    if (lname.Value != null)
                    {
                        await CreateUpdateProfile(userId, "LastName", lname.Value, connString);
                    }
                    // SSOIdentifier and UniqueIdentifier both receive ExternalIdentifier, while
                    // UserId2 receives the separate userId2 argument; all four are written even
                    // when the value is empty.
                    await CreateUpdateProfile(userId, "Email", email, connString);
                    await CreateUpdateProfile(userId, "SSOIdentifier", user.ExternalIdentifier, connString);
                    await CreateUpdateProfile(userId, "UniqueIdentifier", user.ExternalIdentifier, connString);
                    await CreateUpdateProfile(userId, "UserId2", userId2, connString);
                // GetOrgInt gives null when the organisation has no ef_organisation row, and then
                // both primary-organisation properties are skipped; otherwise both receive the
                // same integer as text, for example 42 becomes "42".
                int? orgIdint = await GetOrgInt(organisationId, connString);
                if (orgIdint != null)
                {
                    await CreateUpdateProfile(userId, "PrimaryOrgId", orgIdint.ToString(), connString);
                    await CreateUpdateProfile(userId, "PrimaryOrganisationId", orgIdint.ToString(), connString);
                }

                // The role is linked last; an unknown role name inserts nothing and raises no
                // error.
                await AddUserToRole(roleName, userId, connString);

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Problem  creating  user record {userName} for user {userId}");
                // A bare throw keeps the original stack trace after logging.
                throw;
            }

        }

        /// <summary>
        /// Reads the integer OrgId of an ef_organisation row. QuerySingleOrDefaultAsync returns
        /// null when no row matches and throws when more than one does, whereas GetOrganisationInt
        /// throws when there is none.
        /// </summary>
        private async Task<int?> GetOrgInt(Guid organisationId, string connString)
        {
            string sql = $@"
        SELECT orgId FROM ef_organisation WHERE id = @organisationId;
    ";

            try
            {
                using (SqlConnection connection = new SqlConnection(connString))
                {
                    var result = await connection.QuerySingleOrDefaultAsync<int?>(sql, new { organisationId });
                    return result;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Problem retrieving orgId ");
                throw;
            }
        }

        private async Task AddUserToRole(string roleName,  Guid userId, string connectionString)
        {
            if (roleName == "SystemAdmin")
            {
                roleName = "Sys Administrator";
            }
            var sql = $@"
				  DECLARE @RoleId UNIQUEIDENTIFIER

SET @RoleId = (SELECT RoleId FROM [dbo].[aspnet_Roles] WHERE REPLACE(RoleName, ' ', '') = REPLACE(@roleName, ' ', ''))

IF @RoleId IS NOT NULL
BEGIN
    -- The property exists, so update it
  
INSERT INTO [dbo].[aspnet_UsersInRoles]
           ([UserId]
           ,[RoleId])
     VALUES
           (@userId
           ,@RoleId)
END
";

            try
            {
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    await connection.ExecuteReaderAsync(sql, new
                    {
                        userId = userId,
                        roleName = roleName
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Problem updating role {roleName} for user {userId}");
                throw;
            }
        }

        /// <summary>
        /// Requires at least one non-empty name value, or First throws. The tbl_orgGroups row is
        /// created first, so its identity can go into the group types and the ef_Organisation row.
        /// A failure in the final insert leaves that row and the group types in place.
        /// </summary>
        public async Task CreateOrganisation(Guid organisationId, Guid parentId, Organisation model, string tenantId)
        {

            var tenant = await _tenantDataService.GetTenant(new Guid(tenantId));
            string referer = tenant.PrimaryUrl;
            string shortcode = null;
            var connString = await _applicationSettingsProvider.GetMPConnectionStringFromReplyUrlOrShortCodeAsync(referer, shortcode);
            var name = model.Name.Where(a => !string.IsNullOrEmpty(a.Value)).First().Value;
            var orgInt = await CreateOrganisationInt(name, connString, parentId);
            if (model.GroupTypes != null)
            {
                // ToList takes a snapshot of the group types before the awaited inserts run.
                foreach (var gt in model.GroupTypes.ToList())
                {
                    await CreateGroupTypes(gt, orgInt, connString);
                }
                
            }

            // Null when there are no custom properties or none has Reference gracePeriod;
            // otherwise it is the first value entry whose Value is not null.
            var gracePeriodValue = model.CustomProperties?.FirstOrDefault(p => p.Reference == "gracePeriod")?.Value.FirstOrDefault(v => v.Value != null).Value;

            // "30" gives 30, while null or text such as "abc" fails TryParse, so NULL is stored.
            int? gracePeriod = int.TryParse(gracePeriodValue, out var gp) ? gp : (int?)null;

            // The name fills both Name and Description, SupportEmail fills both Email and
            // SupportEmail, and SystemId fills both LdapReference and Reference. CreatedBy is the
            // new organisation's own id, Type is 0 and OrgId is the identity returned by
            // CreateOrganisationInt.
            var sql = $@"
				 INSERT INTO [dbo].[ef_Organisation]
           ([Id]
           ,[Name]
           ,[Description]
           ,[Email]
           ,[Enabled]
           ,[ParentId]
           ,[CreatedBy]
           ,[CreatedOn]
           ,[Type]
           ,[OrgId]
           ,[LdapReference]
           ,[Reference]
           ,[SourceIdentifier]
           ,[SupportEmail]
           ,[GracePeriod])
     VALUES
           (@organisationId
           ,@name
           ,@name
           ,@SupportEmail
           ,1
           ,@ParentId
           ,@organisationId
           ,GETDATE()
           ,0
           ,@orgInt
           ,@SystemId
           ,@SystemId
		   ,0
           ,@SupportEmail
           ,@GracePeriod)
";
            try
            {
                using (SqlConnection connection = new SqlConnection(connString))
                {
                    await connection.ExecuteReaderAsync(sql,new
                    {
                        organisationId = organisationId,
                        name = name,
                        SupportEmail = model.SupportEmail,
                        SystemId = model.SystemId,
                        ParentId = parentId,
                        orgInt = orgInt,
                        GracePeriod = gracePeriod

                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Problem creating organisations {model.ShortName} for organisation {model.OrganisationId}");
                throw;
            }

        }
        /// <summary>
        /// Uses the first non-empty name, or throws. The IF NOT EXISTS guard makes a repeat call
        /// for an existing GroupTypeId do nothing, so the stored name and OrgId of an existing type
        /// are never changed here. CreatedBy is set to the group type's own id.
        /// </summary>
        private async Task CreateGroupTypes(GroupType gt, int orgInt, string connString)
        {
            var name = gt.Name.Where(a => !string.IsNullOrEmpty(a.Value)).First().Value;
            var sql = $@"
				IF NOT EXISTS (
    SELECT 1 FROM [dbo].[ef_GroupType] WHERE [Id] = @GroupTypeId
)
BEGIN
    INSERT INTO [dbo].[ef_GroupType]
           ([Id]
           ,[Name]
           ,[CreatedOn]
           ,[CreatedBy]
           ,[OrgId])
     VALUES
           (@GroupTypeId
           ,@name
           ,GETDATE()
           ,@GroupTypeId
           ,@orgInt)
END

";
            try
            {
                using (SqlConnection connection = new SqlConnection(connString))
                {
                    await connection.ExecuteReaderAsync(sql, new
                    {
                        GroupTypeId = gt.GroupTypeId,
                        name = name,
                        orgInt = orgInt

                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Problem creating geoup type {name} for organisation {gt.GroupTypeId}");
                throw;
            }
        }

        /// <summary>
        /// GetOrganisationInt throws when no organisation row has this id, so an unknown id fails
        /// before any write. New group types are added, but existing ones stay as they are.
        /// </summary>
        public async Task UpdateOrganisation(Guid organisationId, Organisation model, string tenantId)
        {
            var tenant = await _tenantDataService.GetTenant(new Guid(tenantId));
            string referer = tenant.PrimaryUrl;
            string shortcode = null;
            var connString = await _applicationSettingsProvider.GetMPConnectionStringFromReplyUrlOrShortCodeAsync(referer, shortcode);
            var name = model.Name.Where(a => !string.IsNullOrEmpty(a.Value)).First().Value;


            // Parsed the same way as in CreateOrganisation, so a missing or non-numeric value
            // clears GracePeriod to NULL instead of keeping the old value.
            var gracePeriodValue = model.CustomProperties?.FirstOrDefault(p => p.Reference == "gracePeriod")?.Value.FirstOrDefault(v => v.Value != null).Value;

            int? gracePeriod = int.TryParse(gracePeriodValue, out var gp) ? gp : (int?)null;

            // A NULL OrgId on the row becomes 0 through GetValueOrDefault when it is passed to
            // CreateGroupTypes.
            var orgInt = await GetOrganisationInt(organisationId, connString);
            if (model.GroupTypes != null)
            {
                foreach (var gt in model.GroupTypes.ToList())
                {
                    await CreateGroupTypes(gt, orgInt.GetValueOrDefault(), connString);
                }
            }

            // ParentId, OrgId, Type and Enabled are not touched; only the name, email, reference
            // and grace-period columns change.
            var sql = $@"UPDATE [dbo].[ef_Organisation]
               SET
                [Name] = @name
               ,[Description] = @name
               ,[Email] = @SupportEmail
               ,[LdapReference] = @SystemId
               ,[Reference] = @SystemId
               ,[SupportEmail] = @SupportEmail
               ,[GracePeriod] = @GracePeriod
               WHERE [Id] = @OrganisationId";
            try
            {
                using (SqlConnection connection = new SqlConnection(connString))
                {
                    await connection.ExecuteReaderAsync(sql, new
                    {
                        organisationId = organisationId,
                        name = name,
                        SupportEmail = model.SupportEmail,
                        SystemId = model.SystemId,
                        GracePeriod = gracePeriod

                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Problem creating organisations {model.ShortName} for organisation {model.OrganisationId}");
                throw;
            }
        }

        /// <summary>
        /// QuerySingleAsync throws when no row or more than one row matches, and it returns null
        /// only when the matched row's OrgId column is NULL.
        /// </summary>
        private async Task<int?> GetOrganisationInt(Guid organisationId, string connString)
        {

            string sql = $@"
        SELECT orgId = orgId FROM ef_organisation WHERE id = @organisationId;

    ";
            try
            {
                using (SqlConnection connection = new SqlConnection(connString))
                {
                    var result = await connection.QuerySingleAsync<int?>(sql, new { organisationId });
                    return result;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Problem creating organisationInt ");
                throw;
            }
        }
        private async Task<int> CreateOrganisationInt(string name, string connString, Guid parentId)
        {

            string sql = $@"
        DECLARE @orgId INT;
        SELECT @orgId = orgId FROM ef_organisation WHERE id = @parentId;

        INSERT INTO [dbo].[tbl_orgGroups]
               ([name]
               ,[description]
               ,[parentId])
        VALUES
               (@name
               ,@name
               ,@orgId);

        SELECT CAST(SCOPE_IDENTITY() as int);
    ";

            try
            {
                using (SqlConnection connection = new SqlConnection(connString))
                {
                    // Execute the SQL query and get the result
                    var result = await connection.QuerySingleAsync<int>(sql, new { parentId, name });
                    return result;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Problem creating organisationInt ");
                throw;
            }


        }

        /// <summary>
        /// Membership rows for model.Users are written before the group's own ef_Organisation row
        /// is inserted. The group row uses Type 3, OrgId 0, the first non-empty name for both Name
        /// and Description, and its own id as CreatedBy.
        /// </summary>
        public async Task CreateGroup(Guid groupId, Guid parentId, Group model, string tenantId)
        {

            var tenant = await _tenantDataService.GetTenant(new Guid(tenantId));
            string referer = tenant.PrimaryUrl;
            string shortcode = null;




            var connString = await _applicationSettingsProvider.GetMPConnectionStringFromReplyUrlOrShortCodeAsync(referer, shortcode);
            var name = model.Name.Where(a => !string.IsNullOrEmpty(a.Value)).First().Value;
            if (model.Users != null)
            {
                foreach (var u in model.Users)
                {
                    await AddUserOrgRecord(u.UserId, groupId, connString);
                }
            }

            // StartDate and EndDate come straight from the model, and SourceIdentifier is fixed at
            // 0 as for organisations.
            string sql = $@"
				 INSERT INTO [dbo].[ef_Organisation]
           ([Id]
           ,[Name]
           ,[Description]
           ,[GroupTypeId]
           ,[Enabled]
           ,[ParentId]
           ,[StartDate]
            ,[EndDate]
           ,[CreatedBy]
           ,[CreatedOn]
           ,[Type]
           ,[OrgId]
           ,[LdapReference]
           ,[Reference]
           ,[SourceIdentifier])
     VALUES
           (@groupId
           ,@name
           ,@name
           ,@GroupTypeId
           ,1
           ,@ParentId
            ,@StartDate
            ,@EndDate
           ,@groupId
           ,GETDATE()
           ,3
           ,0
           ,@SystemId
           ,@SystemId
		   ,0)
";
            try
            {
                using (SqlConnection connection = new SqlConnection(connString))
                {
                    await connection.ExecuteReaderAsync(sql, new
                    {
                        groupId = groupId,
                        name = name,
                        GroupTypeId = model.GroupTypeId,
                        SystemId = model.SystemId,
                        ParentId = parentId,
                        StartDate = model.StartDate,
                        EndDate = model.EndDate

                    });
                }

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Problem creating organisations {model.Name} for organisation {model.GroupId}");
                throw;
            }

        }

        /// <summary>
        /// Adds a membership row for each listed user but removes no one who is missing from the
        /// list. Only Name, StartDate and EndDate are changed on the group row.
        /// </summary>
        public async Task UpdateGroup(Guid groupId, Guid parentId, Group model, string tenantId)
        {

            var tenant = await _tenantDataService.GetTenant(new Guid(tenantId));
            string referer = tenant.PrimaryUrl;
            string shortcode = null;




            var connString = await _applicationSettingsProvider.GetMPConnectionStringFromReplyUrlOrShortCodeAsync(referer, shortcode);
            var name = model.Name.Where(a => !string.IsNullOrEmpty(a.Value)).First().Value;
            if (model.Users != null)
            {
                foreach (var u in model.Users)
                {
                    await AddUserOrgRecord(u.UserId, groupId, connString);
                }
            }

            // An id that matches no row updates nothing and raises no error.
            string sql = $@"UPDATE [dbo].[ef_Organisation]
   SET [Name] = @name
      ,[StartDate] = @StartDate
      ,[EndDate] = @EndDate
   
 WHERE Id =@groupId
";
            try
            {
                using (SqlConnection connection = new SqlConnection(connString))
                {
                    await connection.ExecuteReaderAsync(sql, new
                    {
                        groupId = groupId,
                        name = name,
                        GroupTypeId = model.GroupTypeId,
                        SystemId = model.SystemId,
                        ParentId = parentId,
                        StartDate = model.StartDate,
                        EndDate = model.EndDate

                    });
                }

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Problem updating organisations {model.Name} for organisation {model.GroupId}");
                throw;
            }
        }
    
        /// <summary>
        /// Membership rows are deleted before the ef_organisation row in a single batch. Child
        /// rows, group types and the tbl_orgGroups entry are left in place. The same method removes
        /// both groups and organisations, because both live in ef_organisation.
        /// </summary>
        public async Task DeleteOrganisationGroup(Guid id, string tenantId)
        {
            var tenant = await _tenantDataService.GetTenant(new Guid(tenantId));
            string referer = tenant.PrimaryUrl;
            string shortcode = null;
            var connString = await _applicationSettingsProvider.GetMPConnectionStringFromReplyUrlOrShortCodeAsync(referer, shortcode);

            var sql = $@"delete from ef_organisationUser where organisationId = @id
            delete from ef_organisation where id = @id";
            try
            {
                using (SqlConnection connection = new SqlConnection(connString))
                {
                    await connection.ExecuteReaderAsync(sql, new
                    {
                        id = id


                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Problem deleteing group/organisation for id {id}");
                throw;
            }
        }

        /// <summary>
        /// Removes every row for the user, with the aspnet_Users row deleted last after the tables
        /// that reference the user.
        /// </summary>
        public async Task DeleteUser(Guid userId, string tenantId)
        {
            var tenant = await _tenantDataService.GetTenant(new Guid(tenantId));
            string referer = tenant.PrimaryUrl;
            string shortcode = null;
            var connString = await _applicationSettingsProvider.GetMPConnectionStringFromReplyUrlOrShortCodeAsync(referer, shortcode);

            // tbl_StudentAssessorResponse rows are found through the student's
            // tbl_allocatedAssessmentsResponses ids, so they must be deleted before those parent
            // rows. The batch has no explicit transaction.
            var sql = $@"DELETE FROM [dbo].[ef_AccountStatus] WHERE UserId = @userId
DELETE FROM [dbo].[ef_OrganisationUser] WHERE UserId = @userId
DELETE FROM [dbo].[ef_OrganisationAdministrator] WHERE UserId = @userId
DELETE FROM [dbo].[aspnet_UsersInRoles] WHERE UserID =@userId
DELETE FROM [dbo].[aspnet_Profile] WHERE UserID =@userId
DELETE FROM [dbo].[aspnet_Membership] WHERE UserID =@userId
DELETE FROM [dbo].[tbl_StudentAssessorResponse] WHERE assessmentResponseId IN(Select id FROM [dbo].[tbl_allocatedAssessmentsResponses] WHERE studentId =@userId)
DELETE FROM [dbo].[tbl_allocatedAssessmentsResponses] WHERE studentId =@userId
DELETE FROM [dbo].[ef_ConnectionUser] WHERE UserID =@userId
DELETE FROM [dbo].[ef_DisplayNames] WHERE id =@userId
DELETE FROM [dbo].[aspnet_Users] WHERE UserID =@userId";
            try
            {
                using (SqlConnection connection = new SqlConnection(connString))
                {
                    await connection.ExecuteReaderAsync(sql, new
                    {
                        userId = userId


                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Problem deleteing user for id {userId}");
                throw;
            }
        }
        /// <summary>
        /// When the membership user does not exist, it is created first through CreateUser. The
        /// email is used as both user name and email, with role student unless user.RoleId resolves
        /// to a role reference. The profile, groups and primary organisation are then written again
        /// for both new and existing users.
        /// </summary>
        public async Task UpdateUser(User user,  Guid userId, Guid organisationId,string tenantId, Guid originalOrganisationId) {

            var tenant = await _tenantDataService.GetTenant(new Guid(tenantId));
            var localizations = await _tenantDataService.GetTenantLanguages(new Guid(tenantId));
            var defaultLanguage = localizations.First(l => l.Default);
            string referer = tenant.PrimaryUrl;
            string shortcode = null;
            var connString = await _applicationSettingsProvider.GetMPConnectionStringFromReplyUrlOrShortCodeAsync(referer, shortcode);
            var username = await GetUserById(userId, connString);
            // An empty ExternalIdentifier leaves userId2 as an empty string for the CreateUser
            // call.
            string userId2 = "";
            if (!string.IsNullOrEmpty(user.ExternalIdentifier))
            {
                userId2 = user.ExternalIdentifier;
            }
            // GetUserById gives false rather than null when no row exists, so this branch runs
            // only for a missing user.
            if (username == null || username == false) {
                await CreateUser(user,   userId,    userId2, organisationId,  user.Email, user.Email, tenantId, "student");
            }

            await CreateUpdateProfile(userId, "Email", user.Email, connString);
            var fname = user.FirstName.FirstOrDefault(a => a.Key == defaultLanguage.LanguageCode + "-" + defaultLanguage.CountryCode);
            if (fname.Value != null) {
                await CreateUpdateProfile(userId, "FirstName", fname.Value, connString);
            }

            var lname = user.LastName.FirstOrDefault(a => a.Key == defaultLanguage.LanguageCode + "-" + defaultLanguage.CountryCode);
            if (lname.Value != null)
            {
                await CreateUpdateProfile(userId, "LastName", lname.Value, connString);
            }
            // Unlike CreateUser, the identifier properties are written only when
            // ExternalIdentifier is non-empty, so an empty value keeps the stored ones.
            if (!string.IsNullOrEmpty(user.ExternalIdentifier)) { 
                await CreateUpdateProfile(userId, "SSOIdentifier", user.ExternalIdentifier, connString);
                await CreateUpdateProfile(userId, "UniqueIdentifier", user.ExternalIdentifier, connString);
                await CreateUpdateProfile(userId, "UserId2", user.ExternalIdentifier, connString);
            }

            if (user.Groups != null) {
                foreach (var s in user.Groups) {
                    await AddUserOrgRecord(userId, s.GroupId, connString);
                }
            }

            // Both primary-organisation properties are refreshed from the organisationId argument,
            // or skipped when that organisation has no row.
            var orgIdint = await GetOrgInt(organisationId, connString);
            if (orgIdint != null) {
                await CreateUpdateProfile(userId, "PrimaryOrgId", orgIdint.ToString(), connString);
                await CreateUpdateProfile(userId, "PrimaryOrganisationId", orgIdint.ToString(), connString);
            }
            // The check compares user.OrganisationId with originalOrganisationId, but the value
            // written is the organisationId argument. Only the membership row for the original
            // organisation is moved; when the user has no such row, nothing changes.
            if (user.OrganisationId != originalOrganisationId)
            {
                var sql = $@"UPDATE ef_OrganisationUser 
SET OrganisationId = @organisationId
WHERE OrganisationId= @originalOrganisationId AND UserId =@userId";
                try
                {
                    using (SqlConnection connection = new SqlConnection(connString))
                    {

                        await connection.ExecuteReaderAsync(sql, new
                        {
                            organisationId = organisationId,
                            userId = userId,
                            originalOrganisationId = originalOrganisationId
                        });
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Problem updating {organisationId} for user {userId}");

                    throw;
                }
            }

        }

        /// <summary>
        /// TOP 1 keeps the result to at most one row, so QuerySingleOrDefaultAsync cannot throw on
        /// duplicates; no row gives null, which ?? turns into false.
        /// </summary>
        private async Task<bool?> GetUserById(Guid userId, string connString)
        {

            string sql = $@"
    select top 1 cast(1 as bit) as [exists] FROM [aspnet_Users] WHERE [UserId] = @userId;
";

            try
            {
                using (SqlConnection connection = new SqlConnection(connString))
                {
                    var exists = await connection.QuerySingleOrDefaultAsync<bool?>(sql, new { userId });
                    return exists ?? false;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Problem checking if user exists");
                throw;
            }
        }

        /// <summary>
        /// Takes a connection string directly instead of a tenant id. Removes the user's
        /// memberships only in Type 3 groups whose group type is neither Placement Allocation nor
        /// Placement Area. The inner join skips groups with no group type, so primary organisation
        /// memberships stay.
        /// </summary>
        public async Task ClearDownUserGroups(Guid userId, string connectionString)
        {
            var sql = $@"DELETE FROM [dbo].[ef_OrganisationUser]
  WHERE UserId = @UserId AND OrganisationId IN (SELECT o.id
     
  FROM [dbo].[ef_Organisation] as o
  INNER JOIN [dbo].[ef_GroupType] as gt on o.GroupTypeId = gt.Id 
  WHERE gt.Name <> 'Placement Allocation' AND gt.Name <> 'Placement Area' AND Type = 3)
";
            try
            {
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    await connection.ExecuteReaderAsync(sql, new { UserId = userId });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Problem clearing down groups for user {userId}");
                throw;
            }
        }

        /// <summary>
        /// Returns true when the user has at least one nominated-assessor row whose DeletedOn is
        /// NULL; no row gives default(bool), which is false.
        /// </summary>
        public async Task<bool> IsNominatedAssessor(Guid userId, string tenantId)
        {

            var tenant = await _tenantDataService.GetTenant(new Guid(tenantId));
            string referer = tenant.PrimaryUrl;
            string shortcode = null;
            var connString = await _applicationSettingsProvider.GetMPConnectionStringFromReplyUrlOrShortCodeAsync(referer, shortcode);

            string sql = $@"
        select top 1 cast(1 as bit) as [exists] FROM ef_OrganisationNominatedAssessor WHERE [UserId] = @userId AND [DeletedOn] IS NULL;
    ";

            try
            {
                using (SqlConnection connection = new SqlConnection(connString))
                {
                    return await connection.QuerySingleOrDefaultAsync<bool>(sql, new { userId });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Problem getting is nominated assessor");
                throw;
            }
        }

        /// <summary>
        /// Returns true only for an undeleted tbl_StudentMentorLink row where the user is the
        /// mentor with role Practice Assessor; any other role or a soft-deleted link gives false.
        /// </summary>
        public async Task<bool> IsAssessor(Guid userId, string tenantId)
        {

            var tenant = await _tenantDataService.GetTenant(new Guid(tenantId));
            string referer = tenant.PrimaryUrl;
            string shortcode = null;
            var connString = await _applicationSettingsProvider.GetMPConnectionStringFromReplyUrlOrShortCodeAsync(referer, shortcode);

            string sql = $@"
        select top 1 cast(1 as bit) as [exists] FROM tbl_StudentMentorLink WHERE [MentorId] = @userId AND [Role] = 'Practice Assessor' AND [DeletedOn] IS NULL;
    ";

            try
            {
                using (SqlConnection connection = new SqlConnection(connString))
                {
                    return await connection.QuerySingleOrDefaultAsync<bool>(sql, new { userId });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Problem getting is assessor");
                throw;
            }
        }
    }
}
