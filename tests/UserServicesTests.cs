/*
 * Runs the user services through a Library whose database answers come from a delegate over SQL
 * text and parameters. The tests then inspect what reached the database, the log, HTTP requests
 * and a generated Excel template. The tests cover creating, updating and deleting a user, lookups
 * that find no row, an IN list with one parameter per id, paging, and the custom-property headers
 * in the import template.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;
using ClosedXML.Excel;
using System.Text.Json;
using Xunit;

namespace Administration.Data.Tests;

public class UserServicesTests
{
    /// <summary>
    /// sp_UserCreate answers with the new id as a scalar, and user-view reads get the user row.
    /// Everything else goes to North.Answer.
    /// </summary>
    private static object Users(string sql, object parameters) =>
        sql == "sp_UserCreate" ? North.UserId
        : sql.Contains("[vw_User_Get]") ? North.UserJson()
        : North.Answer(sql, parameters);

    [Fact]
    public async Task CreateUser_StoresTheUser_TriesEveryCopy_AndSendsTheVerification()
    {
        using var library = new Library(Users);
        var user = new User { OrganisationId = North.OrganisationId, RoleId = North.RoleId, Email = "ann@north.example", FirstName = new() { ["English"] = "Ann" } };

        var created = await library.Get<IUserDataService>().CreateUser(user, "token", North.Id.ToString(), true);

        Assert.Equal(North.UserId, created.UserId);
        // The stored procedure receives the whole user as camelCase JSON text in its user
        // parameter.
        var stored = JsonDocument.Parse((string)library.Database.Value("sp_UserCreate", "user")).RootElement;
        Assert.Equal("ann@north.example", stored.GetProperty("email").GetString());
        Assert.Contains(library.Logs.GetSnapshot(), l => l.Message.Contains($"user record {North.UserId} for reporting"));
        // Two log lines about copying the new user are expected for this creation.
        Assert.Equal(2, library.Logs.GetSnapshot().Count(l => l.Message.Contains($"copying new user {North.UserId}")));
        // Exactly one HTTP request is made: the verification call, carrying the caller's token as
        // the bearer parameter.
        var (request, _) = Assert.Single(library.Requests);
        Assert.Equal($"https://north.example/api/users/{North.UserId}/sendverification", request.RequestUri.ToString());
        Assert.Equal("token", request.Headers.Authorization.Parameter);
    }

    [Fact]
    public async Task UpdateAndDeleteUser_SendTheirProcedures_AndReadTheUserBack()
    {
        using var library = new Library(Users);
        var service = library.Get<IUserDataService>();
        var user = JsonSerializer.Deserialize<User>(North.UserJson("new@north.example"), RecordingConnectionProvider.Json);

        var updated = await service.UpdateUser(North.UserId, user, North.Id.ToString(), North.OrganisationId);
        await service.DeleteUser(North.UserId, North.Id.ToString(), "admin");

        Assert.Equal(North.UserId, library.Database.Value("sp_UserUpdate", "userId"));
        Assert.Contains("new@north.example", (string)library.Database.Value("sp_UserUpdate", "user"));
        // The result is read back from the view answer, so it keeps the old email even though the
        // update sent a new one.
        Assert.Equal("ann@north.example", updated.Email);
        Assert.Equal(North.UserId, library.Database.Value("sp_UserDelete", "userId"));
        // MyProgress cannot be reached; the MyUsers copy is still tried after it.
        Assert.Equal(2, library.Logs.GetSnapshot().Count(l => l.Category.EndsWith(".MyusersUserDataService")));
    }

    [Fact]
    public async Task UserReads_AnswerMissingRowsWithNull_AndSendOneParameterAValue()
    {
        // Only user-view queries whose first parameter is a Guid get a row, and the IN form gets
        // it wrapped in an array. The email lookup passes a string, so it gets null.
        using var library = new Library((sql, p) => sql.Contains("[vw_User_Get]") && p[0].Value is Guid ? (sql.Contains("IN (") ? $"[{North.UserJson()}]" : North.UserJson()) : null);
        var service = library.Get<IUserDataService>();
        var ids = new List<Guid> { North.UserId, Guid.NewGuid() };

        Assert.Null(await service.GetUserByEmail("nobody@north.example"));
        // Two ids are asked for but one row comes back, and Single checks that exactly one user is
        // returned.
        Assert.Single(await service.GetUsersByIds(ids));
        var stream = new MemoryStream();
        await service.GetUserByIdToStream(North.UserId, stream);

        // Each id becomes its own parameter, @UserId0 and @UserId1, holding the ids in list order.
        Assert.Equal(ids.Cast<object>(), library.Database.Sent.Single(s => s.Sql.Contains("IN (@UserId0, @UserId1)")).Parameters.Select(p => p.Value));
        Assert.Equal("ann@north.example", JsonDocument.Parse(stream.ToArray()).RootElement.GetProperty("email").GetString());
    }

    [Fact]
    public async Task GetAllUsers_PagesUnderTheTopLevelOrganisation()
    {
        // Every query, in either test call, gets this same one-row array.
        using var library = new Library((sql, _) => $$"""[{"UserId":"{{North.UserId}}","UserId3":"E7","ParentReference":"NORTH"}]""");
        var service = library.Get<IUserDataService>();

        var page = await service.GetAllUsers(North.Id.ToString(), 2, 50);
        var external = await service.GetUserByUserId3ForExternal("E7", North.Id.ToString());

        var sql = library.Database.Sent[0].Sql;
        // The offset is pageNumber times pageSize: page 2 of size 50 skips 100 rows.
        Assert.Contains("OFFSET (@pageNumber)*@pageSize ROWS", sql);
        Assert.Equal(2, library.Database.Value(sql, "pageNumber"));
        Assert.Equal(50, library.Database.Value(sql, "pageSize"));
        Assert.Equal("NORTH", Assert.Single(page).ParentReference);
        // The second query sent is the external lookup, and it passes the given id as userId3.
        Assert.Equal("E7", library.Database.Value(library.Database.Sent[1].Sql, "userId3"));
        Assert.Equal(North.UserId, external.UserId);
    }

    [Fact]
    public async Task UserImportTemplate_MarksTheMandatoryCustomPropertyInTheDefaultLanguage()
    {
        using var library = new Library(North.Answer);

        var template = await library.Get<IImportExportService>().GenerateImportTemplate<UserRecord>(North.Id.ToString(), North.OrganisationId.ToString());

        // Header cells are keyed by their text; ToDictionary would throw on a repeated header.
        var headers = new XLWorkbook(new MemoryStream(template)).Worksheet(1).Row(1).CellsUsed().ToDictionary(c => c.GetString());
        Assert.Equal("Mandatory custom property for default language", headers["Badge(English)"].GetComment().Text);
        // Only the default-language column of the mandatory property carries the comment; the
        // Welsh column has none.
        Assert.False(headers["Badge(Welsh)"].HasComment);
    }
}
