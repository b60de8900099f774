/*
 * Declares tenant lifecycle operations: create, read, update and delete, export to and import from
 * a stream, and read a tenant's functional permissions and languages.
 */
using Administration.Data.Models.Structure;
using Synemex.Security.Core;
using Synemex.Tenant.Core.Models;

namespace Administration.Data.Contracts
{
    public interface ITenantDataService
    {
        /// <summary>
        /// Async and sync forms of tenant creation both return the new tenant's Guid and take an
        /// optional description.
        /// </summary>
        Task<Guid> CreateTenantAsync(string name, string? description = null);
        Guid CreateTenant(string name, string? description = null);
        Task<List<Tenant>> GetTenants();
        Task<Tenant> GetTenant(Guid tenantId);
        Task<Tenant> GetTenantNonHierarchy(Guid tenantId);
        Task<Tenant> UpdateTenant(Guid tenantId, Tenant tenant);
        Task DeleteTenant(Guid tenantId);
        Task DeleteTenantAndAllData(Guid tenantId);
        Task<Stream> ExportTenant(Guid tenantId);
        Task ImportTenant(Guid tenantId, Stream tenant);
        Task<FunctionalAreaPermissions> GetTenantFunctions(Guid tenantId);
        Task<List<LocalizationModel>> GetTenantLanguages(Guid tenantId);
        /// <summary>
        /// Takes the full list of localizations and returns a list of the same model.
        /// </summary>
        Task<List<LocalizationModel>> UpdateTenantLanguages(Guid tenantId, List<LocalizationModel> localizations);
    }
}
