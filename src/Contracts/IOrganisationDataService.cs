/*
 * Declares organisation persistence: listing organisations, looking them up by id, reference,
 * user, name or description, creating child organisations, updating, deleting and reparenting
 * them. GetOrganisationById and UpdateOrganisation are synchronous alongside their async
 * counterparts.
 */
using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts
{
    public interface IOrganisationDataService
    {
        Task<List<Organisation>> GetOrganisations();
        Task<Organisation> GetOrganisationByIdAsync(Guid id);
        Task<Organisation> GetOrganisationByIdAsyncNonHierarchy(Guid id);
        Task<Organisation> GetOrganisationByReferenceAsync(string reference);
        /// <summary>
        /// The result is a nullable Guid, so an unknown reference can yield null.
        /// </summary>
        Task<Guid?> GetOrganisationIdByReferenceAsync(string systemId);
        /// <summary>
        /// Maps references to organisation ids so a batch can be resolved in one call.
        /// </summary>
        Task<Dictionary<string, Guid>> GetOrganisationsByReferencesAsync(List<string> references);
        Organisation GetOrganisationById(Guid id);
        /// <summary>
        /// The result is declared nullable, so callers must handle a user with no organisation.
        /// </summary>
        Task<Organisation?> GetOrganisationByUserId(Guid userId);
        Task<Guid> GetOrganisationIdByUserId(Guid userId);
        Task<bool> OrganisationExists(Guid id);
        Task<Organisation> CreateChildOrganisation(Guid parentId, Organisation model, string tenantId, string userId);
        Task<Organisation> UpdateOrganisationAsync(Guid id, Organisation model, string tenantId);
        Organisation UpdateOrganisation(Guid id, Organisation model);
        Task DeleteOrganisationById(Guid id, string tenantId);
        Task<bool> ReferenceExists(string reference);
        Task<bool> ReparentOrganisation(Guid id, Guid parentId);
        Task<Organisation> GetOrganisationByNameAndTenant(string name, string tenantId);
        Task<Organisation> GetOrganisationByDescriptionAndTenant(string description, string tenantId);
    }
}
