/*
 * Role permissions are bit flags that can be combined.
 */
namespace Administration.Data.Models.Structure;

[Flags]
public enum RolePermission
{
    None = 0,
    Administration = 1,
    Student = 2,
    EpadViewAsSelf = 4,
    EpadViewAsOther = 8,
    SelfReports = 16,
    GroupReports = 32,
    /// <summary>
    /// Each value is a distinct power of two, so Administration | GroupReports equals 33.
    /// </summary>
    OrganisationReports = 64
}
