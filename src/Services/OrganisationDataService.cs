/*
 * Reads and writes organisation records in a SQL database and mirrors creates, updates, deletes
 * and reparents to up to three other data services. Reads select from a view and return JSON,
 * which a connection provider turns into the returned objects; writes send the serialised
 * organisation to stored procedures. Most calls go through the general connection provider, while
 * the reference check, the name and description lookups and one id lookup use the separately
 * injected NoHierachyRLS provider. Each write hits the database first and only then calls the
 * mirror services, so a database failure stops the mirroring. Failures in mirror calls are
 * swallowed except for the reporting calls in update and reparent, which reach the outer handler,
 * are logged and are rethrown.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;
using Administration.Data.Providers;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Administration.Data.Services;

public class OrganisationDataService : IOrganisationDataService
{
    private readonly IConnectionProvider _connectionProvider;
    /// <summary>
    /// Second provider with the same query methods, used for lookups that must run through it
    /// rather than through the general provider.
    /// </summary>
    private readonly NoHierachyRLSConnectionProvider _noHierachyConnectionProvider;
    /// <summary>
    /// Names of the stored procedures used for create, update, delete and reparent; the
    /// organisation body is passed to create and update as one JSON string parameter.
    /// </summary>
    private const string OrganisationCreateSP = @"sp_OrganisationCreate";
    private const string OrganisationUpdateSP = @"sp_OrganisationUpdate";
    private const string OrganisationDeleteSP = @"sp_OrganisationDelete";
    private const string OrganisationReParentSP = @"sp_OrganisationReparent";
    /// <summary>
    /// Options used to serialise the Organisation model into the JSON sent to the stored procedures
    /// and, on update, to the reporting service.
    /// </summary>
    private readonly JsonSerializerOptions _jsonSerializerOptions;
    private readonly IMyprogressUserDataService? _myprogressUserDataService;
    private readonly IMyusersUserDataService? _myusersUserDataService;
    private readonly ILogger _logger;
    private readonly IReportingDataService? _repoReportingDataService;

    /// <summary>
    /// FOR JSON PATH returns every view row as a single JSON array, which the list query reads back
    /// as a list.
    /// </summary>
    private const string GetOrgs = @"
select * 
from [dbo].[vw_Organisation_Get]
FOR JSON PATH
";

    /// <summary>
    /// WITHOUT_ARRAY_WRAPPER returns a bare JSON object instead of an array, which fits lookups
    /// that read back one Organisation.
    /// </summary>
    private const string GetOrgByOrgId = @"
select * 
from [dbo].[vw_Organisation_Get]
where organisationId = @OrganisationId
FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
";

    private const string GetOrgByReference = @"
select * 
from [dbo].[vw_Organisation_Get]
where reference = @OrganisationReference
FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
";

    private const string GetOrgByName = @"
select * 
from [dbo].[vw_Organisation_Get]
where name = @OrganisationName
FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
";

    /// <summary>
    /// One parameter is compared with both SystemId and reference, so either identifier finds the
    /// organisation; the scalar call takes the first column of the first row.
    /// </summary>
    private const string GetOrgIdByReference = @"
        select [OrganisationId]
        from [dbo].[Organisations]
        where SystemId = @organisationReference
        OR reference = @organisationReference
        ";

    /// <summary>
    /// The {0} placeholder is filled with generated parameter names, never with the values.
    /// SystemId is aliased to Reference so the JSON maps onto the result type.
    /// </summary>
    private const string GetOrganisationsByReferencesQuery = @"
        SELECT SystemId AS Reference, OrganisationId
        FROM [dbo].[Organisations]
        WHERE SystemId IN ({0})
        FOR JSON PATH
        ";

    /// <summary>
    /// Joining Users to the view on both organisation and user id yields the organisation of that
    /// one user.
    /// </summary>
    private const string GetOrgByUserId = @"
        select vwOG.* 
        from [dbo].[vw_Organisation_Get] as vwOG
        INNER JOIN [dbo].[Users] as u on u.OrganisationId = vwOG.OrganisationId and u.UserId = @UserId
        FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
        ";

    /// <summary>
    /// TOP 1 ensures the scalar call reads one organisation id even if the join yields several
    /// rows.
    /// </summary>
    private const string GetOrgIdByUserId = @"
select top 1 u.OrganisationId
from [dbo].[vw_Organisation_Get] as vwOG
INNER JOIN [dbo].[Users] as u on u.OrganisationId = vwOG.OrganisationId and u.UserId = @UserId
";

    /// <summary>
    /// Yields one row holding bit 1 when the id exists and no row otherwise; the caller maps the
    /// empty case to false.
    /// </summary>
    private const string GetExistsOrgId = @"
select top 1 cast(1 as bit) as [exists]
from [dbo].[Organisations]
where organisationId = @OrganisationId
";

    private const string GetExistsReference = @"
select top 1 cast(1 as bit) as [exists]
from [dbo].[Organisations]
where [Reference] = @OrganisationReference
";
    private const string GetOrgByNameAndTenant = @"
select vwOG.* 
from [dbo].[vw_Organisation_Get]  vwOG
INNER JOIN [dbo].[OrganisationProperties] as op on vwOg.OrganisationId=op.OrganisationId
where op.Name = @name AND op.TenantId =@tenantId
FOR JSON PATH, WITHOUT_ARRAY_WRAPPER";

    /// <summary>
    /// The wildcards on both sides make this a substring match on the description. TOP 1 without
    /// ORDER BY returns an arbitrary one of several matches.
    /// </summary>
    private const string GetOrgByDescriptionAndTenant = @"
select TOP 1 vwOG.* 
from [dbo].[vw_Organisation_Get]  vwOG
INNER JOIN [dbo].[OrganisationProperties] as op on vwOg.OrganisationId=op.OrganisationId
where op.Description LIKE  '%' + @description + '%' AND op.TenantId =@tenantId
FOR JSON PATH, WITHOUT_ARRAY_WRAPPER";

    public OrganisationDataService(
        IConnectionProvider connectionProvider,
        NoHierachyRLSConnectionProvider noHierachyConnectionProvider,
        JsonSerializerOptions jsonSerializerOptions,
        ILogger<OrganisationDataService> log,
        IMyprogressUserDataService? myprogressUserDataService,
        IReportingDataService? reportingDataService,
        IMyusersUserDataService? myusersUserDataService)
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
    /// The create procedure returns the new id, or null, in which case nothing is mirrored and null
    /// is returned. On success the stored row is re-read and passed to the progress, users and
    /// reporting services in turn, each failure ignored, and the re-read model is returned.
    /// </summary>
    public async Task<Organisation?> CreateChildOrganisation(Guid parentId, Organisation model, string tenantId, string userId)
    {

        var orgJson = JsonSerializer.Serialize(model, _jsonSerializerOptions);

        var orgId = await _connectionProvider.ExecuteScalarStoredProcedureAsync<Guid?>(
                OrganisationCreateSP,
                [new SqlParameter("parentId", parentId), new SqlParameter("organisation", orgJson)]);

        if (orgId != null)
        {
            // Replacing the caller's model with the row read back from the view means the mirror
            // services and the caller get the values as stored in the database.
            model = await GetOrganisationByIdAsync(orgId.Value);
            try
            {
                await _myprogressUserDataService.CreateOrganisation(orgId.Value, parentId, model, tenantId);
            }
            catch
            {
                // ignored
            }
            try
            {
                await _myusersUserDataService.CreateOrganisation(orgId.Value, parentId, tenantId, userId, model, tenantId);
            }
            catch
            {
                // ignored
            }
            try
            {
                await _repoReportingDataService.CreateChildOrganisation(parentId, model, tenantId);
            }
            catch { 
                // ignored 
            }
            return model;
        }

        return null;
    }

    /// <summary>
    /// Deletes in the database first; if the procedure throws, none of the three mirror deletes
    /// run. After that, each mirror delete failure is ignored so the remaining services are still
    /// called.
    /// </summary>
    public async Task DeleteOrganisationById(Guid id, string tenantId)
    {
        await _connectionProvider.ExecuteNonQueryStoredProcedureAsync(
                OrganisationDeleteSP, [new SqlParameter("organisationId", id)]);
        try
        {
            await _myprogressUserDataService.DeleteOrganisationGroup(id, tenantId);
        }
        catch{ 
            //ignored 
        }
        try
        {
            await _myusersUserDataService.DeleteOrgOrGroup(id, tenantId);
        }
        catch{ 
            //ignored 
        }
        try
        {
            await _repoReportingDataService.DeleteOrganisationById(id, tenantId);
        }
        catch{ 
            //ignored 
        }
    }


    public async Task<List<Organisation>> GetOrganisations()
    {
        return await _connectionProvider.ExecuteListQueryAsync<Organisation>(GetOrgs);
    }

    public async Task<Organisation> GetOrganisationByIdAsync(Guid id)
    {
        return await _connectionProvider.ExecuteQueryAsync<Organisation>(
            GetOrgByOrgId,
            [new SqlParameter("organisationId", id)]);
    }

    /// <summary>
    /// Same single-row query as GetOrganisationByIdAsync, run through the non-hierarchy provider.
    /// </summary>
    public async Task<Organisation> GetOrganisationByIdAsyncNonHierarchy(Guid id)
    {
        return await _noHierachyConnectionProvider.ExecuteQueryAsync<Organisation>(
            GetOrgByOrgId,
            [new SqlParameter("organisationId", id)]
        );
    }
    public async Task<Organisation?> GetOrganisationByReferenceAsync(string reference)
    {
        return await _connectionProvider.ExecuteQueryAsync<Organisation>(
            GetOrgByReference,
            [new SqlParameter("organisationReference", reference)]);
    }
    /// <summary>
    /// The result is null when neither SystemId nor reference matches.
    /// </summary>
    public async Task<Guid?> GetOrganisationIdByReferenceAsync(string reference)
    {
        var result = await _connectionProvider.ExecuteScalarAsync<Guid?>(
            GetOrgIdByReference,
            [new SqlParameter("organisationReference", reference)]);
        return result;
    }

    public async Task<Dictionary<string, Guid>> GetOrganisationsByReferencesAsync(List<string> references)
    {
        if (references == null || references.Count == 0)
            return new();

        var sqlParams = new List<SqlParameter>();
        var paramNames = new StringBuilder();

        for (int i = 0; i < references.Count; i++)
        {
            var paramName = $"@Reference{i}";
            paramNames.Append(paramName);
            // The separator is added before every name except the last, so the list has no
            // trailing comma.
            if (i < references.Count - 1) paramNames.Append(", ");
            sqlParams.Add(new SqlParameter(paramName, references[i]));
        }
        var query = string.Format(GetOrganisationsByReferencesQuery, paramNames);

        var results = await _connectionProvider.ExecuteListQueryAsync<OrganisationReferenceResult>(
        query,
            [.. sqlParams]
        );

        // Keys are the SystemId values returned, so references with no match are absent from the
        // result; ToDictionary throws if two rows return the same SystemId.
        return results.ToDictionary(o => o.Reference, o => o.OrganisationId);
    }

    /// <summary>
    /// Synchronous form of GetOrganisationByIdAsync, used by UpdateOrganisation to read back its
    /// result.
    /// </summary>
    public Organisation GetOrganisationById(Guid id)
    {
        return _connectionProvider.ExecuteQuery<Organisation>(
            GetOrgByOrgId,
            [new SqlParameter("organisationId", id)]);
    }

    /// <summary>
    /// Runs the update procedure, mirrors to progress and users with failures ignored, re-reads the
    /// organisation, then updates reporting only when a tenant id is given.
    /// </summary>
    public async Task<Organisation> UpdateOrganisationAsync(Guid id, Organisation model, string tenantId)
    {
        try
        {
            var orgJson = JsonSerializer.Serialize(model, _jsonSerializerOptions);

            await _connectionProvider.ExecuteNonQueryStoredProcedureAsync(
                OrganisationUpdateSP,
                [
                    new SqlParameter("organisationId", id),
                    new SqlParameter("organisation", orgJson)
                ]);
            try
            {
                await _myprogressUserDataService.UpdateOrganisation(id, model, tenantId);
            }
            catch { 
                // ignored 
            }
            try
            {
                await _myusersUserDataService.UpdateOrganisation(id, model, tenantId);
            }
            catch { 
                // ignored 
            }
            // The re-read happens after the mirror calls, so the returned organisation is the
            // state stored in the database, not the caller's model.
            var updatedOrganisation = await GetOrganisationByIdAsync(id);
            if (!string.IsNullOrEmpty(tenantId))
            {
                // Reporting receives the serialised JSON rather than the model. This call is not
                // wrapped, so its failure goes to the outer handler after the database has already
                // been updated.
                await _repoReportingDataService.UpdateOrganisationAsync(id, orgJson, tenantId);
            }
            return updatedOrganisation;
        }
        catch (Exception exception)
        {
            // The exception is logged with the organisation id and then rethrown unchanged, so
            // callers still see the failure.
            _logger.LogError(exception, $"error updating org {id}");

            throw;
        }
    }

    /// <summary>
    /// Synchronous update that touches only the database, with no mirror calls, and returns the row
    /// read back afterwards.
    /// </summary>
    public Organisation UpdateOrganisation(Guid id, Organisation model)
    {
        try
        {
            var orgJson = JsonSerializer.Serialize(model, _jsonSerializerOptions);

            _connectionProvider.ExecuteNonQueryStoredProcedure(
                OrganisationUpdateSP,
                [
                    new SqlParameter("organisationId", id),
                    new SqlParameter("organisation", orgJson)
                ]);

            return GetOrganisationById(id);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, $"error updating org {id}");
            throw;
        }
    }

    /// <summary>
    /// Reparents in the database and then in reporting. Any failure is logged and rethrown, so the
    /// method either returns true or throws and never returns false.
    /// </summary>
    public async Task<bool> ReparentOrganisation(Guid id, Guid parentId)
    {
        try
        {
            await _connectionProvider.ExecuteNonQueryStoredProcedureAsync(
                OrganisationReParentSP,
                [
                    new SqlParameter("organisationId", id),
                    new SqlParameter("parentId", parentId)
                ]);
            await _repoReportingDataService.ReparentOrganisation(id, parentId);
            return true;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, $"error reparenting org {id} to parentId {parentId}");

            throw;
        }
    }

    public async Task<Organisation> GetOrganisationByUserId(Guid userId)
    {
        return await _connectionProvider.ExecuteQueryAsync<Organisation>(
            GetOrgByUserId,
            [new SqlParameter("userId", userId)]);
    }

    public async Task<Guid> GetOrganisationIdByUserId(Guid userId)
    {
        var result = await _connectionProvider.ExecuteScalarAsync<Guid>(
            GetOrgIdByUserId,
            [new SqlParameter("userId", userId)]);
        return result;
    }

    /// <summary>
    /// A missing row yields a null scalar, which the null-coalescing operator turns into false.
    /// </summary>
    public async Task<bool> OrganisationExists(Guid id)
    {
        return await _connectionProvider.ExecuteScalarAsync<bool?>(
            GetExistsOrgId,
            [new SqlParameter("organisationId", id)]
        ) ?? false;
    }

    /// <summary>
    /// Same null-to-false mapping as OrganisationExists, but the reference check runs through the
    /// non-hierarchy provider.
    /// </summary>
    public async Task<bool> ReferenceExists(string reference)
    {
        return await _noHierachyConnectionProvider.ExecuteScalarAsync<bool?>(
            GetExistsReference,
            [new SqlParameter("organisationReference", reference)]
        ) ?? false;
    }

    /// <summary>
    /// Matches name and tenant on OrganisationProperties and returns the joined view row as one
    /// JSON object.
    /// </summary>
    public async Task<Organisation> GetOrganisationByNameAndTenant(string name, string tenantId)
    {
        return await _noHierachyConnectionProvider.ExecuteQueryAsync<Organisation>(
            GetOrgByNameAndTenant,
            [
              new SqlParameter("name",name),
              new SqlParameter("tenantId", tenantId)
            ]
        );
    }

    /// <summary>
    /// Finds an organisation in the tenant whose description contains the given text, taking the
    /// first match the database returns.
    /// </summary>
    public async Task<Organisation> GetOrganisationByDescriptionAndTenant(string description, string tenantId)
    {
        return await _noHierachyConnectionProvider.ExecuteQueryAsync<Organisation>(
              GetOrgByDescriptionAndTenant,
              [
                    new SqlParameter("description",description),
                    new SqlParameter("tenantId", tenantId)
              ]
          );
    }
}
