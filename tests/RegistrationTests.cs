/*
 * Builds a Library and resolves each listed service through its generic Get. It then opens the
 * listing DbContext to check that both interceptors are configured. Finally it builds a second
 * Library with the last IConnectionProvider registration removed, to show that the registration
 * beneath it provides RLSConnectionProvider.
 */
using Administration.Data.Contracts;
using Administration.Data.EFCore;
using Administration.Data.Providers;
using Administration.Data.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Xunit;

namespace Administration.Data.Tests;

public class RegistrationTests
{
    [Fact]
    public void Registration_CreatesEveryServiceAndPutsBothInterceptorsOnTheListingContext()
    {
        using var library = new Library();
        Type[] services =
        [
            typeof(IGroupDataService), typeof(IOrganisationDataService), typeof(ITenantDataService), typeof(IRoleDataService),
            typeof(IGroupTypeDataService), typeof(IIntegrationDataService), typeof(IReportingDataService),
            typeof(IMyprogressUserDataService), typeof(IMyusersUserDataService), typeof(IImportExportService),
            typeof(IUserDataService), typeof(IUserStatusDataService), typeof(ICustomPropertyService), typeof(IDataClient),
            typeof(IDynamicConnectionStringProvider), typeof(EFCoreODataProviderScopedFactory),
        ];

        // Get is generic, so each Type is bound through MakeGenericMethod. A null result fails
        // NotNull, and a throwing registration surfaces as a TargetInvocationException.
        Assert.All(services, type => Assert.NotNull(typeof(Library).GetMethod("Get")!.MakeGenericMethod(type).Invoke(library, null)));
        using var context = library.Get<IDbContextFactory<EFCoreODataProvider>>().CreateDbContext();
        // The interceptors registered for the context live in its CoreOptionsExtension, found
        // through the context's IDbContextOptions.
        var interceptors = context.GetService<IDbContextOptions>().FindExtension<CoreOptionsExtension>()!.Interceptors!;
        Assert.Contains(interceptors, i => i is RLSInterceptor);
        Assert.Contains(interceptors, i => i is MessagesInterceptor);
        // The dependency injection container resolves the last registration for a service type.
        // Removing the last one therefore exposes the earlier registration.
        using var unreplaced = new Library(replace: s => s.Remove(s.Last(d => d.ServiceType == typeof(IConnectionProvider))));
        Assert.IsType<RLSConnectionProvider>(unreplaced.Get<IConnectionProvider>());
    }
}
