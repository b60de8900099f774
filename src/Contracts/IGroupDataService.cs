/*
 * Declares group persistence: creating, updating, reading and deleting groups, looking them up by
 * id, name, reference or tenant, and managing group membership. Hierarchy and NonHierarchy
 * variants of create and update sit side by side. Several members take the tenant or top-level
 * organisation id as a string while others take a Guid, so callers must convert to the form each
 * member expects.
 */
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;
using synemex.myusers.Models;

namespace Administration.Data.Contracts;

public interface IGroupDataService
{
    Task<Group> UpdateGroup(Guid id, Group group, string tenantId);
    Task<Group> CreateGroup(Group group, string tenantId, string userId);
    Task<Group> GetGroupById(Guid id);
    Task<Group> GetGroupByName(string groupName);
    Task<List<Group>> GetGroupsByTenantId(Guid tenantId);
    /// <summary>
    /// Takes the tenant id as a string plus a page number and page size, and returns GroupModel
    /// items rather than Group entities.
    /// </summary>
    Task<List<GroupModel>> GetGroupsByTenantIdPaginated(string tenantId, int pageNumber, int pageSize);
    Task<List<UserInGroup>> GetUsersGroups(string userId, string tenantId);
    Task DeleteGroup(Guid id, string tenantId);
    Task<bool> ReferenceExists(string reference);
    /// <summary>
    /// The result is a nullable Guid, so callers must handle a null id.
    /// </summary>
    Task<Guid?> GetGroupIdByReferenceAsync(string systemId);
    Task<GroupModel> GetGroupByReferenceInHierarchyAsync(string systemId, string topLevelOrgId);
    /// <summary>
    /// Maps references to group ids, so a batch of references can be resolved in one call.
    /// </summary>
    Task<Dictionary<string, Guid>> GetGroupsByReferencesAsync(List<string> references);
    Task<List<Group>> GetGroupByTypeAndOrganisation(Guid organisationId, Guid groupTypeId);
    Task<Group> UpdateGroupNonHierarchy(Guid id, Group group, string tenantId);
    Task<Group> CreateGroupNonHierarchy(Group group, string tenantId, string creatorId);
    Task<List<Guid>> GetGroupIdsForUserId(Guid userId, Guid roleId);
    Task<List<Guid>> GetUserIdsByGroupMembership(Guid userId, Guid roleId);
    Task<List<GroupRecord>> GetGroupsForBulkExport(Guid organisationId, bool includeArchived);
    Task<List<UserInGroup>> GetUsersInGroupsByReferencesAsync(List<string> groupReferences, string topLevelOrgId);
    Task<List<UserInGroup>> GetUsersInTenantAsync(string tenantId);
    /// <summary>
    /// These three removal and deletion calls identify the group by reference within a top-level
    /// organisation and return an int.
    /// </summary>
    Task<int> RemoveAllUsersFromGroup(string reference, string topLevelOrgId);
    Task<int> RemoveUserFromGroupByUserId3(string reference, string userId3, string topLevelOrgId);
    Task<int> DeleteGroupByIdentifier(string reference, string topLevelOrgId);
}
