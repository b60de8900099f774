// Writes the user import template for the configured organisation and, given a filled spreadsheet,
// validates it and prints each row's messages. Needs a SQL Server holding the administration
// database at the connection strings in appsettings.json.
using Administration.Data;
using Administration.Data.Contracts;
using Administration.Data.Models.DTO;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Synemex.Security.B2C.Contracts;
using Synemex.Security.Core;

var configuration = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json").Build();
var tenantId = configuration["Example:TenantId"];
var organisationId = configuration["Example:OrganisationId"];

var services = new ServiceCollection().AddLogging().AddAdministrationData(configuration);
services.AddSingleton<IRequestContext>(new RequestContext { TenantId = tenantId, OrganisationHierarchy = configuration["Example:OrganisationHierarchy"] });
services.AddSingleton<IApplicationSettingsProvider>(new ConfigurationApplicationSettingsProvider(configuration));
using var provider = services.BuildServiceProvider();
using var scope = provider.CreateScope();
var importExport = scope.ServiceProvider.GetRequiredService<IImportExportService>();

var template = await importExport.GenerateImportTemplate<UserRecord>(tenantId, organisationId);
await File.WriteAllBytesAsync("UserImportTemplate.xlsx", template);
Console.WriteLine("Wrote UserImportTemplate.xlsx");

if (args.Length > 0)
{
    await using var spreadsheet = File.OpenRead(args[0]);
    var results = await importExport.ValidateImportRecordsFromStream<UserRecord>(spreadsheet, tenantId, organisationId);
    for (var row = 0; row < results.Count; row++)
    {
        foreach (var message in results[row].Messages)
        {
            Console.WriteLine($"row {row + 1}: {message.MessageType}: {message.Message}");
        }
    }
}
