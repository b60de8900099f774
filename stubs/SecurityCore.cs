/*
 * Stand-in for the maker's Synemex.Security.Core package, which no registry serves: the request
 * context that the row-level security code reads, with a plain settable implementation, and the
 * tenant's functional area permissions (no member of it is called here).
 */
namespace Synemex.Security.Core;

public interface IRequestContext
{
    string TenantId { get; }
    string OrganisationHierarchy { get; }
}

public class RequestContext : IRequestContext
{
    public string TenantId { get; set; }
    public string OrganisationHierarchy { get; set; }
}

public class FunctionalAreaPermissions
{
}
