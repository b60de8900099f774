/*
 * Stand-in for the maker's Synemex.Tenant.Core.Models package, which no registry serves: one of a
 * tenant's languages, with the fields TenantDataService's language query selects.
 */
namespace Synemex.Tenant.Core.Models;

public class LocalizationModel
{
    public string Name { get; set; }
    public string CountryCode { get; set; }
    public string LanguageCode { get; set; }
    public bool Default { get; set; }
    public int TextDirection { get; set; }
}
