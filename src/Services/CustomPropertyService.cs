using Administration.Data.Contracts;
using Administration.Data.Models.Structure;
using Microsoft.Data.SqlClient;

namespace Administration.Data.Services;

public class CustomPropertyService : ICustomPropertyService
{
    private readonly IConnectionProvider _connectionProvider;

    // {0} is the view of one kind of definition; each is joined to the organisation's hierarchy.
    private const string GetCustomPropertiesSQL = @"
select vwCPg.* 
from [dbo].[{0}] as vwCPg
inner join [dbo].[Organisations] as o on o.[OrganisationHierarchy].IsDescendantOf(vwCPg.[OrganisationHierarchy])=1 and o.OrganisationId = @organisationId
FOR JSON PATH
";

    public CustomPropertyService(IConnectionProvider connectionProvider)
    {
        _connectionProvider = connectionProvider;
    }

    public async Task<List<UserCustomProperty>> GetUserCustomProperties(Guid orgId)
    {
        return await GetCustomProperties<UserCustomProperty>("vw_UserCustomProperty_Get", orgId);
    }

    public async Task<List<CustomProperty>> GetOrganisationCustomProperties(Guid orgId)
    {
        return await GetCustomProperties<CustomProperty>("vw_OrganisationCustomProperty_Get", orgId);
    }

    public async Task<List<GroupTypeCustomProperty>> GetGroupTypeCustomProperties(Guid orgId)
    {
        return await GetCustomProperties<GroupTypeCustomProperty>("vw_GroupTypeCustomProperty_Get", orgId);
    }

    private async Task<List<T>> GetCustomProperties<T>(string view, Guid orgId) where T : new()
    {
        return await _connectionProvider.ExecuteListQueryAsync<T>(string.Format(GetCustomPropertiesSQL, view), new SqlParameter("organisationId", orgId));
    }
}
