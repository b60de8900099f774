/*
 * Tests TenantDataService against RecordingConnectionProvider, with a fixed delegate that picks an
 * answer from the SQL text. The tests cover reading the tenant list, the parameters sent for an
 * update and the two delete procedures, and a round trip. In that round trip, ExportTenant reads
 * from one provider and ImportTenant writes its result to a second provider that has no answers,
 * which then checks what was sent.
 */
using Administration.Data.Models.Structure;
using Administration.Data.Providers;
using Administration.Data.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Administration.Data.Tests;

public class TenantDataServiceTests
{
    /// <summary>
    /// A single tenant row, in the form of a WITHOUT_ARRAY_WRAPPER result.
    /// </summary>
    private const string TenantJson = """{"TenantId":"6f1c1b8e-0d0a-4e44-9a4e-111111111111","TenantName":"North","PrimaryUrl":"https://north.example","TenantDescription":"Trust"}""";
    private const string LanguagesJson = """[{"Name":"English","CountryCode":"GB","LanguageCode":"en","Default":true,"TextDirection":0}]""";

    private static TenantDataService Service(RecordingConnectionProvider database) =>
        new(database, RecordingConnectionProvider.Json, NullLogger<TenantDataService>.Instance,
            new NoHierachyRLSConnectionProvider(null, null, RecordingConnectionProvider.Json));

    /// <summary>
    /// Checks run in order, so any SQL naming [TenantLanguages] gets the language list first. A
    /// single-row query gets one tenant. A list query gets two tenants, the second renamed to
    /// South. Any other SQL gets null.
    /// </summary>
    private static object Tenants(string sql, object _) =>
        sql.Contains("[TenantLanguages]") ? LanguagesJson
        : sql.Contains("WITHOUT_ARRAY_WRAPPER") ? TenantJson
        : sql.Contains("FROM [dbo].[Tenants]") ? $"[{TenantJson},{TenantJson.Replace("North", "South")}]"
        : null;

    [Fact]
    public async Task GetTenants_ReadsEveryTenant()
    {
        var database = new RecordingConnectionProvider { Answer = Tenants };

        var tenants = await Service(database).GetTenants();

        Assert.Equal(new[] { "North", "South" }, tenants.Select(t => t.TenantName));
    }

    [Fact]
    public async Task UpdateAndDeleteTenant_SendTheirStatements()
    {
        var database = new RecordingConnectionProvider { Answer = Tenants };
        var service = Service(database);
        var id = Guid.NewGuid();

        var updated = await service.UpdateTenant(id, new Tenant { TenantName = "North", PrimaryUrl = "https://north.example" });
        await service.DeleteTenant(id);
        await service.DeleteTenantAndAllData(id);

        // Single also checks that the update is sent exactly once.
        var update = database.Sent.Single(s => s.Sql.Contains("UPDATE [dbo].[Tenants]")).Sql;
        Assert.Equal("North", database.Value(update, "TenantName"));
        // A tenant with no description sends DBNull.Value rather than null.
        Assert.Equal(DBNull.Value, database.Value(update, "TenantDescription"));
        // The UPDATE carries the id as a string, while the delete procedures below get the Guid
        // itself.
        Assert.Equal(id.ToString(), database.Value(update, "TenantId"));
        // The returned tenant comes from the single-row answer, not from the object passed in.
        Assert.Equal("North", updated.TenantName);
        Assert.Equal(id, database.Value("sp_TenantDelete", "tenantId"));
        Assert.Equal(id, database.Value("sp_TenantDeleteAllData", "tenantId"));
    }

    [Fact]
    public async Task ExportedTenant_ImportsIntoAnotherTenant()
    {
        // The export is read through the Tenants answers. The target has no Answer, so its reads
        // return defaults and only its writes matter.
        var export = await Service(new RecordingConnectionProvider { Answer = Tenants }).ExportTenant(Guid.NewGuid());
        var target = new RecordingConnectionProvider();
        var targetId = Guid.NewGuid();

        await Service(target).ImportTenant(targetId, export);

        var update = target.Sent.Single(s => s.Sql.Contains("UPDATE [dbo].[Tenants]")).Sql;
        Assert.Equal(targetId.ToString(), target.Value(update, "TenantId"));
        Assert.Equal("https://north.example", target.Value(update, "PrimaryUrl"));
        // Languages reach the procedure as one JSON text, serialized in camelCase.
        Assert.Contains("\"countryCode\":\"GB\"", (string)target.Value("sp_TenantLanguagesUpdate", "localizations"));
    }
}
