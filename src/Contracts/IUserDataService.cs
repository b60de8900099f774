/*
 * Declares user persistence: lookups by id, email, identifier or search fields, single and bulk
 * creation, updates, deletion and sending verification. It also declares paged and single reads
 * for external callers. The external reads take the top-level organisation id as a string and
 * return UserModel rather than User.
 */
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;
using synemex.myusers.Models;

namespace Administration.Data.Contracts;

public interface IUserDataService
{
    Task<User> GetUserById(Guid id);
    Task<User> GetUserByIdNonHierarchy(Guid id);
    Task<User> GetUserByEmail(string email);
    Task<List<UserRecord>> GetUsersForBulkExport(Guid organisationId, bool includeArchived);
    Task<List<User>> GetUsersByIds(List<Guid> userIds);
    Task<List<User>> CreateUserBulk(List<User> users);
    /// <summary>
    /// Both update variants take the user's original organisation id alongside the new data.
    /// </summary>
    Task<User> UpdateUser(Guid id, User user, string tenant, Guid orgininalOrganisationId);
    /// <summary>
    /// The bool chooses whether a verification is sent during creation, and the auth token is
    /// passed through.
    /// </summary>
    Task<User> CreateUser(User user, string authToken, string tenantId, bool sendVerifcation);
    Task<User> CreateUserNoHierarchy(User user, string authToken, string tenantId, bool sendVerifcation);
    Task<User> UpdateUserNonHierarchy(Guid id, User user, string tenantId, Guid originalOrganisationId);
    Task DeleteUser(Guid id, string tenantId, string deleter);
    /// <summary>
    /// Writes the user into a stream supplied by the caller instead of returning it.
    /// </summary>
    Task GetUserByIdToStream(Guid id, Stream stream);
    Task<User> GetUserBySearchProperties(string emailAddress, string uniqueIdentifier, string firstName, string lastName);
    /// <summary>
    /// The result is a nullable Guid, so callers must handle an unmatched identifier.
    /// </summary>
    Task<Guid?> GetUserIdByIdentifier(string userIdentifier);
    Task<bool> EmailExists(string email);
    /// <summary>
    /// The json argument defaults to an empty string.
    /// </summary>
    Task SendVerification(Guid userId, string authToken, string tenantId, string json = "");
    Task<List<UserModel>> GetAllUsers(string topLevelOrgId, int pageNumber, int pageSize);
    Task<UserModel> GetUserByIdForExternal(Guid userId, string topLevelOrgId);
    Task<UserModel> GetUserByUserId3ForExternal(string userId3, string topLevelOrgId);
}
