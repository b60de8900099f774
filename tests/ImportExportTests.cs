/*
 * Drives the spreadsheet import and export service end to end through Library, with a fake
 * database that answers by SQL text, mostly from the North fixture. Validate builds each workbook
 * from the service's own template, so its headers always match what the template produced. It
 * fills the rows, optionally edits the sheet, and feeds the saved bytes back to validation. The
 * tests cover template headers and comments, sheet-level refusals, per-row messages, user and
 * group imports that create or update, exports that read back, and the lookup helpers. Many
 * assertions inspect the SQL and parameters the fake database recorded.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;
using ClosedXML.Excel;
using Xunit;

namespace Administration.Data.Tests;

/// <summary>The spreadsheet jobs of ImportExportService through the registration.</summary>
public class ImportExportTests
{
    /// <summary>
    /// Kept as strings because the template and validation entry points take tenant and
    /// organisation ids as text, while export takes Guids.
    /// </summary>
    private static readonly string TenantId = North.Id.ToString();
    private static readonly string OrganisationId = North.OrganisationId.ToString();
    /// <summary>
    /// The id that the group reference G1 resolves to in Database.
    /// </summary>
    private static readonly Guid GroupId = Guid.Parse("0a1b2c3d-0000-4000-8000-000000000006");
    // UserIdentifier, FirstName(English), FirstName(Welsh), LastName(English), LastName(Welsh), Email, OrgReference,
    // MainRole, UserStatusName, ExternalIdentifier, Reference, SendVerification, Badge(English), Badge(Welsh), GroupReference1
    private static readonly string[] GoodRow = ["", "Ann", "", "Lee", "", "ann@north.example", "NORTH", "Student", "Active", "", "", "no", "42", "", ""];

    /// <summary>
    /// Adds two answers on top of North: a full stored user when the user view is queried with the
    /// known email parameter, which turns that row into an update, and the reference-to-id list
    /// that maps G1 to GroupId. Any other SQL falls through to North.Answer.
    /// </summary>
    private static object Database(string sql, Microsoft.Data.SqlClient.SqlParameter[] p) =>
        sql.Contains("[vw_User_Get]") && p.Any(x => "known@north.example".Equals(x.Value)) ? North.UserJson()
        : sql.Contains("SELECT SystemId AS Reference, GroupId") ? $$$"""[{"Reference":"G1","GroupId":"{{{GroupId}}}"}]"""
        : North.Answer(sql, p);

    /// <summary>
    /// Copies GoodRow with one cell replaced, so With(7, "Pilot") changes only MainRole; each
    /// faulty row differs from a passing one in exactly one place.
    /// </summary>
    private static string[] With(int column, string value) => GoodRow.Select((v, i) => i == column ? value : v).ToArray();

    private static async Task<List<ValidationResult<UserRecord>>> Validate(Library library, IEnumerable<string[]> rows, Func<IXLWorksheet, IXLWorksheet> change = null)
    {
        var service = library.Get<IImportExportService>();
        using var workbook = new XLWorkbook(new MemoryStream(await service.GenerateImportTemplate<UserRecord>(TenantId, OrganisationId)));
        var sheet = workbook.Worksheet(1);
        // Row 1 holds the template headers, so data starts at row 2.
        var rowNumber = 2;
        foreach (var row in rows)
        {
            // Empty strings are skipped so those cells stay unset; row indexes are zero-based
            // while worksheet columns are one-based, hence column + 1.
            for (var column = 0; column < row.Length; column++) if (row[column] != "") sheet.Cell(rowNumber, column + 1).Value = row[column];
            rowNumber++;
        }
        // Runs after the rows are written, so a change can rename a header or alter data just
        // before saving.
        change?.Invoke(sheet);
        var stream = new MemoryStream();
        workbook.SaveAs(stream);
        // SaveAs leaves the stream at its end, so it is rewound for validation to read from the
        // start.
        stream.Position = 0;
        return await service.ValidateImportRecordsFromStream<UserRecord>(stream, TenantId, OrganisationId);
    }

    /// <summary>
    /// Keys each used header cell in row 1 by its text; ToDictionary throws on a repeated key, so
    /// any duplicate header fails the test.
    /// </summary>
    private static Dictionary<string, IXLCell> Headers(byte[] workbook) =>
        new XLWorkbook(new MemoryStream(workbook)).Worksheet(1).Row(1).CellsUsed().ToDictionary(c => c.GetString());

    [Fact]
    public async Task Templates_HaveAColumnALanguage_MarkTheMandatoryCells_AndLeaveOutStatusesWhenThereAreNone()
    {
        using var library = new Library(Database);
        // A second library whose status view returns an empty array, so the UserStatusName column
        // should be dropped.
        using var noStatuses = new Library((sql, p) => sql.Contains("vw_UserStatus_Get") ? "[]" : Database(sql, p));

        var users = Headers(await library.Get<IImportExportService>().GenerateImportTemplate<UserRecord>(TenantId, OrganisationId));
        var groups = Headers(await library.Get<IImportExportService>().GenerateImportTemplate<GroupRecord>(TenantId, OrganisationId));
        var withoutStatuses = Headers(await noStatuses.Get<IImportExportService>().GenerateImportTemplate<UserRecord>(TenantId, OrganisationId));

        // Each translated field gets one column per North language, the Badge custom property is
        // named by reference with a language suffix, and group references start at a single column
        // numbered 1.
        Assert.Equal(["UserIdentifier", "FirstName(English)", "FirstName(Welsh)", "LastName(English)", "LastName(Welsh)", "Email", "OrgReference", "MainRole",
            "UserStatusName", "ExternalIdentifier", "Reference", "SendVerification", "Badge(English)", "Badge(Welsh)", "GroupReference1"], users.Keys);
        // Only the default-language column of a mandatory translated field carries a comment; the
        // Welsh column has none.
        Assert.Equal("Mandatory field for default language", users["FirstName(English)"].GetComment().Text);
        Assert.False(users["FirstName(Welsh)"].HasComment);
        Assert.Equal("Mandatory field", users["Email"].GetComment().Text);
        Assert.DoesNotContain("UserStatusName", withoutStatuses.Keys);
        Assert.Equal(["GroupIdentifier", "Name(English)", "Name(Welsh)", "Description(English)", "Description(Welsh)", "StartDate", "EndDate", "OrgReference", "GroupTypeName"], groups.Keys);
        Assert.Equal("Mandatory field", groups["GroupTypeName"].GetComment().Text);
    }

    [Fact]
    public async Task Validation_RefusesSpreadsheetsThatCannotBeRead()
    {
        using var library = new Library(Database);
        // The tenant languages here carry no Default flag, which triggers the default-language
        // refusal.
        using var noDefault = new Library((sql, p) => sql.Contains("[TenantLanguages]") ? """[{"Name":"English"}]""" : Database(sql, p));

        // Renames column 6, the Email header, so the template's Email heading is missing from the
        // sheet.
        var missingHeader = await Validate(library, [GoodRow], sheet => sheet.Cell(1, 6).SetValue("E-mail").Worksheet);
        var noRows = await Validate(library, []);
        // 201 copies of a good row go past the limit that the message states.
        var tooMany = await Validate(library, Enumerable.Repeat(GoodRow, 201));
        // A single short row is enough; the test expects only the language message back.
        var noDefaultLanguage = await Validate(noDefault, [["", "Ann"]]);

        // Each refusal comes back as one result carrying one message, not one result per row.
        Assert.Equal("The Excel spreadsheet is missing the following expected headers: Email", Assert.Single(Assert.Single(missingHeader).Messages).Message);
        Assert.Equal("No records can be found within the spreadsheet.", Assert.Single(Assert.Single(noRows).Messages).Message);
        Assert.Equal("Please limit the amount of users to below 200.", Assert.Single(Assert.Single(tooMany).Messages).Message);
        Assert.Equal("At least one language must be set as default.", Assert.Single(Assert.Single(noDefaultLanguage).Messages).Message);
    }

    [Fact]
    public async Task Validation_GivesEachFaultyRowItsMessage()
    {
        using var library = new Library(Database);
        // Row i of the sheet yields results[i]; a null Type means that row must have no messages
        // at all.
        var expected = new (string[] Row, string Type, string Message)[]
        {
            (GoodRow, null, null),
            (With(5, "ann@@north"), "Error", "Email cannot contain invalid special characters."),
            (With(7, "Pilot"), "Error", "MainRole: The role 'Pilot' does not exist in the organisation."),
            (With(6, "SOUTH"), "Error", "OrgReference: No organisation can be found with this reference."),
            (With(8, "Gone"), "Error", "UserStatus: The user status 'Gone' does not exist."),
            (With(14, "G9"), "Error", "GroupReference: Group with reference G9 doesn't exist."),
            (With(12, "x1"), "Error", "Custom Property: The value 'x1' for custom property 'Badge' does not match the required format."),
            (With(12, ""), "Error", "Custom Property: The custom property 'Badge' is mandatory. Please add a value for your default language."),
            (With(3, ""), "Error", "LastName is required for language: English"),
            (With(5, "known@north.example"), "Information", "Email: A user with this email exists. This will update the existing user."),
            (With(0, "U-404"), "Warning", "UserIdentifier: A user with this identifier doesn't exist. Please update or continue to create a new user"),
            ([.. GoodRow, "", "", "", "", "a note past the last header"], null, null),
        };

        var results = await Validate(library, expected.Select(e => e.Row));

        // GoodRow's references resolve through North: NORTH to the organisation id, Student to the
        // role id and Active to the status id.
        Assert.Empty(results[0].Messages);
        Assert.Equal(North.RoleId, results[0].ImportObject.RoleId);
        Assert.Equal(North.OrganisationId, results[0].ImportObject.OrganisationId);
        Assert.Equal(North.StatusId, results[0].ImportObject.UserStatusId);
        // Faulty rows need only contain their expected message, so any extra messages caused by
        // the same fault are tolerated.
        for (var i = 1; i < expected.Length; i++)
        {
            if (expected[i].Type is null) Assert.Empty(results[i].Messages);
            else Assert.Contains(results[i].Messages, m => m.MessageType == expected[i].Type && m.Message == expected[i].Message);
        }
        // Row 9 carries the known email, so Database returns the stored user and the record picks
        // up its UserId for an update.
        Assert.Equal(North.UserId, results[9].ImportObject.UserId);
        // The identifier from row 10 must reach the one lookup that sends @UserIdentifier, as its
        // userIdentifier parameter.
        Assert.Equal("U-404", library.Database.Value(library.Database.Sent.Single(s => s.Sql.Contains("@UserIdentifier")).Sql, "userIdentifier"));

        // Adds a second mandatory property, Code, with no format rule; GoodRow leaves it empty, so
        // the only message names Code while Badge still passes.
        using var twoMandatory = new Library((sql, p) => sql.Contains("vw_UserCustomProperty_Get")
            ? $$"""[{"CustomPropertyId":"{{North.BadgeId}}","Reference":"Badge","Mandatory":true},{"CustomPropertyId":"{{Guid.NewGuid()}}","Reference":"Code","Mandatory":true}]"""
            : Database(sql, p));
        Assert.Equal("Custom Property: The custom property 'Code' is mandatory. Please add a value for your default language.",
            Assert.Single(Assert.Single(await Validate(twoMandatory, [GoodRow])).Messages).Message);
    }

    [Fact]
    public async Task ImportUsers_CreatesTheNew_UpdatesTheExistingFieldByField_AndReportsTheFailing()
    {
        // sp_UserCreate throws for the record whose first parameter contains "bad@" and otherwise
        // returns North.UserId. The user view always answers with the stored user, which the
        // update is built on.
        using var library = new Library((sql, p) =>
            sql == "sp_UserCreate" && ((string)p[0].Value).Contains("bad@") ? throw new InvalidOperationException("refused")
            : sql == "sp_UserCreate" ? North.UserId
            : sql.Contains("[vw_User_Get]") ? North.UserJson()
            : Database(sql, p));
        // The third record has a UserId, so it is an update; its empty LastName and its unset role
        // and organisation must not overwrite the stored values.
        UserRecord[] records =
        [
            new() { FirstName = new() { ["English"] = "Ann" }, LastName = new() { ["English"] = "Lee" }, Email = "ann@north.example", OrganisationId = North.OrganisationId, RoleId = North.RoleId },
            new() { FirstName = new() { ["English"] = "Bad" }, LastName = new() { ["English"] = "Row" }, Email = "bad@north.example" },
            new() { UserId = North.UserId, FirstName = new() { ["Welsh"] = "Ana" }, LastName = new(), Email = "new@north.example", Reference = "R7" },
        ];

        var result = await library.Get<IImportExportService>().ImportRecords(records.ToList(), TenantId, "token");

        // There is one message per record, in order, and the failing second record does not stop
        // the third from running.
        Assert.Equal(["Success", "Error", "Success"], result.Messages.Select(m => m.MessageType));
        Assert.Equal("Ann Lee successfully imported", result.Messages[0].Message);
        Assert.Equal("Error occurred while creating UserRecord: refused", result.Messages[1].Message);
        // Reads back the user JSON passed to sp_UserUpdate, using the same serializer options the
        // fake uses.
        var updated = System.Text.Json.JsonSerializer.Deserialize<User>((string)library.Database.Value("sp_UserUpdate", "user"), RecordingConnectionProvider.Json);
        // Email and Reference come from the record, while RoleId and OrganisationId, unset on it,
        // keep the stored user's values.
        Assert.Equal(("new@north.example", "R7", North.RoleId, North.OrganisationId), (updated.Email, updated.Reference, updated.RoleId, updated.OrganisationId));
        // Translated names merge by language: the stored English value stays and the Welsh value
        // is added.
        Assert.Equal(new() { ["English"] = "Ann", ["Welsh"] = "Ana" }, updated.FirstName);
        // Only the two successful records count as imported.
        Assert.Equal(2, result.ImportedObjects.Count);
    }

    [Fact]
    public async Task ImportGroups_CreatesTheNewAndUpdatesTheExisting_AndIntegrationOrganisationsFindTheirIds()
    {
        // The stored group that the update record changes: English name Cohort A and description
        // Old.
        var groupJson = $$$"""{"GroupId":"{{{GroupId}}}","OrganisationId":"{{{North.OrganisationId}}}","Name":{"English":"Cohort A"},"Description":{"English":"Old"}}""";
        // North.StatusId serves as the group type's id here, and the final assertion looks for
        // that id in a created group's JSON.
        var groupTypes = $$$"""[{"GroupTypeId":"{{{North.StatusId}}}","Reference":"Group","SystemDefault":true,"Name":{"English":"Group"}}]""";
        // sp_GroupCreate returns GroupId, the group and group-type views return the JSON above,
        // and the organisation-id query answers with North's id so the integration import can
        // resolve NORTH.
        using var library = new Library((sql, p) => sql == "sp_GroupCreate" ? GroupId
            : sql.Contains("vw_Group_Get") ? groupJson
            : sql.Contains("vw_GroupType_Get") ? groupTypes
            : sql.Contains("select [OrganisationId]") ? North.OrganisationId
            : Database(sql, p));
        var service = library.Get<IImportExportService>();

        var result = await service.ImportRecords(new List<GroupRecord>
        {
            new() { Name = new() { ["English"] = "Cohort B" }, OrganisationId = North.OrganisationId, StartDate = "2026-01-01" },
            new() { GroupId = GroupId, Name = new() { ["Welsh"] = "Carfan A" }, Description = new() { ["English"] = "New" }, EndDate = "2026-12-31" },
        }, TenantId, "token");
        // The integration record gives an organisation reference and the group type name Cohort
        // instead of ids. The only group type on offer is Group, marked SystemDefault, and the
        // test expects that type's id in the created JSON.
        var integration = await service.ImportIntegrationOrganisations([new() { OrgReference = "NORTH", GroupTypeName = "Cohort", Name = new() { ["English"] = "Cohort C" } }], TenantId, "token", "English");

        Assert.Equal(["Success", "Success"], result.Messages.Select(m => m.MessageType));
        // Takes the first sp_GroupCreate call, which is the ordinary import of Cohort B.
        var created = (string)library.Database.Sent.First(s => s.Sql == "sp_GroupCreate").Parameters[0].Value;
        Assert.Contains("Cohort B", created);
        Assert.Contains("2026-01-01", created);
        var updated = (string)library.Database.Value("sp_GroupUpdate", "group");
        // The update keeps the stored English name and adds the Welsh one beside it.
        Assert.Contains("\"English\":\"Cohort A\",\"Welsh\":\"Carfan A\"", updated);
        Assert.Contains("\"English\":\"New\"", updated);
        Assert.Contains("2026-12-31", updated);
        Assert.Equal("Success", Assert.Single(integration.Messages).MessageType);
        Assert.Contains($"\"groupTypeId\":\"{North.StatusId}\"", (string)library.Database.Value("sp_GroupCreate", "group"));
    }

    [Fact]
    public async Task Export_WritesUsersAndGroups_ThatReadBack()
    {
        // The user record keys its custom property by id and maps group G1 to the Tutor role; the
        // export must spread these into the Badge(English), GroupReference1 and GroupRole1
        // columns.
        var userRecords = $$$"""[{"UserIdentifier":"U1","FirstName":{"English":"Ann","Welsh":"Ana"},"Email":"ann@north.example","OrgReference":"NORTH","MainRole":"Student","CustomProperties":[{"CustomPropertyId":"{{{North.BadgeId}}}","Value":{"English":"42"}}],"GroupRoleDictionary":{"G1":"Tutor"}}]""";
        var groupRecords = """[{"GroupIdentifier":"G1","Name":{"English":"Cohort A"},"StartDate":"2026-01-01","OrgReference":"NORTH","GroupTypeName":"Group"}]""";
        using var library = new Library((sql, p) => sql.Contains("vw_UserRecord_Get") ? userRecords : sql.Contains("vw_GroupRecord_Get") ? groupRecords : Database(sql, p));
        var service = library.Get<IImportExportService>();

        // Passing true asks for archived users too, and the last assertion checks that it reached
        // the query as includeArchived.
        var users = new XLWorkbook(new MemoryStream(await service.ExportRecords<UserRecord>(North.Id, North.OrganisationId, true))).Worksheet(1);
        var groups = new XLWorkbook(new MemoryStream(await service.ExportRecords<GroupRecord>(North.Id, North.OrganisationId, false))).Worksheet(1);

        // Finds a header's column in row 1 by its text and reads the row 2 cell beneath it, so the
        // checks do not depend on column order.
        string Cell(IXLWorksheet sheet, string header) => sheet.Row(2).Cell(sheet.Row(1).CellsUsed().Single(c => c.GetString() == header).Address.ColumnNumber).GetString();
        Assert.Equal(("UserRecords", "ann@north.example", "Ana", "42", "G1", "Tutor"),
            (users.Name, Cell(users, "Email"), Cell(users, "FirstName(Welsh)"), Cell(users, "Badge(English)"), Cell(users, "GroupReference1"), Cell(users, "GroupRole1")));
        Assert.Equal(("Cohort A", "2026-01-01", "Group"), (Cell(groups, "Name(English)"), Cell(groups, "StartDate"), Cell(groups, "GroupTypeName")));
        Assert.Equal(true, library.Database.Value(library.Database.Sent.Single(s => s.Sql.Contains("vw_UserRecord_Get")).Sql, "includeArchived"));
    }

    [Fact]
    public async Task ImportLookUps_FindGroupsRolesAndStatuses()
    {
        using var library = new Library(Database);
        var service = library.Get<IImportExportService>();

        // G9 has no match in Database's reference list, so only G1 appears in the result, mapped
        // to the Student role id.
        var groupRoles = await service.CreateGroupRoleIdDictionary(new() { ["G1"] = "Student", ["G9"] = "Student" }, OrganisationId);

        Assert.Equal(new Dictionary<Guid, Guid?> { [GroupId] = North.RoleId }, groupRoles);
        Assert.Equal(North.StatusId, await service.GetUserStatusIdByName("Active", OrganisationId));
        // An unknown status name and an organisation id that is not a Guid both yield Guid.Empty
        // rather than an exception.
        Assert.Equal(Guid.Empty, await service.GetUserStatusIdByName("Gone", OrganisationId));
        Assert.Equal(Guid.Empty, await service.GetUserStatusIdByName("Active", "not an id"));
        Assert.Equal("Student", Assert.Single(await service.GetRolesFromReferences(["Student"], OrganisationId)).Reference);
        Assert.Equal(GroupId, (await service.GetGroupsByReferences(["G1"]))["G1"]);
    }
}
