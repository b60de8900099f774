/*
 * Wires the data library's real registration for tests and resolves everything from one scope that
 * lives as long as the Library. Fakes are registered after AddAdministrationData, so they win when
 * a single service is resolved. The replace callback runs last, which lets a test override even
 * those fakes. North supplies the fixture data that most fake database answers are built from.
 */
using Administration.Data.Contracts;
using Administration.Data.Providers;
using Administration.Data.Services;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Testing;
using Synemex.Security.B2C.Contracts;
using Synemex.Security.Core;

namespace Administration.Data.Tests;

/// <summary>
/// The library as AddAdministrationData joins it, with only the seams replaced: the database
/// answers at IConnectionProvider (and NoHierachyRLSConnectionProvider) through Database, the
/// MyProgress API at its HttpMessageHandler into Requests, and the log lines go to Logs. The
/// copy databases (MyProgress, MyUsers, reporting) are left unconfigured, so their copies fail.
/// </summary>
public sealed class Library : IDisposable
{
    /// <summary>
    /// Both connection registrations return this one recorder, so every query a test triggers lands
    /// in the same Sent log.
    /// </summary>
    public RecordingConnectionProvider Database { get; } = new();
    public List<(HttpRequestMessage Request, string Body)> Requests { get; } = new();
    public FakeLogCollector Logs => _root.GetFakeLogCollector();
    private readonly ServiceProvider _root;
    /// <summary>
    /// The single scope that Get resolves from, so scoped services are shared for the Library's
    /// whole lifetime.
    /// </summary>
    private readonly IServiceScope _scope;

    public Library(Func<string, SqlParameter[], object> answer = null, Action<IServiceCollection> replace = null)
    {
        // A null answer keeps the recorder's own default.
        Database.Answer = answer ?? Database.Answer;
        var configuration = new ConfigurationBuilder().Build();
        var services = new ServiceCollection().AddFakeLogging().AddAdministrationData(configuration);
        services.AddSingleton<IRequestContext>(new RequestContext());
        services.AddSingleton<IApplicationSettingsProvider>(new ConfigurationApplicationSettingsProvider(configuration));
        services.AddScoped<IConnectionProvider>(_ => Database);
        services.AddScoped<NoHierachyRLSConnectionProvider>(_ => Database);
        // Each scope gets its own context, built with SQL Server options that name no database.
        services.AddScoped(_ => new EFCoreODataProvider(new DbContextOptionsBuilder<EFCoreODataProvider>().UseSqlServer("Server=localhost").Options));
        services.AddHttpClient<IDataClient, MyprogressClient>().ConfigurePrimaryHttpMessageHandler(() => new Api(Requests));
        replace?.Invoke(services);
        // ValidateOnBuild makes construction fail if any registration cannot be satisfied, and
        // ValidateScopes rejects scoped services resolved from the root, so wiring faults surface
        // in every test.
        _root = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true });
        _scope = _root.CreateScope();
    }

    public T Get<T>() => _scope.ServiceProvider.GetRequiredService<T>();

    public void Dispose()
    {
        // The scope is disposed before the root, so scoped services go before the singletons they
        // may depend on.
        _scope.Dispose();
        _root.Dispose();
    }

    /// <summary>
    /// Records each outgoing request, with its body read at send time, and always answers 200 with
    /// an empty JSON object.
    /// </summary>
    private sealed class Api(List<(HttpRequestMessage, string)> requests) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            requests.Add((request, request.Content == null ? null : await request.Content.ReadAsStringAsync(cancellationToken)));
            return new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent("{}") };
        }
    }
}

/// <summary>
/// One tenant's administration database as FOR JSON answers: two languages (English the default),
/// one organisation NORTH, the Student role, the Active status and a mandatory Badge property.
/// </summary>
public static class North
{
    /// <summary>
    /// Fixed ids let the JSON answers and the test assertions refer to the same values.
    /// </summary>
    public static readonly Guid Id = Guid.Parse("6f1c1b8e-0d0a-4e44-9a4e-111111111111");
    public static readonly Guid OrganisationId = Guid.Parse("0a1b2c3d-0000-4000-8000-000000000001");
    public static readonly Guid RoleId = Guid.Parse("0a1b2c3d-0000-4000-8000-000000000002");
    public static readonly Guid StatusId = Guid.Parse("0a1b2c3d-0000-4000-8000-000000000003");
    public static readonly Guid BadgeId = Guid.Parse("0a1b2c3d-0000-4000-8000-000000000004");
    public static readonly Guid UserId = Guid.Parse("0a1b2c3d-0000-4000-8000-000000000005");

    /// <summary>
    /// The email can vary so that a test can return the stored user under a different address.
    /// </summary>
    public static string UserJson(string email = "ann@north.example") =>
        $$$"""{"UserId":"{{{UserId}}}","OrganisationId":"{{{OrganisationId}}}","RoleId":"{{{RoleId}}}","Email":"{{{email}}}","FirstName":{"English":"Ann"},"LastName":{"English":"Lee"}}""";

    /// <summary>
    /// Picks an answer by the first fragment the SQL text contains, checked in order, and ignores
    /// the parameters; SQL that matches no fragment gets null.
    /// </summary>
    public static object Answer(string sql, object _) =>
        sql.Contains("[TenantLanguages]") ? """[{"Name":"English","CountryCode":"GB","LanguageCode":"en","Default":true},{"Name":"Welsh","CountryCode":"GB","LanguageCode":"cy","Default":false}]"""
        : sql.Contains("FROM [dbo].[Tenants]") ? $$"""{"TenantId":"{{Id}}","TenantName":"North","PrimaryUrl":"https://north.example"}"""
        : sql.Contains("vw_UserStatus_Get") ? $$"""[{"UserStatusId":"{{StatusId}}","Name":{"English":"Active"},"Colour":"#8bc34a"}]"""
        : sql.Contains("vw_UserCustomProperty_Get") ? $$"""[{"CustomPropertyId":"{{BadgeId}}","Reference":"Badge","Mandatory":true,"ValidationRegex":"^[0-9]+$"}]"""
        : sql.Contains("vw_Role_Get") ? $$$"""[{"RoleId":"{{{RoleId}}}","Reference":"Student","Name":{"English":"Student"}}]"""
        : sql.Contains("SELECT SystemId AS Reference, OrganisationId") ? $$"""[{"Reference":"NORTH","OrganisationId":"{{OrganisationId}}"}]"""
        : sql.Contains("vw_Organisation_Get") ? $$$"""{"OrganisationId":"{{{OrganisationId}}}","Reference":"NORTH","Name":{"English":"North"}}"""
        : null;
}
