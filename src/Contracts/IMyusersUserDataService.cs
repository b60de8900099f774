/*
 * Declares create, update and delete calls for groups, organisations and users, each carrying a
 * tenant id. Creator or deleter names are passed wherever those calls take them.
 */
using Administration.Data.Models.Structure;
using synemex.myusers.Models;
using Group = Administration.Data.Models.Structure.Group;

namespace Administration.Data.Contracts
{
    public interface IMyusersUserDataService
    {
        Task CreateGroup(Guid groupId, Guid organisationId, string createdBy, Group model, string tenantId);
        Task UpdateGroup(Guid groupId, Guid organisationId, Group group, string tenantId);
        Task CreateOrganisation(Guid organisationId, Guid parentId, string rootId, string createdBy, Organisation model, string tenantId);
        Task UpdateOrganisation(Guid organisationId, Organisation model, string tenantId);
        /// <summary>
        /// A single delete call covers both organisations and groups, which are identified only by
        /// id.
        /// </summary>
        Task DeleteOrgOrGroup(Guid id, string tenantId);
        Task CreateUser(User user, Guid userId, string organisationId, string userName, string email,
            string tenantId);
        Task UpdateUser(User user, Guid userId, string organisationId, string tenantId);
        Task DeleteUser(Guid userId, string tenantId, string deletedBy);
    }
}
