/*
 * Lists the four visibility scopes a role can have.
 */
namespace Administration.Data.Models.Structure;

public enum RoleVisibility
{
    Self,
    Group,
    Organisation,
    External
}
