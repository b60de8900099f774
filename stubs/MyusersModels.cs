/*
 * Stand-in for the maker's synemex.myusers.Models package, which no registry serves: the group and
 * user rows handed to external callers, with the columns the data services select.
 */
namespace synemex.myusers.Models;

public class GroupModel
{
    public Guid GroupId { get; set; }
    public string GroupId1 { get; set; }
    public string GroupName { get; set; }
    public string GroupType { get; set; }
    public DateTimeOffset? StartDate { get; set; }
    public DateTimeOffset? EndDate { get; set; }
    public Guid ParentId { get; set; }
    public string ParentReference { get; set; }
    public string SubgroupType { get; set; }
}

public class UserModel
{
    public Guid UserId { get; set; }
    public string UserId3 { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Email { get; set; }
    public Guid ParentId { get; set; }
    public string ParentReference { get; set; }
}
