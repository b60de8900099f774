/*
 * Declares the bulk import and export pipeline for record types implementing IImportRecord. It
 * builds an import template, validates records read from a stream, imports validated records and
 * exports records to bytes. Helper members resolve roles, groups and user statuses from their
 * identifiers.
 */
using Administration.Data.Models.DTO;

namespace Administration.Data.Contracts;

public interface IImportExportService
{
    Task<byte[]> GenerateImportTemplate<T>(string tenantId, string organisationId) where T : IImportRecord, new();
    Task<List<ValidationResult<T>>> ValidateImportRecordsFromStream<T>(Stream stream, string tenantId, string organisationId) where T : IImportRecord, new();
    Task<ImportReturnResult> ImportRecords<T>(List<T> importObjects, string tenantId, string authToken) where T : IImportRecord;
    Task<byte[]> ExportRecords<T>(Guid tenantId, Guid organisationId, bool includeArchived) where T : IImportRecord, new();
    /// <summary>
    /// Takes group identifiers mapped to role identifiers and returns group ids mapped to role ids,
    /// where a role id may be null.
    /// </summary>
    Task<Dictionary<Guid, Guid?>> CreateGroupRoleIdDictionary(Dictionary<string, string> groupToRoleIdentifiers, string organisationId);
    Task<Guid> GetUserStatusIdByName(string name, string organisationId);
    Task<ImportReturnResult> ImportIntegrationOrganisations(List<GroupRecord> groupIntegrationModels, string tenantId, string authToken,
        string defaultLocalizationKey);
    /// <summary>
    /// Takes a user record together with its validation result.
    /// </summary>
    Task SetExistingUserId<T>(UserRecord userRecord, ValidationResult<T> validationResult) where T : IImportRecord;
    Task<List<Models.Structure.Role>> GetRolesFromReferences(List<string> references, string organisationId);
    Task<Dictionary<string, Guid>> GetGroupsByReferences(List<string> references);
}
