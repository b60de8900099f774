/*
 * Declares create, update and delete calls for groups, organisations and users, each taking a
 * tenant id, plus two yes-or-no checks on a user's assessor status.
 */
using Administration.Data.Models.Structure;
using Group = Administration.Data.Models.Structure.Group;

namespace Administration.Data.Contracts
{
    public interface IMyprogressUserDataService
    {
        Task CreateGroup(Guid groupId, Guid organisationId, Group group, string tenantId);
        Task UpdateGroup(Guid groupId, Guid organisationId, Group group, string tenantId);
        Task CreateOrganisation(Guid organisationId, Guid parentId, Organisation model, string tenantId);
        Task UpdateOrganisation(Guid organisationId, Organisation model, string tenantId);
        /// <summary>
        /// Receives the user object and, as separate arguments, its ids, organisation, name, email,
        /// tenant and role name.
        /// </summary>
        Task CreateUser(User user, Guid userId, string userId2, Guid organisationId, string userName, string email,
            string tenantId, string roleName);
        Task DeleteOrganisationGroup(Guid id, string tenantId);
        Task DeleteUser(Guid id, string tenantId);
        /// <summary>
        /// Receives both the target organisationId and the originalOrganisationId, so the two can
        /// be compared.
        /// </summary>
        Task UpdateUser(User user, Guid id, Guid organisationId, string tenantId, Guid originalOrganisationId);
        Task<bool> IsNominatedAssessor(Guid userId, string tenantId);
        Task<bool> IsAssessor(Guid userId, string tenantId);
    }
}
