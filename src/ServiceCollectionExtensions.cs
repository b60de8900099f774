/*
 * The library's start: one registration that creates every class of the data layer and joins
 * them. The caller (the web API, the example) registers what the maker's packages supply:
 * IRequestContext and IApplicationSettingsProvider.
 */
using Administration.Data.Contracts;
using Administration.Data.EFCore;
using Administration.Data.Models.Options;
using Administration.Data.Providers;
using Administration.Data.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System.Text;
using System.Text.Json;

namespace Administration.Data
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the data layer. Options are bound from the configuration sections named
        /// after their classes: DynamicConnectionStringOptions and ConfiguredAppSettings.
        /// </summary>
        public static IServiceCollection AddAdministrationData(this IServiceCollection services, IConfiguration configuration)
        {
            // ExcelDataReader reads the legacy code pages that .NET does not hold by default.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            services.Configure<DynamicConnectionStringOptions>(configuration.GetSection(nameof(DynamicConnectionStringOptions)));
            services.Configure<ConfiguredAppSettings>(configuration.GetSection(nameof(ConfiguredAppSettings)));
            services.AddSingleton(new JsonSerializerOptions(JsonSerializerDefaults.Web));

            services.AddScoped<IDynamicConnectionStringProvider, DynamicConnectionStringProvider>();
            services.AddScoped<IConnectionProvider, RLSConnectionProvider>();
            services.AddScoped<NoHierachyRLSConnectionProvider>();

            services.AddScoped<ITenantDataService, TenantDataService>();
            services.AddScoped<IOrganisationDataService, OrganisationDataService>();
            services.AddScoped<IGroupDataService, GroupDataService>();
            services.AddScoped<IGroupTypeDataService, GroupTypeDataService>();
            services.AddScoped<IRoleDataService, RoleDataService>();
            services.AddScoped<IIntegrationDataService, IntegrationDataService>();
            services.AddScoped<IReportingDataService, ReportingDataService>();
            services.AddScoped<IMyprogressUserDataService, MyprogressUserDataService>();
            services.AddScoped<IMyusersUserDataService, MyusersUserDataService>();
            services.AddScoped<IUserDataService, UserDataService>();
            services.AddScoped<IUserStatusDataService, UserStatusDataService>();
            services.AddScoped<ICustomPropertyService, CustomPropertyService>();
            services.AddScoped<IImportExportService, ImportExportService>();
            services.AddHttpClient<IDataClient, MyprogressClient>();

            services.AddSingleton<RLSInterceptor>();
            services.AddSingleton<MessagesInterceptor>();
            services.AddPooledDbContextFactory<EFCoreODataProvider>((provider, options) => options
                .UseSqlServer(provider.GetRequiredService<IOptions<DynamicConnectionStringOptions>>().Value.DefaultConnectionString)
                .AddInterceptors(provider.GetRequiredService<RLSInterceptor>(), provider.GetRequiredService<MessagesInterceptor>()));
            services.AddScoped<EFCoreODataProviderScopedFactory>();
            services.AddScoped(provider => provider.GetRequiredService<EFCoreODataProviderScopedFactory>().CreateDbContext());

            return services;
        }
    }
}
