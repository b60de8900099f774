/*
 * Declares asynchronous lookups of user, organisation and group-type custom properties, each
 * scoped by an organisation id.
 */
using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts;

public interface ICustomPropertyService
{
    public Task<List<UserCustomProperty>> GetUserCustomProperties(Guid orgId);
    public Task<List<CustomProperty>> GetOrganisationCustomProperties(Guid orgId);
    public Task<List<GroupTypeCustomProperty>> GetGroupTypeCustomProperties(Guid orgId);
}
