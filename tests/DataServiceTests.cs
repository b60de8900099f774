/*
 * Exercises the tenant, organisation, group, group type and role data services as Library resolves
 * them. The tests check the SQL text, procedure names and parameter values each call sends, and
 * the objects built from the replies. Each test gives Library a lambda that picks a reply from the
 * SQL text or procedure name and its parameters, and most fall back to North.Answer. Assertions
 * read back what was sent through library.Database and what was logged through library.Logs.
 * Several tests also check that a create, update or delete still completes while the copy services
 * log errors.
 */
using Administration.Data.Contracts;
using Administration.Data.Models;
using Administration.Data.Models.Structure;
using Administration.Data.Providers;
using Microsoft.Extensions.DependencyInjection;
using Synemex.Tenant.Core.Models;
using Xunit;

namespace Administration.Data.Tests;

/// <summary>Tenants, organisations, groups, group types and roles through the registration.</summary>
public class DataServiceTests
{
    /// <summary>
    /// Fixed so that the canned group JSON and the asserted ids agree.
    /// </summary>
    private static readonly Guid GroupId = Guid.Parse("0a1b2c3d-0000-4000-8000-000000000006");
    /// <summary>
    /// In a $$$ raw string only {{{...}}} is an interpolation hole, so the JSON's own braces need
    /// no escaping.
    /// </summary>
    private static readonly string GroupJson = $$$"""{"GroupId":"{{{GroupId}}}","OrganisationId":"{{{North.OrganisationId}}}","Name":{"English":"Cohort A"}}""";

    [Fact]
    public async Task CreateTenant_SendsTheDefaultsAndEveryTerminologyKey()
    {
        // Only sp_TenantCreate is answered, with North.Id; any other SQL gets null.
        using var library = new Library((sql, _) => sql == "sp_TenantCreate" ? North.Id : null);
        var tenants = library.Get<ITenantDataService>();

        Assert.Equal(North.Id, await tenants.CreateTenantAsync("North"));
        Assert.Equal(North.Id, tenants.CreateTenant("North", "Trust"));

        // The loop covers every call sent by both creates. Each must carry the default group
        // types, roles and user statuses, and one parameter per terminology key holding that key's
        // default.
        foreach (var sent in library.Database.Sent)
        {
            var parameters = sent.Parameters.ToDictionary(p => p.ParameterName, p => p.Value);
            Assert.Contains("\"name\":\"Cohort\"", (string)parameters["defaultGroupTypes"]);
            Assert.Contains("\"name\":\"NominatedAssessor\"", (string)parameters["defaultRoles"]);
            Assert.Equal(UserStatus.DefaultJson, parameters["defaultUserStatuses"]);
            Assert.All(Terminology.Properties, key => Assert.Equal(Terminology.Default[key], parameters[key]));
        }
    }

    [Fact]
    public async Task TenantLanguages_AreReadAndUpdated()
    {
        using var library = new Library(North.Answer);
        var tenants = library.Get<ITenantDataService>();

        var languages = await tenants.GetTenantLanguages(North.Id);
        var updated = await tenants.UpdateTenantLanguages(North.Id, [new LocalizationModel { Name = "English", Default = true }]);

        Assert.Equal(["English", "Welsh"], languages.Select(l => l.Name));
        // The tenant id is sent as text under TenantId by whichever query went first.
        Assert.Equal(North.Id.ToString(), library.Database.Value(library.Database.Sent[0].Sql, "TenantId"));
        Assert.Contains("\"name\":\"English\"", (string)library.Database.Value("sp_TenantLanguagesUpdate", "localizations"));
        Assert.Equal(2, updated.Count);
    }

    [Fact]
    public async Task Organisations_AreCreatedUpdatedReparentedAndDeleted_WhenTheCopiesFail()
    {
        // Only sp_OrganisationCreate is answered with the organisation id; everything else falls
        // to North.Answer.
        using var library = new Library((sql, p) => sql == "sp_OrganisationCreate" ? (Guid?)North.OrganisationId : North.Answer(sql, p));
        var organisations = library.Get<IOrganisationDataService>();
        var parent = Guid.NewGuid();
        var model = new Organisation { Name = new() { ["English"] = "North" } };

        var created = await organisations.CreateChildOrganisation(parent, model, North.Id.ToString(), "admin");
        var updated = await organisations.UpdateOrganisationAsync(North.OrganisationId, model, North.Id.ToString());
        Assert.True(await organisations.ReparentOrganisation(North.OrganisationId, parent));
        await organisations.DeleteOrganisationById(North.OrganisationId, North.Id.ToString());

        Assert.Equal("NORTH", created.Reference);
        Assert.Equal(parent, library.Database.Value("sp_OrganisationCreate", "parentId"));
        Assert.Contains("\"English\":\"North\"", (string)library.Database.Value("sp_OrganisationUpdate", "organisation"));
        Assert.Equal(North.OrganisationId, updated.OrganisationId);
        Assert.Equal(parent, library.Database.Value("sp_OrganisationReparent", "parentId"));
        Assert.Equal(North.OrganisationId, library.Database.Value("sp_OrganisationDelete", "organisationId"));
        Assert.Contains(library.Logs.GetSnapshot(), l => l.Message.Contains("for reporting dw"));
        // MyProgress cannot be reached; the MyUsers copy is still tried after it.
        Assert.Equal(3, library.Logs.GetSnapshot().Count(l => l.Category.EndsWith(".MyusersUserDataService")));
    }

    [Fact]
    public async Task Organisations_AreLookedUp()
    {
        // The order of the branches matters. Existence checks, recognised by "cast(1 as bit)", get
        // true, and the two single-id lookups get the organisation id.
        using var library = new Library((sql, p) => sql.Contains("cast(1 as bit)") ? true
            : sql.Contains("select top 1 u.OrganisationId") || sql.Contains("select [OrganisationId]") ? North.OrganisationId
            : North.Answer(sql, p));
        var organisations = library.Get<IOrganisationDataService>();

        Assert.Equal("NORTH", (await organisations.GetOrganisationByReferenceAsync("NORTH")).Reference);
        Assert.Equal(North.OrganisationId, await organisations.GetOrganisationIdByReferenceAsync("NORTH"));
        Assert.Equal(North.OrganisationId, (await organisations.GetOrganisationsByReferencesAsync(["NORTH", "SOUTH"]))["NORTH"]);
        Assert.Equal(North.OrganisationId, await organisations.GetOrganisationIdByUserId(North.UserId));
        Assert.True(await organisations.OrganisationExists(North.OrganisationId));
        Assert.True(await organisations.ReferenceExists("NORTH"));
        Assert.NotNull(await organisations.GetOrganisationByNameAndTenant("North", North.Id.ToString()));

        // The references travel as numbered parameters in the IN list, one per reference, the same
        // pattern GetUsersByIds uses for ids.
        var byReferences = library.Database.Sent.Single(s => s.Sql.Contains("IN (@Reference0, @Reference1)"));
        Assert.Equal(["NORTH", "SOUTH"], byReferences.Parameters.Select(p => p.Value));
        // The last call sent is the name-and-tenant lookup, so its name parameter must hold
        // "North".
        Assert.Equal("North", library.Database.Value(library.Database.Sent.Last().Sql, "name"));
    }

    [Fact]
    public async Task CreateGroup_ReturnsTheStoredGroup_WhenTheCopiesCannotReachTheirDatabases()
    {
        // sp_GroupCreate returns GroupId and any vw_Group_Get read returns GroupJson, so each
        // create's read-back finds the stored group.
        using var library = new Library((sql, p) => sql == "sp_GroupCreate" ? GroupId : sql.Contains("vw_Group_Get") ? GroupJson : North.Answer(sql, p));
        var groups = library.Get<IGroupDataService>();
        var group = new Group { OrganisationId = North.OrganisationId, Name = new() { ["English"] = "Cohort A" } };

        var created = await groups.CreateGroup(group, North.Id.ToString(), "admin");
        var outside = await groups.CreateGroupNonHierarchy(group, North.Id.ToString(), "admin");
        var updated = await groups.UpdateGroup(GroupId, group, North.Id.ToString());
        await groups.DeleteGroup(GroupId, North.Id.ToString());

        Assert.Equal(GroupId, created.GroupId);
        Assert.Equal(GroupId, outside.GroupId);
        // GroupJson has no Users, and the created group must still hold an empty collection rather
        // than null.
        Assert.Empty(created.Users);
        Assert.Contains("Cohort A", (string)library.Database.Value("sp_GroupCreate", "group"));
        Assert.Equal(GroupId, library.Database.Value("sp_GroupUpdate", "groupId"));
        Assert.Equal("Cohort A", updated.Name["English"]);
        Assert.Equal(GroupId, library.Database.Value("sp_GroupDelete", "groupId"));
        // MyProgress cannot be reached; the MyUsers copy is still tried after it.
        Assert.Equal(4, library.Logs.GetSnapshot().Count(l => l.Category.EndsWith(".MyusersUserDataService")));
    }

    [Fact]
    public async Task GroupsByReferences_AreReadInBatchesOf2000()
    {
        // Each query is answered with one JSON row per parameter sent, echoing its reference with
        // a new GroupId. The result count therefore equals the number of references read.
        using var library = new Library((sql, p) => $"[{string.Join(",", p.Select(r => $$$"""{"Reference":"{{{r.Value}}}","GroupId":"{{{Guid.NewGuid()}}}"}"""))}]");
        var references = Enumerable.Range(0, 4500).Select(i => $"G{i}").ToList();

        var groups = await library.Get<IGroupDataService>().GetGroupsByReferencesAsync(references);

        // The 4500 references split into batches of 2000: two full batches and a last one of 500
        // parameters.
        Assert.Equal([2000, 2000, 500], library.Database.Sent.Select(s => s.Parameters.Length));
        // The second batch starts where the first ended, at index 2000.
        Assert.Equal("G2000", library.Database.Sent[1].Parameters[0].Value);
        Assert.Equal(4500, groups.Count);
    }

    [Fact]
    public async Task Groups_AreLookedUp_AndTheirMembershipsRead()
    {
        var model = $$$"""[{"GroupId":"{{{GroupId}}}","GroupId1":"G1","ParentReference":"NORTH"}]""";
        var member = """[{"FirstName":"Ann","PrimaryEmail":"ann@north.example","ExternalGroupId":"G1","DateJoinedGroup":"2026-01-05T00:00:00+00:00"}]""";
        // The fragments are tested in order, most specific first. A broader Contains such as
        // "[GroupUsers]" near the end would also match the membership query if it came earlier.
        using var library = new Library((sql, p) => sql.Contains("[GroupsListing]") ? model
            : sql.Contains("[dbo].[GroupUsers] gu\n") || sql.Contains("FROM [dbo].[GroupUsers] gu") && sql.Contains("FOR JSON") ? member
            : sql.Contains("vw_Group_Get") && sql.Contains("WITHOUT_ARRAY_WRAPPER") ? GroupJson
            : sql.Contains("vw_Group_Get") ? $"[{GroupJson}]"
            : sql.Contains("select [GroupId]\n        from [dbo].[Groups]") ? GroupId
            : sql.Contains("cast(1 as bit)") ? true
            : sql.Contains("[GroupUsers]") ? new[] { GroupId }
            : null);
        var groups = library.Get<IGroupDataService>();

        Assert.Equal(GroupId, (await groups.GetGroupById(GroupId)).GroupId);
        Assert.Equal("Cohort A", (await groups.GetGroupByName("Cohort A")).Name["English"]);
        Assert.Single(await groups.GetGroupsByTenantId(North.Id));
        Assert.Single(await groups.GetGroupByTypeAndOrganisation(North.OrganisationId, Guid.NewGuid()));
        Assert.Equal("NORTH", Assert.Single(await groups.GetGroupsByTenantIdPaginated(North.Id.ToString(), 2, 25)).ParentReference);
        Assert.Equal("G1", (await groups.GetGroupByReferenceInHierarchyAsync("G1", North.Id.ToString())).GroupId1);
        Assert.Equal(GroupId, await groups.GetGroupIdByReferenceAsync("G1"));
        Assert.True(await groups.ReferenceExists("G1"));
        Assert.Equal("ann@north.example", Assert.Single(await groups.GetUsersInGroupsByReferencesAsync(["G1"], North.Id.ToString())).PrimaryEmail);
        Assert.Single(await groups.GetUsersInTenantAsync(North.Id.ToString()));
        Assert.Single(await groups.GetUsersGroups(North.UserId.ToString(), North.Id.ToString()));
        Assert.Equal([GroupId], await groups.GetGroupIdsForUserId(North.UserId, North.RoleId));
        Assert.Equal([GroupId], await groups.GetUserIdsByGroupMembership(North.UserId, North.RoleId));

        // The reference lookup sends G1 as its only numbered parameter.
        Assert.Equal("G1", library.Database.Value(library.Database.Sent.Single(s => s.Sql.Contains("WHERE g.SystemId IN(@Reference0)")).Sql, "@Reference0"));
        Assert.Equal(North.RoleId, library.Database.Value(library.Database.Sent.Last().Sql, "roleId"));
        // Exactly one call carries pageSize. It must use the same OFFSET and FETCH paging as
        // GetAllUsersSQL.
        var paged = library.Database.Sent.Single(s => s.Parameters.Any(p => p.ParameterName == "pageSize"));
        Assert.Contains("OFFSET (@pageNumber)*@pageSize ROWS", paged.Sql);
        Assert.Contains("FETCH NEXT @pageSize ROWS ONLY", paged.Sql);
    }

    [Fact]
    public async Task GroupMembers_AreRemoved_AndAGroupDeletedByItsIdentifier()
    {
        var model = $$$"""[{"GroupId":"{{{GroupId}}}","GroupId1":"G1"}]""";
        // Any query containing @deleteCount is answered "3", so both removals report 3 rows.
        using var library = new Library((sql, _) => sql.Contains("[GroupsListing]") ? model : sql.Contains("@deleteCount") ? "3" : null);
        var groups = library.Get<IGroupDataService>();

        Assert.Equal(3, await groups.RemoveAllUsersFromGroup("G1", North.Id.ToString()));
        Assert.Equal(3, await groups.RemoveUserFromGroupByUserId3("G1", "E7", North.Id.ToString()));
        Assert.Equal(1, await groups.DeleteGroupByIdentifier("G1", North.Id.ToString()));
        // With no answer lambda, the lookup for G9 finds no group and 0 is expected.
        using var empty = new Library();
        Assert.Equal(0, await empty.Get<IGroupDataService>().DeleteGroupByIdentifier("G9", North.Id.ToString()));

        // The second call sent is the single-user removal and carries userId3 E7.
        Assert.Equal("E7", library.Database.Value(library.Database.Sent[1].Sql, "userId3"));
        Assert.Equal(GroupId, library.Database.Value("sp_GroupDelete", "groupId"));
    }

    [Fact]
    public async Task GroupTypes_FallBackToTheSystemDefault()
    {
        // Two types are offered: Cohort, and Group marked SystemDefault. An unknown reference or
        // id must fall back to Group.
        var types = $$$"""[{"GroupTypeId":"{{{Guid.Empty}}}","Reference":"Cohort"},{"GroupTypeId":"{{{GroupId}}}","Reference":"Group","SystemDefault":true}]""";
        using var library = new Library((sql, _) => types);
        var groupTypes = library.Get<IGroupTypeDataService>();

        Assert.Equal("Cohort", (await groupTypes.GetGroupTypeByReferenceAndOrg("Cohort", North.OrganisationId)).Reference);
        Assert.Equal("Group", (await groupTypes.GetGroupTypeByReferenceAndOrg("Unknown", North.OrganisationId)).Reference);
        Assert.Equal("Group", (await groupTypes.GetGroupTypeByIdAndOrg(Guid.NewGuid(), North.OrganisationId)).Reference);
        Assert.Equal(2, (await groupTypes.GetAllGroupTypesNonHierarchichal()).Count);
        using var empty = new Library();
        // With nothing answered there is no default either, so the lookup gives null.
        Assert.Null(await empty.Get<IGroupTypeDataService>().GetGroupTypeByReferenceAndOrg("Cohort", North.OrganisationId));
        Assert.Equal(North.OrganisationId, library.Database.Value(library.Database.Sent[0].Sql, "organisationId"));
    }

    [Fact]
    public async Task Roles_AreReadInTheHierarchy_WithOneParameterAReference()
    {
        // A separate recording provider is registered as NoHierachyRLSConnectionProvider, so the
        // NonHierarchy reads are counted apart from library.Database.
        var outside = new RecordingConnectionProvider { Answer = North.Answer };
        using var library = new Library(North.Answer, s => s.AddScoped<NoHierachyRLSConnectionProvider>(_ => outside));
        var roles = library.Get<IRoleDataService>();

        Assert.Equal("Student", Assert.Single(await roles.GetRoles(North.OrganisationId)).Reference);
        Assert.Single(await roles.GetAllRolesNonHierarchy());
        Assert.Single(await roles.GetRolesNonHierarchy(North.OrganisationId));
        // Only the two NonHierarchy calls reach the separate provider.
        Assert.Equal(2, outside.Sent.Count);
        Assert.Single(await roles.GetRolesByReferences(["Student", "Tutor"], North.OrganisationId.ToString()));

        var (sql, parameters) = library.Database.Sent.Last();
        Assert.Contains("where vwRg.Reference IN (@Reference0, @Reference1)", sql);
        // The organisation id comes first, then one parameter per reference in the order given.
        Assert.Equal([North.OrganisationId.ToString(), "Student", "Tutor"], parameters.Select(p => p.Value));
    }
}
