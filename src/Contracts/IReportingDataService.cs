/*
 * Declares user, organisation and group create, update and delete calls for reporting data. Every
 * call is scoped by tenant except ReparentOrganisation.
 */
using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts
{
    public interface IReportingDataService
    {
        Task<User> CreateUser(User user, string tenantId);
        Task DeleteUser(Guid id, string tenantId);
        Task<User> UpdateUser(Guid id, User user, string tenant);
        Task<Organisation> CreateChildOrganisation(Guid parentId, Organisation model, string tenantId);
        /// <summary>
        /// Unlike the other updates, this takes the organisation as a string and returns a Guid.
        /// </summary>
        Task<Guid> UpdateOrganisationAsync(Guid id, string model, string tenantId);
        Task DeleteOrganisationById(Guid id, string tenantId);
        Task ReparentOrganisation(Guid id, Guid parentId);
        Task<Group> UpdateGroup(Guid id, Group group, string tenantId);
        Task<Group> CreateGroup(Group group, string tenantId);
        Task DeleteGroup(Guid id, string tenantId);
    }
}
