/*
 * Declares role lookups: all roles or one organisation's roles, in hierarchy and non-hierarchy
 * forms, plus lookup by references or by id.
 */
using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts
{
    public interface IRoleDataService
    {
        Task<List<Role>> GetAllRoles();
        Task<List<Role>> GetRoles(Guid organisationId);
        Task<List<Role>> GetAllRolesNonHierarchy();
        Task<List<Role>> GetRolesNonHierarchy(Guid organisationId);
        /// <summary>
        /// These two take the organisation id as a string, unlike GetRoles.
        /// </summary>
        Task<List<Role>> GetRolesByReferences(List<string> references, string organisationId);
        Task<Role> GetRoleById(Guid roleId, string organisationId);
    }
}
