/*
 * Reads user statuses from the vw_UserStatus_Get view through the injected connection provider. It
 * can return all of them, the ones that apply to a given organisation, or a single status by id.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.Structure;
using Microsoft.Data.SqlClient;

namespace Administration.Data.Services
{
    public class UserStatusDataService : IUserStatusDataService
    {
        private readonly IConnectionProvider _connectionProvider;

        private const string GetAllUserStatusesSQL = @"
select vwUSg.* 
from [dbo].[vw_UserStatus_Get] as vwUSg
FOR JSON PATH
";
        /// <summary>
        /// Keeps statuses whose OrganisationHierarchy is the given organisation's own node or one
        /// of its ancestors, because IsDescendantOf holds for a node itself. A status attached
        /// below the organisation is left out.
        /// </summary>
        private const string GetUserStatusesSQL = @"
select vwUSg.* 
from [dbo].[vw_UserStatus_Get] as vwUSg
inner join [dbo].[Organisations] as o on o.[OrganisationHierarchy].IsDescendantOf(vwUSg.[OrganisationHierarchy])=1 and o.OrganisationId = @organisationId
FOR JSON PATH
";
        /// <summary>
        /// With top 1 and WITHOUT_ARRAY_WRAPPER, the query yields one bare JSON object for the
        /// single UserStatus that GetUserStatus returns.
        /// </summary>
        private const string GetUserStatusSQL = @"
select top 1 vwUSg.* 
from [dbo].[vw_UserStatus_Get] as vwUSg
where vwUSg.UserStatusId = @userStatusId
FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
";

        public UserStatusDataService(IConnectionProvider connectionProvider)
        {
            _connectionProvider = connectionProvider;
        }

        public async Task<List<UserStatus>> GetAllUserStatuses()
        {
            return await _connectionProvider.ExecuteListQueryAsync<UserStatus>(GetAllUserStatusesSQL);
        }

        public async Task<List<UserStatus>> GetUserStatuses(Guid organisationId)
        {
            return await _connectionProvider.ExecuteListQueryAsync<UserStatus>(GetUserStatusesSQL, new SqlParameter("organisationId", organisationId));
        }

        public async Task<UserStatus> GetUserStatus(Guid userStatusId)
        {
            return await _connectionProvider.ExecuteQueryAsync<UserStatus>(GetUserStatusSQL, new SqlParameter("userStatusId", userStatusId));
        }
    }
}
