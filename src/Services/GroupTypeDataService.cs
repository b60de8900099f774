using Administration.Data.Contracts;
using Administration.Data.Models.Structure;
using Administration.Data.Providers;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Administration.Data.Services;  

public class GroupTypeDataService : IGroupTypeDataService
{
    private readonly IConnectionProvider _connectionProvider;
    private readonly JsonSerializerOptions _jsonSerializerOptions;
    private readonly NoHierachyRLSConnectionProvider _noHierachyConnectionProvider;
    private readonly ILogger _logger;

    private const string GetGroupTypesSQL = @"
select vwGTg.* 
from [dbo].[vw_GroupType_Get] as vwGTg
inner join [dbo].[Organisations] as o on o.[OrganisationHierarchy].IsDescendantOf(vwGTg.[OrganisationHierarchy])=1 and o.OrganisationId = @organisationId
FOR JSON PATH
";
    
    private const string GetAllGroupTypesSQL = @"
select vwGTg.* 
from [dbo].[vw_GroupType_Get] as vwGTg
FOR JSON PATH
";

    public GroupTypeDataService(IConnectionProvider connectionProvider, 
        JsonSerializerOptions jsonSerializerOptions,
        ILogger<GroupTypeDataService> log, NoHierachyRLSConnectionProvider noHierachyRLSConnectionProvider)
    {
        _connectionProvider = connectionProvider;
        _jsonSerializerOptions = jsonSerializerOptions;
        _logger = log;
        _noHierachyConnectionProvider = noHierachyRLSConnectionProvider;
    }
    
    /// <summary>
    /// Returns all grouptypes without setting the organisation filter.
    /// </summary>
    /// <returns>List of GroupType</returns>
    public async Task<List<GroupType>> GetAllGroupTypes()
    {
        return await _connectionProvider.ExecuteListQueryAsync<GroupType>(GetAllGroupTypesSQL);
    }
    
    /// <summary>
    /// Returns all grouptypes that are under the organisation.
    /// </summary>
    /// <param name="organisationId">The id of the organisation to filter against</param>
    /// <returns>List of GroupType</returns>
    public async Task<List<GroupType>> GetGroupTypes(Guid organisationId)
    {
        return await _connectionProvider.ExecuteListQueryAsync<GroupType>(GetGroupTypesSQL, new[] { new SqlParameter("organisationId", organisationId) });
    }

    /// <summary>
    /// Returns group types without the organisation hierarchy restriction.
    /// This is so that we can load the group type details for the group admin page.
    /// </summary>
    /// <returns>List of GroupType</returns>
    public async Task<List<GroupType>> GetAllGroupTypesNonHierarchichal()
    {
        return await _noHierachyConnectionProvider.ExecuteListQueryAsync<GroupType>(GetAllGroupTypesSQL);
    }

    public async Task<GroupType> GetGroupTypeByReferenceAndOrg(string reference, Guid organisationId)
    {
        var results = await _connectionProvider.ExecuteListQueryAsync<GroupType>(GetGroupTypesSQL, new[] { new SqlParameter("organisationId", organisationId) });
        if (results == null || !results.Any())
        { 
            return null;
        }

        var groupTypeFound = results.FirstOrDefault(x => x != null && x.Reference == reference);
        if (groupTypeFound == null)
        {
            //Fall back to the system default
            groupTypeFound = results.FirstOrDefault(x => x != null && x.SystemDefault);
        }

        return groupTypeFound;
    }

    public async Task<GroupType> GetGroupTypeByIdAndOrg(Guid id, Guid organisationId)
    {
        var results = await _connectionProvider.ExecuteListQueryAsync<GroupType>(GetGroupTypesSQL, new[] { new SqlParameter("organisationId", organisationId) });
        if (results == null || !results.Any())
        {
            return null;
        }

        var groupTypeFound = results.FirstOrDefault(x => x != null && x.GroupTypeId == id);
        if (groupTypeFound == null)
        {
            //Fall back to the system default
            groupTypeFound = results.FirstOrDefault(x => x != null && x.SystemDefault);
        }

        return groupTypeFound;
    }
}
