/*
 * Reads, checks, imports and exports user and group records as Excel workbooks, and builds blank
 * import templates. An uploaded sheet goes through ValidateImportRecordsFromStream.
 * GetExcelWorksheet turns its first row into column names, ValidateHeaders compares them with the
 * columns expected for the record type, and ProcessDataRow fills one record per row by reflection.
 * ValidateImportRecords then resolves references into ids on those records: OrganisationId,
 * RoleId, GroupRoleIdDictionary, UserStatusId, GroupTypeId, UserId and GroupId. ImportRecords uses
 * those ids to decide between updating and creating, so validation must run before import. Export,
 * template and header checks share one naming rule: "Property(language)" for translated values,
 * "Reference(language)" for custom properties and numbered GroupReferenceN columns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Threading.Tasks;
using Administration.Data.Contracts;
using Administration.Data.Models;
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;
using Administration.Data.Services;
using ClosedXML.Excel;
using ExcelDataReader;
using System.Data;
using Administration.Data.Utility;
using Synemex.Tenant.Core.Models;
using User = Administration.Data.Models.Structure.User;
using Group = Administration.Data.Models.Structure.Group;
using Microsoft.Extensions.Logging;
using System.Threading;


namespace Administration.Data.Services
{
    /// <summary>
    /// Service behind IImportExportService. Its fields are set once in the constructor, and every
    /// method keeps its working data in locals, so calls share no mutable state through the
    /// instance.
    /// </summary>
    public class ImportExportService : IImportExportService
    {
        private readonly IConnectionProvider _connectionProvider;
        private readonly IOrganisationDataService _organisationDataService;
        private readonly IGroupTypeDataService _groupTypeDataService;
        private readonly IUserDataService _userDataService;
        private readonly IGroupDataService _groupDataService;
        private readonly IRoleDataService _roleDataService;
        private readonly IUserStatusDataService _userStatusDataService;
        private readonly ICustomPropertyService _customPropertyService;
        private readonly JsonSerializerOptions _jsonSerializerOptions;
        private readonly Microsoft.Extensions.Logging.ILogger _logger;
        private readonly ITenantDataService _tenantDataService;
        private readonly EFCoreODataProvider _dbContext;
        /// <summary>
        /// Key stored in a user's GroupRoleDictionary when a GroupReferenceN cell is empty.
        /// Validation uses it to report a role that has no group, and skips the "group doesn't
        /// exist" error for it. Because dictionary keys are unique, several empty group cells in
        /// one row collapse into one entry under this key.
        /// </summary>
        private const string missingGroupReferenceKey = "__MISSING__";

        /// <summary>
        /// Only stores the injected services and does no work, so construction cannot fail on
        /// lookups.
        /// </summary>
        public ImportExportService(
            IConnectionProvider connectionProvider,
            JsonSerializerOptions jsonSerializerOptions,
            IOrganisationDataService organisationDataService,
            IGroupTypeDataService groupTypeDataService,
            IGroupDataService groupDataService,
            IUserDataService userDataService,
            IRoleDataService roleDataService,
            ITenantDataService tenantDataService,
            IUserStatusDataService userStatusDataService,
            ICustomPropertyService customPropertyService,
            EFCoreODataProvider dbContext,
            Microsoft.Extensions.Logging.ILogger<ImportExportService> log)
        {
            _connectionProvider = connectionProvider;
            _jsonSerializerOptions = jsonSerializerOptions;
            _organisationDataService = organisationDataService;
            _groupTypeDataService = groupTypeDataService;
            _groupDataService = groupDataService;
            _userDataService = userDataService;
            _userStatusDataService = userStatusDataService;
            _roleDataService = roleDataService;
            _tenantDataService = tenantDataService;
            _customPropertyService = customPropertyService;
            _dbContext = dbContext;
            _logger = log;
        }

        /// <summary>
        /// Returns one of two shapes. It is either a single result with a default ImportObject that
        /// carries a sheet-level error, or one result per spreadsheet row in row order. tenantId
        /// must be a Guid string, because Guid.Parse throws on anything else. When organisationId
        /// is null, no custom property columns are expected and no user statuses can match.
        /// </summary>
        public async Task<List<ValidationResult<T>>> ValidateImportRecordsFromStream<T>(Stream stream, string tenantId, string organisationId) where T : IImportRecord, new()
        {
            var validationResults = new List<ValidationResult<T>>();
            var worksheet = GetExcelWorksheet(stream);
            // The count excludes the header row, because GetExcelWorksheet has already removed it.
            var rowCount = worksheet.Rows.Count;
            var records = new List<T>();
            var properties = typeof(T).GetProperties();
            var languages = await _tenantDataService.GetTenantLanguages(Guid.Parse(tenantId));
            var organisation = new Organisation();
            var customProperties = new List<UserCustomProperty>();
            var userStatuses = new List<UserStatus>();

            // Without an organisation, customProperties and userStatuses stay empty lists rather
            // than null, so the later loops run zero times instead of failing.
            if (organisationId is not null)
            {
                organisation = await _organisationDataService.GetOrganisationByIdAsync(Guid.Parse(organisationId));
                var userCustomProperties = await _customPropertyService.GetUserCustomProperties(Guid.Parse(organisationId));
                customProperties = userCustomProperties ?? new List<UserCustomProperty>();
                userStatuses = await _userStatusDataService.GetUserStatuses(Guid.Parse(organisationId));
            }

            // These names come from the sheet's first row; a blank header cell is named ColumnN by
            // its zero-based position.
            var actualHeaders = worksheet.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
            // Headers are checked before any row is read, so a sheet missing a required column
            // returns just that one error and no per-row results.
            if (!ValidateHeaders(properties, languages, customProperties, actualHeaders, userStatuses, validationResults)) return validationResults;

            for (var i = 0; i < rowCount; i++)
            {
                var dataRow = worksheet.Rows[i];
                var record = new T();

                // Reflection copies cell text into the record's properties; columns that don't
                // match a property name are ignored here.
                ProcessDataRow(record, dataRow, properties, languages, customProperties);

                // Group columns don't map to a property and their number varies, so they are read
                // separately and replace the record's GroupRoleDictionary.
                if (record is UserRecord userRecord)
                {
                    HandleUserRecordGroups(userRecord, dataRow, actualHeaders);
                }
                
                records.Add(record);
            }

            // A sheet holding only a header row ends up here, with an error result whose
            // ImportObject is default.
            if (records.Count == 0)
            {
                validationResults.Add(new ValidationResult<T>
                {
                    ImportObject = default,
                    Messages = new List<ValidationMessage>
                {
                    new() { MessageType = "Error", Message = "No records can be found within the spreadsheet." }
                }
                });
                return validationResults;
            }

            // The limit is checked after mapping but before any database lookup, so 200 rows pass
            // and 201 rows are rejected without validating any of them.
            if (records.Count > 200)
            {
                validationResults.Add(new ValidationResult<T>
                {
                    ImportObject = default,
                    Messages = new List<ValidationMessage>
                {
                    new() { MessageType = "Error", Message = "Please limit the amount of users to below 200." }
                }
                });
                return validationResults;
            }

            // Per-record results are appended in the same order as the rows, because
            // ValidateImportRecords collects them with Task.WhenAll.
            validationResults.AddRange(await ValidateImportRecords(records, languages, customProperties, userStatuses));
            return validationResults;
        }

        /// <summary>
        /// Imports the objects one at a time, each inside its own try block, so a failing record
        /// adds an Error message and the loop moves on to the next one. Every object yields at
        /// least one message, and only successful ones are added to ImportedObjects. The objects
        /// are expected to have passed validation first, because ImportObject relies on the ids
        /// that validation resolved.
        /// </summary>
        public async Task<ImportReturnResult> ImportRecords<T>(List<T> importObjects, string tenantId, string authToken) where T : IImportRecord
        {
            var importResult = new ImportReturnResult();

            foreach (var importObject in importObjects)
            {
                try
                {
                    // Returns the updated or created entity. It returns null when an id was
                    // supplied but no matching entity was found, or when the record is neither a
                    // user nor a group.
                    var importedObject = await ImportObject(importObject, tenantId, authToken);

                    // The tenant's default language picks which translation of the name appears in
                    // the message; it is fetched again for every object.
                    var defaultLanguage = (await _tenantDataService.GetTenantLanguages(Guid.Parse(tenantId))).Where(x => x.Default).FirstOrDefault();

                    // Pattern matching binds only when the value is a non-null User, so failed
                    // imports fall through to the null check below.
                    if (importedObject is User user)
                    {
                        if (importedObject is not null)
                        {
                            var msg = new ImportReturnMessage { MessageType = "Success", Message = user.FirstName[defaultLanguage.Name] + " " + user.LastName[defaultLanguage.Name] + " successfully imported" };
                            importResult.ImportedObjects.Add(importedObject);
                            importResult.Messages.Add(msg);
                        }
                        else
                        {
                            var msg = new ImportReturnMessage { MessageType = "Error", Message = "Failed to create " + user.FirstName[defaultLanguage.Name] + " " + user.LastName[defaultLanguage.Name] };
                            importResult.Messages.Add(msg);
                        }
                    }

                    if (importedObject is Group group)
                    {
                        if (importedObject is not null)
                        {
                            var msg = new ImportReturnMessage { MessageType = "Success", Message = group.Name[defaultLanguage.Name] + " successfully imported" };
                            importResult.ImportedObjects.Add(importedObject);
                            importResult.Messages.Add(msg);
                        }
                        else
                        {
                            var msg = new ImportReturnMessage { MessageType = "Error", Message = "Failed to create " + group.Name[defaultLanguage.Name] };
                            importResult.Messages.Add(msg);
                        }
                    }

                    // A null result gets a generic message built from the record type name, for
                    // example "Failed to create UserRecord".
                    if (importedObject is null)
                    {
                        importResult.Messages.Add(new ImportReturnMessage { MessageType = "Error", Message = "Failed to create " + typeof(T).Name });
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from lookup, parsing or the data services becomes a message
                    // that includes ex.Message, and no partial object is added.
                    var msg = new ImportReturnMessage
                    {
                        MessageType = "Error",
                        Message = "Error occurred while creating " + typeof(T).Name + ": " + ex.Message
                    };
                    importResult.Messages.Add(msg);
                }
            }

            return importResult;

        }

        /// <summary>
        /// Writes every user or group of an organisation to a single-sheet workbook and returns the
        /// file bytes. The header row uses the same column names that import expects, so an export
        /// can be edited and uploaded again. Only UserRecord and GroupRecord are supported.
        /// </summary>
        public async Task<byte[]> ExportRecords<T>(Guid tenantId, Guid organisationId, bool includeArchived) where T : IImportRecord, new()
        {
            var organisation = await _organisationDataService.GetOrganisationByIdAsync(organisationId);
            var customProperties = await _customPropertyService.GetUserCustomProperties(organisationId);
            // A null result from the custom property service is normalised to an empty list, so
            // the loops below can always enumerate it.
            customProperties = customProperties ?? new List<UserCustomProperty>();

            IEnumerable<T> records;

            if (typeof(T) == typeof(UserRecord))
            {
                var users = await _userDataService.GetUsersForBulkExport(organisationId, includeArchived);
                // The cast through object requires the data service to return instances of T. The
                // Select is lazy, so the cast runs each time records is enumerated, and the header
                // and row passes both enumerate it.
                records = users.Select(user => (T)(object)user);
            }
            else if (typeof(T) == typeof(GroupRecord))
            {
                var groups = await _groupDataService.GetGroupsForBulkExport(organisationId, includeArchived);
                records = groups.Select(group => (T)(object)group);
            }
            else
            {
                // Any other record type is rejected before any workbook is created.
                throw new NotSupportedException("Export for " + typeof(T).Name + " is not supported.");
            }

            var languages = await _tenantDataService.GetTenantLanguages(tenantId);

            using var workbook = new XLWorkbook();
            // The sheet is named after the type plus "s", for example "UserRecords".
            var worksheet = workbook.Worksheets.Add(typeof(T).Name + "s");

            PropertyInfo[] properties = typeof(T).GetProperties();
            int columnIndex = 1;

            // The header pass skips ExcelIgnore properties, except GroupRoleDictionary, which
            // export writes out as pairs of group columns.
            foreach (var property in properties)
            {
                if (property.GetCustomAttribute<ExcelIgnoreAttribute>() != null && property.Name != "GroupRoleDictionary")
                {
                    continue;
                }
                // One column per tenant language; with languages en and fr, FirstName becomes
                // FirstName(en) and FirstName(fr).
                if (property.PropertyType == typeof(TranslatedProperty))
                {
                    foreach (var language in languages)
                    {
                        worksheet.Cell(1, columnIndex).Value = $"{property.Name}({language.Name})";
                        columnIndex++;
                    }
                }
                else if (property.PropertyType == typeof(List<UserCustomPropertyValue>))
                {
                    // Custom property columns follow the organisation's definitions, not the
                    // values on each record, so every row has the same set of columns.
                    if (customProperties is not null && customProperties.Count > 0)
                    {
                        foreach (var customProperty in customProperties)
                        {
                            foreach (var language in languages)
                            {
                                worksheet.Cell(1, columnIndex).Value = $"{customProperty.Reference}({language.Name})";
                                columnIndex++;
                            }
                        }
                    }
                }
                else if (property.Name == "GroupRoleDictionary")
                {
                    // The number of group column pairs is the largest dictionary among all
                    // records. If one user is in 3 groups, the header gets GroupReference1,
                    // GroupRole1 through GroupReference3, GroupRole3, which is six columns.
                    var groupRoleDictionaries = records.Select(record => property.GetValue(record) as Dictionary<string, string>).Where(dict => dict != null);
                    if (groupRoleDictionaries.Any())
                    {
                        var maxDictSize = groupRoleDictionaries.Select(dict => dict.Count).DefaultIfEmpty(0).Max();
                        for (int i = 1; i <= maxDictSize; i++)
                        {
                            worksheet.Cell(1, columnIndex).Value = $"GroupReference{i}";
                            columnIndex++;
                            worksheet.Cell(1, columnIndex).Value = $"GroupRole{i}";
                            columnIndex++;
                        }
                    }
                }
                else
                {
                    // Every other property is written under its plain name, which is the column
                    // name HandleStandardProperty looks up on import.
                    worksheet.Cell(1, columnIndex).Value = property.Name;
                    columnIndex++;
                }
            }

            // Data starts on row 2, below the header row, and columns restart at 1 for each
            // record.
            var rowIndex = 2;
            foreach (var record in records)
            {
                columnIndex = 1;
                foreach (var property in properties)
                {
                    if (property.GetCustomAttribute<ExcelIgnoreAttribute>() != null && property.Name != "GroupRoleDictionary")
                    {
                        continue;
                    }

                    var value = property.GetValue(record);

                    if (property.PropertyType == typeof(TranslatedProperty))
                    {
                        var translatedProp = value as TranslatedProperty;
                        foreach (var language in languages)
                        {
                            // A language with no translation gets an empty cell, so the values
                            // stay aligned with the header's language columns.
                            worksheet.Cell(rowIndex, columnIndex).Value =
                                translatedProp is not null && translatedProp.ContainsKey(language.Name)
                                    ? translatedProp[language.Name]
                                    : string.Empty;
                            columnIndex++;
                        }
                    }
                    else if (property.PropertyType == typeof(List<UserCustomPropertyValue>))
                    {
                        // A record with no custom values is treated as having an empty list, so it
                        // still writes one blank cell per property and language.
                        var customPropValues = value as List<UserCustomPropertyValue> ?? new List<UserCustomPropertyValue>();

                        foreach (var customProperty in customProperties)
                        {
                            // Each definition is matched to the record's value by
                            // CustomPropertyId, and only the first match is used.
                            var existingProp = customPropValues.FirstOrDefault(p => p.CustomPropertyId == customProperty.CustomPropertyId);

                            foreach (var language in languages)
                            {
                                worksheet.Cell(rowIndex, columnIndex).Value =
                                    existingProp is not null && existingProp.Value.ContainsKey(language.Name)

                                        ? existingProp.Value[language.Name]
                                        : string.Empty;
                                columnIndex++;
                            }
                        }
                    }
                    else if (property.Name == "GroupRoleDictionary")
                    {
                        // Pairs are written in the dictionary's enumeration order, with the group
                        // reference first and the role second, and the column advances by two for
                        // each entry.
                        if (value is Dictionary<string, string> groupRoleDict)
                        {
                            foreach (var (keyValue, index) in groupRoleDict.Select((value, index) => (value, index)))
                            {
                                worksheet.Cell(rowIndex, columnIndex).Value = keyValue.Key; // Group Reference
                                columnIndex++;
                                worksheet.Cell(rowIndex, columnIndex).Value = keyValue.Value; // Group Role
                                columnIndex++;
                            }
                        }
                    }
                    else
                    {
                        // Other values use ToString, trimmed. For example, a bool is written as
                        // "True" or "False", which bool.TryParse in HandleStandardProperty accepts
                        // on re-import.
                        worksheet.Cell(rowIndex, columnIndex).Value = value?.ToString().Trim() ?? string.Empty;
                        columnIndex++;
                    }
                }
                rowIndex++;
            }

            // Column widths are sized to the widest cell after all rows are written.
            worksheet.Columns().AdjustToContents();

            // The workbook is saved into memory, and ToArray returns the complete .xlsx file
            // bytes.
            using (var stream = new MemoryStream())
            {
                workbook.SaveAs(stream);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Builds a workbook with only a header row, laid out the way ValidateHeaders expects for
        /// the record type. Required columns get mandatoryStyle and a cell comment. For translated
        /// properties, only the default language column is marked. A type other than GroupRecord or
        /// UserRecord gets an empty sheet.
        /// </summary>
        public async Task<byte[]> GenerateImportTemplate<T>(string tenantId, string organisationId) where T : IImportRecord, new()
        {
            using var workbook = new XLWorkbook();
            var worksheet = workbook.Worksheets.Add(typeof(T).Name + " Import Template");

            var properties = typeof(T).GetProperties();

            var languages = await _tenantDataService.GetTenantLanguages(Guid.Parse(tenantId));
            // The user statuses decide whether the UserStatusName column appears in the user
            // template. Both ids must be Guid strings, or Guid.Parse throws.
            var userStatuses = await _userStatusDataService.GetUserStatuses(Guid.Parse(organisationId));
            int columnIndex = 1;

            // This style is applied to header cells whose column must be filled in.
            var mandatoryStyle = workbook.Style;
            mandatoryStyle.Font.Bold = true;
            mandatoryStyle.Fill.BackgroundColor = XLColor.LightYellow;

            // The group template has one column per non-ignored property and one per language for
            // translated properties.
            if (typeof(T) == typeof(GroupRecord))
            {
                foreach (var property in properties)
                {
                    if (property.GetCustomAttribute<ExcelIgnoreAttribute>() != null)
                    {
                        continue;
                    }

                    var isRequired = property.GetCustomAttribute<RequiredAttribute>() != null;

                    if (property.PropertyType == typeof(TranslatedProperty))
                    {
                        foreach (var language in languages)
                        {
                            var cell = worksheet.Cell(1, columnIndex);
                            cell.Value = $"{property.Name}({language.Name})";
                            // Only the default language is marked, matching ValidateRecord, which
                            // requires a required translated value only in the default language.
                            if (isRequired && language.Default)
                            {
                                cell.Style = mandatoryStyle;
                                // Each cell gets at most one comment, because later notes are
                                // skipped when a comment already exists.
                                if (!cell.HasComment)
                                    cell.CreateComment().AddText("Mandatory field for default language");
                            }
                            columnIndex++;
                        }
                    }
                    else
                    {
                        var cell = worksheet.Cell(1, columnIndex);
                        cell.Value = property.Name;
                        if (isRequired)
                        {
                            cell.Style = mandatoryStyle;
                            if (!cell.HasComment)
                                cell.CreateComment().AddText("Mandatory field");
                        }
                        columnIndex++;
                    }
                }
            }

            // The user template adds custom property columns, a conditional UserStatusName column
            // and a trailing group column.
            if (typeof(T) == typeof(UserRecord))
            {
                var customProperties = await _customPropertyService.GetUserCustomProperties(Guid.Parse(organisationId));

                foreach (var property in properties)
                {
                    if (property.GetCustomAttribute<ExcelIgnoreAttribute>() != null)
                    {
                        continue;
                    }

                    var isRequired = property.GetCustomAttribute<RequiredAttribute>() != null;
                    var validation = property.GetCustomAttribute<RegularExpressionAttribute>();

                    if (property.PropertyType == typeof(TranslatedProperty))
                    {
                        foreach (var language in languages)
                        {
                            var cell = worksheet.Cell(1, columnIndex);
                            cell.Value = $"{property.Name}({language.Name})";
                            if (isRequired && language.Default)
                            {
                                cell.Style = mandatoryStyle;
                                if (!cell.HasComment)
                                    cell.CreateComment().AddText("Mandatory field for default language");
                            }
                            columnIndex++;
                        }
                    }
                    else if (property.PropertyType == typeof(List<UserCustomPropertyValue>))
                    {
                        // A null or empty list of custom properties adds no columns, which matches
                        // the header check when the organisation has none.
                        if (customProperties is not null && customProperties.Count > 0)
                        {

                            foreach (var customProperty in customProperties)
                            {
                                foreach (var language in languages)

                                {
                                    var cell = worksheet.Cell(1, columnIndex);

                                    cell.Value = $"{customProperty.Reference}({language.Name})";

                                    // A custom property is marked only when it is mandatory, in
                                    // the default language column and not tied to a role. A
                                    // role-tied property applies only to users with that role, so
                                    // the column can't be required for everyone.
                                    if (language.Default && customProperty.Mandatory)
                                    {
                                        if (customProperty.RoleId is null)
                                        {
                                            {
                                                cell.Style = mandatoryStyle;
                                                if (!cell.HasComment)
                                                    cell.CreateComment().AddText("Mandatory custom property for default language");
                                            }
                                        }
                                    }
                                    columnIndex++;
                                }
                            }
                        }
                    }
                    else if (property.Name == "UserStatusName" && userStatuses.Count() == 0)
                    {
                        //Exlude UserStatusName if no custom statuses are set for the organisation
                    }
                    else
                    {
                        var cell = worksheet.Cell(1, columnIndex);
                        cell.Value = property.Name;

                        // On import, SetExistingUserId only uses UserIdentifier when no user
                        // already has the row's email, so this column is for updates only.
                        if (property.Name == "UserIdentifier")
                        {
                            if (!cell.HasComment)
                                cell.CreateComment().AddText("Only use this column if you want to update an existing user.");
                        }

                        if (property.Name == "Reference")
                        {
                            if (!cell.HasComment)
                                cell.CreateComment().AddText("Used as an SSO Identifier");
                        }


                        // A column can carry only one note, so a required UserIdentifier or
                        // Reference column keeps its earlier note and only gets the style here.
                        if (isRequired)
                        {
                            cell.Style = mandatoryStyle;
                            if (!cell.HasComment)
                                cell.CreateComment().AddText("Mandatory field");
                        }
                        columnIndex++;
                    }
                }

                // Only one group column is added. Users can add GroupReference2, GroupReference3
                // and so on, because import reads consecutive numbers until the first one that is
                // missing.
                worksheet.Cell(1, columnIndex).Value = "GroupReference1";
                columnIndex++;
            }

            // Widths are fitted to the header text, because the template has no data rows.
            worksheet.Columns().AdjustToContents();

            using (var stream = new MemoryStream())
            {
                workbook.SaveAs(stream);
                return stream.ToArray();
            }
        }

        // Method to import Evergreen and MyAchievements organisations to myUsers

        public async Task<ImportReturnResult> ImportIntegrationOrganisations(List<GroupRecord> groupIntegrationModels, string tenantId, string authToken, string defaultLocalizationKey)
        {
            // Fills in ids on each integration group and then imports them all. A missing
            // organisation throws before ImportRecords is reached, so one bad OrgReference means
            // no group in the batch is imported.
            foreach (var groupIntegrationModel in groupIntegrationModels)
            {
                var lookedUpOrganisationId = await _organisationDataService.GetOrganisationIdByReferenceAsync(groupIntegrationModel.OrgReference);

                // A null result and Guid.Empty are both treated as no organisation.
                if (lookedUpOrganisationId.HasValue && lookedUpOrganisationId != Guid.Empty)
                {
                    groupIntegrationModel.OrganisationId = (Guid)lookedUpOrganisationId;

                    _logger.LogInformation($"ImportIntegrationOrganisations: Found organisation with id {lookedUpOrganisationId} for group {groupIntegrationModel.GroupIdentifier}");
                }
                else
                {
                    _logger.LogError($"ImportIntegrationOrganisations: A group must have a valid organisation id - organisation matching on {groupIntegrationModel.OrgReference} does not exist");

                    // The exception leaves the method at once; groups earlier in the loop have
                    // only had their fields set and have not been saved.
                    throw new Exception($"ImportIntegrationOrganisations: A group must have a valid organisation id - organisation matching on {groupIntegrationModel.OrgReference} does not exist");
                }

                // now try and lookup the group based on the reference

                if (!string.IsNullOrEmpty(groupIntegrationModel.GroupIdentifier))
                {
                    // When the identifier resolves, GroupId is set and ImportObject updates that
                    // group. Otherwise GroupId keeps its current value.
                    var lookedUpGroupId = await _groupDataService.GetGroupIdByReferenceAsync(groupIntegrationModel.GroupIdentifier);

                    if (lookedUpGroupId.HasValue && lookedUpGroupId != Guid.Empty)
                    {
                        groupIntegrationModel.GroupId = lookedUpGroupId.Value;

                        _logger.LogInformation($"ImportIntegrationOrganisations: Group with id {lookedUpGroupId} was found with identifier {groupIntegrationModel.GroupIdentifier}");
                    }
                }

                if (!string.IsNullOrEmpty(groupIntegrationModel.GroupTypeName))
                {
                    // The cast can't fail here, because the earlier else branch throws whenever
                    // the organisation lookup has no value.
                    var groupType = await _groupTypeDataService.GetGroupTypeByReferenceAndOrg(groupIntegrationModel.GroupTypeName, (Guid)lookedUpOrganisationId);
                    if (groupType is not null)
                    {
                        groupIntegrationModel.GroupTypeId = groupType.GroupTypeId;
                        // FirstOrDefault on a dictionary returns a default pair when the key is
                        // absent, so GroupTypeName becomes null if the group type has no name in
                        // the default localisation key.
                        var defaultTranslatedGroupTypeName = groupType.Name.FirstOrDefault(x => x.Key == defaultLocalizationKey);
                        groupIntegrationModel.GroupTypeName = defaultTranslatedGroupTypeName.Value;
                        _logger.LogInformation($"ImportIntegrationOrganisations: Group type named {defaultTranslatedGroupTypeName} has been found with groupTypeId {groupIntegrationModel.GroupTypeId}");
                    }

                }
            }

            // These records skip ValidateImportRecords and go straight to import with the ids
            // resolved above.
            return await ImportRecords(groupIntegrationModels, tenantId, authToken);
        }

        /// <summary>
        /// Passes straight through to the role data service, with no extra filtering.
        /// </summary>
        public async Task<List<Role>> GetRolesFromReferences(List<string> references, string organisationId)
        {
            return await _roleDataService.GetRolesByReferences(references, organisationId);
        }

        /// <summary>
        /// Passes straight through and returns the group data service's map from reference to group
        /// id.
        /// </summary>
        public async Task<Dictionary<string, Guid>> GetGroupsByReferences(List<string> references)
        {
            return await _groupDataService.GetGroupsByReferencesAsync(references);
        }

        /// <summary>
        /// Sets userRecord.UserId for an existing user so that ImportObject updates instead of
        /// creating. An email match wins; the identifier is checked only when no user has that
        /// email. A null email returns at once, so in that case UserIdentifier is never looked up.
        /// </summary>
        public async Task SetExistingUserId<T>(UserRecord userRecord, ValidationResult<T> validationResult) where T : IImportRecord
        {
            if (userRecord.Email == null)
            {
                return;
            }

            // The message below tells the person importing the file that the row will update the
            // existing user instead of adding a new one.
            var existingUser = await _userDataService.GetUserByEmail(userRecord.Email);

            if (existingUser != null)
            {
                userRecord.UserId = existingUser.UserId;
                validationResult.Messages.Add(new ValidationMessage
                {
                    MessageType = "Information",
                    Message = "Email: A user with this email exists. This will update the existing user."
                });
                return;
            }

            if (userRecord.UserIdentifier != null)
            {
                // This may assign null, which sends the record down the create path in
                // ImportObject.
                userRecord.UserId = await _userDataService.GetUserIdByIdentifier(userRecord.UserIdentifier);

                if (userRecord.UserId.HasValue)
                {
                    validationResult.Messages.Add(new ValidationMessage
                    {
                        MessageType = "Information",
                        Message = "UserIdentifier: A user with this identifier exists. This will update the existing user."
                    });
                }
                else
                {
                    validationResult.Messages.Add(new ValidationMessage
                    {
                        MessageType = "Warning",
                        Message = "UserIdentifier: A user with this identifier doesn't exist. Please update or continue to create a new user"
                    });
                }
            }
        }

        /// <summary>
        /// Returns the id of the first status in the organisation that has any translation exactly
        /// equal to name (case-sensitive). It returns Guid.Empty when organisationId isn't a Guid,
        /// when the organisation has no statuses or when nothing matches.
        /// </summary>
        public async Task<Guid> GetUserStatusIdByName(string name, string organisationId)
        {
            if (Guid.TryParse(organisationId, out Guid orgGuid))
            {
                var userStatuses = await _userStatusDataService.GetUserStatuses(orgGuid);
                if (userStatuses == null || !userStatuses.Any())
                {
                    return Guid.Empty;
                }

                var userStatus = userStatuses.FirstOrDefault(x => x.Name.Any(kvp => kvp.Value == name));

                if (userStatus == null)
                {
                    return Guid.Empty;
                }

                return userStatus.UserStatusId;
            }

            return Guid.Empty;
        }

        /// <summary>
        /// Maps group references to group ids, and role references to role ids from the tenant's
        /// roles. A pair is added only when both the group and the role are found, so unknown
        /// references are dropped without an error. An unparsable tenantId becomes Guid.Empty for
        /// the role lookup.
        /// </summary>
        public async Task<Dictionary<Guid,Guid?>> CreateGroupRoleIdDictionary(Dictionary<string, string> groupToRoleIdentifiers, string tenantId)
        {
            var dict = new Dictionary<Guid, Guid?>();
            Guid.TryParse(tenantId, out Guid tenantGuid);
            var roles = await _roleDataService.GetRoles(tenantGuid);
            var groups = await _groupDataService.GetGroupsByReferencesAsync(groupToRoleIdentifiers.Select(x => x.Key).ToList());
            // With no groups resolved, nothing can be paired, so the role search is skipped.
            if (groups == null || !groups.Any())
            {
                return dict;
            }
            foreach (var groupToRole in groupToRoleIdentifiers)
            {
                if (roles != null && roles.Any())
                {
                    // FirstOrDefault over the dictionary returns a default pair whose Value is
                    // Guid.Empty when the reference is absent, which the next line checks for.
                    var group = groups.FirstOrDefault(x => x.Key == groupToRole.Key);
                    if (group.Value != Guid.Empty)
                    {
                        var role = roles.FirstOrDefault(x => x.Reference == groupToRole.Value);
                        if (role != null)
                        {
                            dict.Add(group.Value, role.RoleId);
                        }
                    }
                }
            }
            return dict;
        }

        #region Private Methods

        /// <summary>
        /// Lists the column names a sheet must have, using the same naming as export and the
        /// templates. UserStatusName is never listed, so that column is optional. The
        /// GroupReferenceN names are taken from the actual headers, so they can never be reported
        /// as missing.
        /// </summary>
        private List<string> GetExpectedHeaders<T>(PropertyInfo[] properties, List<LocalizationModel> languages, List<UserCustomProperty> customProperties, List<UserStatus> userStatuses, List<string> actualHeaders)
        {
            var headers = new List<string>();

            foreach (var property in properties)
            {
                if (property.GetCustomAttribute<ExcelIgnoreAttribute>() != null)
                {
                    continue;
                }

                if (property.PropertyType == typeof(TranslatedProperty))
                {
                    foreach (var language in languages)
                    {
                        headers.Add($"{property.Name}({language.Name})");
                    }
                }
                else if (property.PropertyType == typeof(List<UserCustomPropertyValue>))
                {
                    // When no organisation was given, this list is empty and no custom property
                    // column is required.
                    foreach (var customProperty in customProperties)
                    {
                        foreach (var language in languages)
                        {
                            headers.Add($"{customProperty.Reference}({language.Name})");
                        }
                    }
                }
                else if (property.Name == "UserStatusName")
                {
                    // UserStatus is optional so doesn't throw error if it doesn't exist in import document
                    if (userStatuses.Count() == 0)
                    {
                        //Exlude UserStatusName if no custom statuses are set for the organisation
                    }
                }
                else
                {
                    headers.Add(property.Name);
                }
            }

            // Reads consecutive group columns from 1 until the first gap. With GroupReference1,
            // GroupReference2 and GroupReference4 present, the loop stops at 3 and lists only the
            // first two.
            var i = 1;

            while (true)
            {
                var header = $"GroupReference{i}";

                if (!actualHeaders.Contains(header))
                {
                    break;
                }

                headers.Add(header);
                i++;
            }

            return headers;
        }

        /// <summary>
        /// Loads each lookup once for the whole batch: organisations by distinct non-blank
        /// reference, every role, and groups by every group reference across user records,
        /// including the empty-cell key. Each record is then checked against those shared lookups.
        /// Task.WhenAll returns the results in the same order as the records.
        /// </summary>
        private async Task<List<ValidationResult<T>>> ValidateImportRecords<T>(IEnumerable<T> records, List<LocalizationModel> languages, List<UserCustomProperty> customProperties, List<UserStatus> userStatuses) where T : IImportRecord
        {
            var organisationReferences = records
                .Select(r => r.GetOrganisationReference())
                .Where(reference => !string.IsNullOrWhiteSpace(reference))
                .Distinct()
                .ToList();

            var organisations = new Dictionary<string, Guid>();
            // With no references, an empty dictionary is used rather than a null one, so
            // ValidateRecord takes the lookup path.
            if (organisationReferences.Any())
            {
                organisations = await _organisationDataService.GetOrganisationsByReferencesAsync(organisationReferences);
            }
            var rolesInOrg = await _roleDataService.GetAllRoles();
            // Every UserRecord needs a non-null GroupRoleDictionary here; records read from a
            // sheet get one from HandleUserRecordGroups.
            var groupReferences = records
                .OfType<UserRecord>()
                .SelectMany(u => u.GroupRoleDictionary.Keys)
                .Distinct()
                .ToList();
            var groups = await _groupDataService.GetGroupsByReferencesAsync(groupReferences);

            // Caps the number of ValidateRecord calls in flight at 20, because each one can query
            // data services through SetExistingUserId or ValidateGroupRecord.
            var semaphore = new SemaphoreSlim(20); // Limit the number of concurrent threads to 20.

            // Optimized multithreaded validation
            return (await Task.WhenAll(records.Select<T, Task<ValidationResult<T>>>(async record =>
            {
                // All tasks start at once, but each waits here until one of the 20 slots is free.
                await semaphore.WaitAsync(); // Wait for a spot to open up.
                try
                {
                    return await ValidateRecord(record, languages, organisations, rolesInOrg, groups, userStatuses, customProperties);
                }
                finally
                {
                    // The slot is released in finally, so a record that throws still lets the
                    // waiting records proceed.
                    semaphore.Release(); // Release the spot once done.
                }
            }))).ToList();
        }

        /// <summary>
        /// Collects every problem with one record as messages rather than stopping at the first. An
        /// exception is logged and turned into a generic error, and any messages added before it
        /// are kept. Resolved ids are written back onto the record for ImportObject to use.
        /// </summary>
        private async Task<ValidationResult<T>> ValidateRecord<T>(
        T record,
        List<LocalizationModel> languages,
        Dictionary<string, Guid> organisations,
        List<Role> rolesInOrg,
        Dictionary<string, Guid> groups,
        List<UserStatus> userStatuses,
        List<UserCustomProperty> customProperties) where T : IImportRecord
        {
            var validationResult = new ValidationResult<T>
            {
                ImportObject = record,
                Messages = new List<ValidationMessage>()
            };

            try
            {
                // A blank organisation reference is not checked here, so the record keeps whatever
                // OrganisationId it already has.
                var organisationReference = record.GetOrganisationReference();
                if (!string.IsNullOrWhiteSpace(organisationReference))
                {
                    if (organisations == null)
                    {
                        validationResult.Messages.Add(new ValidationMessage
                        {
                            MessageType = "Error",
                            Message = "OrgReference: No organisation can be found with this reference."
                        });
                    }
                    else
                    {
                        if (organisations.TryGetValue(organisationReference, out Guid organisationId))
                        {
                            // Reflection lets any record type with an OrganisationId property
                            // receive the id; a type without that property is skipped without
                            // error.
                            record.GetType().GetProperty("OrganisationId")?.SetValue(record, organisationId);
                        }
                        else
                        {
                            validationResult.Messages.Add(new ValidationMessage
                            {
                                MessageType = "Error",
                                Message = "OrgReference: No organisation can be found with this reference."
                            });
                        }
                    }
                }

                // Validate TranslatedProperty
                var translatedProperties = typeof(T).GetProperties().Where(p => p.PropertyType == typeof(TranslatedProperty));
                // Translated properties are checked only for presence in the default language. For
                // example, with a required FirstName and default language en, a row that fills
                // only FirstName(fr) gets "FirstName is required for language: en".
                foreach (var property in translatedProperties)
                {
                    if (property.GetCustomAttributes(typeof(RequiredAttribute), false).Any())
                    {
                        // Records read from a sheet always hold a non-null TranslatedProperty
                        // here, because HandleTranslatedProperty assigns one even when the cells
                        // are empty.
                        var translatedProperty = (TranslatedProperty)property.GetValue(record);
                        foreach (var language in languages)
                        {
                            if (language.Default && (!translatedProperty.ContainsKey(language.Name) || string.IsNullOrEmpty(translatedProperty[language.Name])))
                            {
                                validationResult.Messages.Add(new ValidationMessage
                                {
                                    MessageType = "Error",
                                    Message = $"{property.Name} is required for language: {language.Name}"
                                });
                            }
                        }
                    }
                }

                // Validate UserRecord
                if (record is UserRecord userRecord)
                {
                    // Type-specific checks run after OrganisationId is set, because group type
                    // lookup in ValidateGroupRecord reads that field.
                    await ValidateUserRecord(validationResult, userRecord, languages, rolesInOrg, groups, userStatuses, customProperties);
                }
                // Validate GroupRecord
                else if (record is GroupRecord groupRecord)
                {
                    await ValidateGroupRecord(validationResult, groupRecord, languages);
                }

                // validateAllProperties is true, so every data-annotation attribute on the record
                // runs, not just Required, and each failure becomes its own Error message.
                var validationContext = new ValidationContext(record);
                var validationResults = new List<System.ComponentModel.DataAnnotations.ValidationResult>();
                if (!Validator.TryValidateObject(record, validationContext, validationResults, true))
                {
                    foreach (var validation in validationResults)
                    {
                        validationResult.Messages.Add(new ValidationMessage
                        {
                            MessageType = "Error",
                            Message = validation.ErrorMessage
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // The full exception goes only to the log, while the user sees a generic retry
                // message.
                _logger.LogError(ex, "An error occurred during import validation.");
                validationResult.Messages.Add(new ValidationMessage
                {
                    MessageType = "Error",
                    Message = "An unexpected error occurred during validation. Please try again."
                });
            }

            return validationResult;
        }


        /// <summary>
        /// Runs the user-specific checks and fills in ids in a fixed order: existing user, name
        /// lengths, main role, groups, status, custom property rules and mandatory custom
        /// properties. The custom property role check compares against the RoleId set from
        /// MainRole, so the main role must be resolved first. The result passed in is returned
        /// after messages are added to it.
        /// </summary>
        private async Task<ValidationResult<T>> ValidateUserRecord<T>(ValidationResult<T> validationResult, UserRecord userRecord, List<LocalizationModel> languages, List<Role> rolesInOrg, Dictionary<string, Guid> groups, List<UserStatus> userStatuses, List<UserCustomProperty> customProperties) where T : IImportRecord
        {
            await SetExistingUserId(userRecord, validationResult);

            ValidateTranslatedPropertyLength(userRecord.FirstName, "FirstName", validationResult);
            ValidateTranslatedPropertyLength(userRecord.LastName, "LastName", validationResult);

            // The main role is matched by Reference against all roles, and the first match wins.
            var role = rolesInOrg.FirstOrDefault(x => x.Reference == userRecord.MainRole);

            if (role != null)
            {
                userRecord.RoleId = role.RoleId;
            }
            else
            {
                validationResult.Messages.Add(new ValidationMessage
                {
                    MessageType = "Error",
                    Message = $"MainRole: The role '{userRecord.MainRole}' does not exist in the organisation."
                });
            }

            // Each group entry becomes a group id paired with an optional role id in
            // GroupRoleIdDictionary, which ImportObject uses to attach groups.
            foreach (var entry in userRecord.GroupRoleDictionary)
            {
                var groupReference = entry.Key;
                var roleReference = entry.Value;

                Guid? roleId = null;

                
                // A role paired with the empty-cell key means the row gave a role but no group.
                if (!string.IsNullOrEmpty(roleReference) && groupReference == missingGroupReferenceKey)
                    validationResult.Messages.Add(new ValidationMessage
                    {
                        MessageType = "Error",
                        Message = $"GroupRole: A role is specified without a corresponding group reference."
                    });

                if (!string.IsNullOrEmpty(roleReference))
                {
                    roleId = rolesInOrg.FirstOrDefault(x => x.Reference == roleReference).RoleId;
                    if (!roleId.HasValue)
                    {
                        validationResult.Messages.Add(new ValidationMessage
                        {
                            MessageType = "Error",
                            Message = $"GroupRole: Role with reference {roleReference} doesn't exist or doesn't belong to the user's organisation."
                        });
                    }
                }


                // Only resolved groups reach GroupRoleIdDictionary; the empty-cell key normally
                // doesn't resolve and is passed over without an error.
                if (groups.TryGetValue(groupReference, out Guid groupId))
                {
                    userRecord.GroupRoleIdDictionary[groupId] = roleId;
                }
                else if (groupReference != missingGroupReferenceKey)
                {
                    validationResult.Messages.Add(new ValidationMessage
                    {
                        MessageType = "Error",
                        Message = $"GroupReference: Group with reference {groupReference} doesn't exist."
                    });
                }
            }

            // Validate User Status
            if (userRecord.UserStatusName != null)
            {
                // A status matches when any of its translated names equals the cell text exactly,
                // so the status can be named in any tenant language.
                var userStatus = userStatuses.FirstOrDefault(us => us.Name.Any(kvp => kvp.Value == userRecord.UserStatusName));
                if (userStatus != null)
                {
                    userRecord.UserStatusId = userStatus.UserStatusId;
                }
                else
                {
                    validationResult.Messages.Add(new ValidationMessage
                    {
                        MessageType = "Error",
                        Message = $"UserStatus: The user status '{userRecord.UserStatusName}' does not exist."
                    });
                }
            }



            // Validate Custom Properties
            if (userRecord.CustomProperties != null && userRecord.CustomProperties.Count() > 0)
            {
                foreach (var customProperty in userRecord.CustomProperties)
                {
                    // A role-tied custom property is allowed only when the user's main role is
                    // that same role.
                    if (customProperty.RoleId is not null)
                    {

                        if (userRecord.RoleId != customProperty.RoleId)
                        {
                            validationResult.Messages.Add(new ValidationMessage
                            {
                                MessageType = "Error",
                                Message = $"Custom Property: The custom property '{customProperty.Reference}' is not available on this users organisation role"
                            });
                        }

                    }


                    if (!string.IsNullOrEmpty(customProperty.ValidationRegex))
                    {
                        // The pattern comes from the organisation's definition, which was copied
                        // onto each value during row mapping. An invalid pattern throws, and
                        // ValidateRecord's catch turns that into the generic error.
                        var regex = new Regex(customProperty.ValidationRegex);

                        foreach (var value in customProperty.Value.Values)
                        {
                            // Empty values are not matched against the pattern, so a blank
                            // optional cell never fails the format check.
                            if (!string.IsNullOrEmpty(value) && !regex.IsMatch(value))
                            {
                                validationResult.Messages.Add(new ValidationMessage
                                {
                                    MessageType = "Error",
                                    Message = $"Custom Property: The value '{value}' for custom property '{customProperty.Reference}' does not match the required format."
                                });
                            }
                        }
                    }

                }
            }

            // Every mandatory definition in the organisation is checked, including role-tied ones.
            // Each needs a non-empty value in the default language. For example, with mandatory
            // Dept and default en, a row that fills only Dept(fr) gets the mandatory error.
            var mandatoryCustomProperties = customProperties.Where(cp => cp.Mandatory);
            if (mandatoryCustomProperties.Any())
            {
                // On the spreadsheet path, ValidateHeaders has already rejected tenants with no
                // default language.
                var defaultLanguage = languages.Where(x => x.Default).FirstOrDefault().Name;

                foreach (var mandatory in mandatoryCustomProperties)
                {
                    // Row mapping creates one value object per filled language, so this finds the
                    // entry that holds the default-language text.
                    var mandatoryCustomProperty = userRecord.CustomProperties
                    .FirstOrDefault(x => x.CustomPropertyId == mandatory.CustomPropertyId
                                && x.Value.TryGetValue(defaultLanguage, out var value)
                                && !string.IsNullOrEmpty(value));

                    if (mandatoryCustomProperty == null)
                    {
                        validationResult.Messages.Add(new ValidationMessage
                        {
                            MessageType = "Error",
                            Message = $"Custom Property: The custom property '{mandatory.Reference}' is mandatory. Please add a value for your default language."
                        });
                    }
                }
            }
            return validationResult;
        }

        /// <summary>
        /// Reads the first sheet with ExcelDataReader, with no header row, then promotes the first
        /// row to column names and deletes it. A blank header cell is named by its zero-based
        /// index, so a blank third header becomes "Column2". Two identical header texts make
        /// DataTable throw DuplicateNameException when the second name is assigned.
        /// </summary>
        private DataTable GetExcelWorksheet(Stream stream)
        {
            using (var reader = ExcelReaderFactory.CreateReader(stream))
            {
                var dataTable = reader.AsDataSet(new ExcelDataSetConfiguration
                {
                    ConfigureDataTable = (_) => new ExcelDataTableConfiguration
                    {
                        UseHeaderRow = false
                    }
                }).Tables[0];

                // An empty sheet returns with generated column names, so ValidateHeaders reports
                // every expected header as missing.
                if (dataTable.Rows.Count == 0)
                {
                    return dataTable;
                }

                var headers = new List<string>();
                var headerRow = dataTable.Rows[0];

                for (int i = 0; i < dataTable.Columns.Count; i++)
                {
                    var headerName = headerRow.IsNull(i) ? $"Column{i}" : headerRow[i].ToString();
                    headers.Add(headerName);
                }

                // With the header row removed, row 0 is the first data row, which the caller
                // relies on when counting records.
                dataTable.Rows.RemoveAt(0);

                for (int i = 0; i < dataTable.Columns.Count; i++)
                {
                    dataTable.Columns[i].ColumnName = headers[i];
                }

                return dataTable;
            }
        }

        /// <summary>
        /// Adds one error for each language whose value is longer than 64 characters. For example,
        /// a 65-character FirstName in en gives "FirstName in language 'en' cannot exceed 64
        /// characters." A null property adds nothing.
        /// </summary>
        private static void ValidateTranslatedPropertyLength<T>(TranslatedProperty property, string propertyName, ValidationResult<T> validationResult) where T : IImportRecord
        {
            if (property != null)
            {
                foreach (var (language, value) in property)
                {
                    if (!string.IsNullOrEmpty(value) && value.Length > 64)
                    {
                        validationResult.Messages.Add(new ValidationMessage
                        {
                            MessageType = "Error",
                            Message = $"{propertyName} in language '{language}' cannot exceed 64 characters."
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Returns false after adding exactly one sheet-level error. A default language is checked
        /// first, because the header and record rules both depend on it.
        /// </summary>
        private bool ValidateHeaders<T>(PropertyInfo[] properties, List<LocalizationModel> languages, List<UserCustomProperty> validateCustomProperties, List<string> actualHeaders, List<UserStatus> userStatuses, List<ValidationResult<T>> validationResults)
        {
            if (!languages.Any(l => l.Default))
            {
                validationResults.Add(new ValidationResult<T>
                {
                    ImportObject = default,
                    Messages = new List<ValidationMessage>
            {
                new() { MessageType = "Error", Message = "At least one language must be set as default." }
            }
                });
                return false;
            }

            // Only missing columns count; extra columns are allowed. Except uses exact,
            // case-sensitive string equality, so "firstname(en)" does not satisfy "FirstName(en)".
            var missingHeaders = GetExpectedHeaders<T>(properties, languages, validateCustomProperties, userStatuses, actualHeaders).Except(actualHeaders).ToList();
            if (missingHeaders.Any())
            {
                validationResults.Add(new ValidationResult<T>
                {
                    ImportObject = default,
                    Messages = new List<ValidationMessage>
            {
                new() { MessageType = "Error", Message = "The Excel spreadsheet is missing the following expected headers: " + string.Join(", ", missingHeaders) }
            }
                });
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends each non-ignored property to the handler for its type. ExcelIgnore properties such
        /// as the group dictionary are filled elsewhere or left at their defaults.
        /// </summary>
        private void ProcessDataRow<T>(T record, DataRow dataRow, PropertyInfo[] properties, List<LocalizationModel> languages, List<UserCustomProperty> customPropertyValues)
        {
            foreach (var property in properties)
            {
                if (property.GetCustomAttribute<ExcelIgnoreAttribute>() != null)
                {
                    continue;
                }

                if (property.PropertyType == typeof(TranslatedProperty))
                {
                    HandleTranslatedProperty(record, property, dataRow, languages);
                }
                else if (property.PropertyType == typeof(List<UserCustomPropertyValue>))
                {
                    HandleUserCustomPropertyValue(record, property, dataRow, languages, customPropertyValues);
                }
                else
                {
                    HandleStandardProperty(record, property, dataRow);
                }
            }
        }

        /// <summary>
        /// Always assigns a new TranslatedProperty, even when no matching column exists, so later
        /// code can read it without a null check. Blank cells add no key for that language.
        /// </summary>
        private void HandleTranslatedProperty<T>(T record, PropertyInfo property, DataRow dataRow, List<LocalizationModel> languages)
        {
            var translatedProperty = new TranslatedProperty();
            foreach (var language in languages)
            {
                var columnName = $"{property.Name}({language.Name})";
                if (dataRow.Table.Columns.Contains(columnName))
                {
                    var value = dataRow[columnName];
                    if (value != null && value != DBNull.Value)
                    {
                        translatedProperty[language.Name] = value.ToString();
                    }
                }
            }
            property.SetValue(record, translatedProperty);
        }

        /// <summary>
        /// Creates one value object for each filled (property, language) cell, so a property filled
        /// in two languages gives two entries with the same CustomPropertyId, each holding one
        /// language. The definition's fields are copied on so validation can use RoleId,
        /// ValidationRegex and Reference without another lookup.
        /// </summary>
        private void HandleUserCustomPropertyValue<T>(T record, PropertyInfo property, DataRow dataRow, List<LocalizationModel> languages, List<UserCustomProperty> customProperties)
        {
            var customPropertyValues = new List<UserCustomPropertyValue>();
            foreach (var customProperty in customProperties)
            {
                foreach (var language in languages)
                {
                    var columnName = $"{customProperty.Reference}({language.Name})";
                    if (dataRow.Table.Columns.Contains(columnName))
                    {
                        var value = dataRow[columnName];
                        if (value != null && value != DBNull.Value)
                        {
                            var customPropValue = new UserCustomPropertyValue()
                            {
                                CustomPropertyId = customProperty.CustomPropertyId,
                                RoleId = customProperty.RoleId,
                                UserEditable = customProperty.UserEditable,
                                UserMandatory = customProperty.UserMandatory,
                                DataType = customProperty.DataType,
                                ValidationRegex = customProperty.ValidationRegex,
                                Default = customProperty.Default,
                                Mandatory = customProperty.Mandatory,
                                Reference = customProperty.Reference,
                                Name = customProperty.Name,
                                Description = customProperty.Description,
                                DateCreated = customProperty.DateCreated,
                                DateUpdated = customProperty.DateUpdated
                            };
                            customPropValue.Value[language.Name] = value.ToString();
                            customPropertyValues.Add(customPropValue);
                        }
                    }
                }
            }
            property.SetValue(record, customPropertyValues);
        }

        /// <summary>
        /// A missing column or empty cell leaves the property at its default value. Text is trimmed
        /// before parsing. Any type other than DateTimeOffset or bool is set to the string itself,
        /// so such a property must accept a string or SetValue throws.
        /// </summary>
        private void HandleStandardProperty<T>(T record, PropertyInfo property, DataRow dataRow)
        {
            var columnName = property.Name;

            if (dataRow.Table.Columns.Contains(columnName))
            {
                var value = dataRow[columnName];
                if (value != null && value != DBNull.Value)
                {
                    var stringValue = value.ToString().Trim();
                    if (property.PropertyType == typeof(DateTimeOffset) || property.PropertyType == typeof(DateTimeOffset?))
                    {
                        // Parsing follows the current culture; unparsable text leaves the property
                        // unset instead of adding an error.
                        if (DateTimeOffset.TryParse(stringValue, out var dateValue))
                        {
                            property.SetValue(record, dateValue);
                            return;
                        }
                    }
                    else if (property.PropertyType == typeof(bool) || property.PropertyType == typeof(bool?))
                    {
                        // Booleans accept yes or no in any case, true or false, and 1 or 0; any
                        // other text leaves the property unset. A numeric cell of 1 reaches here
                        // as "1" and becomes true through the integer check.
                        if (stringValue.Equals("yes", StringComparison.OrdinalIgnoreCase))
                        {
                            property.SetValue(record, true);
                            return;
                        }
                        if (stringValue.Equals("no", StringComparison.OrdinalIgnoreCase))
                        {
                            property.SetValue(record, false);
                            return;
                        }
                        if (bool.TryParse(stringValue, out var boolValue))
                        {
                            property.SetValue(record, boolValue);
                            return;
                        }
                        if (int.TryParse(stringValue, out var intValue) && (intValue == 0 || intValue == 1))
                        {
                            property.SetValue(record, intValue == 1);
                            return;
                        }
                    }
                    else
                    {
                        property.SetValue(record, stringValue);
                    }
                }
            }
        }

        /// <summary>
        /// Reads GroupReference1, GroupReference2 and so on until the first number with no column.
        /// Each reference gets a null role. An empty cell (DBNull gives empty text) is stored under
        /// the empty-cell key. For example, "SALES" in column 1 and a blank in column 2 give
        /// {SALES: null, empty-cell key: null}. A reference repeated across columns keeps one
        /// entry.
        /// </summary>
        private void HandleUserRecordGroups(UserRecord userRecord, DataRow dataRow, List<string> actualHeaders)
        {
            var groupRoleDictionary = new Dictionary<string, string>();
            var i = 1;

            while (true)
            {
                var groupHeader = $"GroupReference{i}";

                if (!actualHeaders.Contains(groupHeader))
                {
                    break;
                }

                var groupReference = dataRow[groupHeader]?.ToString();

                if (string.IsNullOrEmpty(groupReference))
                {
                    groupRoleDictionary[missingGroupReferenceKey] = null;
                }

                if (!string.IsNullOrEmpty(groupReference))
                {
                    groupRoleDictionary[groupReference] = null;
                }

                i++;
            }

            userRecord.GroupRoleDictionary = groupRoleDictionary;
        }

        /// <summary>
        /// Decides between updating and creating a group, and resolves GroupTypeId. Both results
        /// are written onto the record for ImportObject.
        /// </summary>
        private async Task<ValidationResult<T>> ValidateGroupRecord<T>(ValidationResult<T> validationResult, GroupRecord groupRecord, List<LocalizationModel> languages) where T : IImportRecord
        {
            // Check if GroupIdentifier exists

            if (!string.IsNullOrEmpty(groupRecord.GroupIdentifier))
            {
                var group = await _groupDataService.GetGroupIdByReferenceAsync(groupRecord.GroupIdentifier);

                if (group.HasValue)
                {
                    // With GroupId set, ImportObject loads and updates this group instead of
                    // creating a new one.
                    groupRecord.GroupId = group.Value; // This is the case where a group reference already exists and the group has been created outside of myUsers

                    validationResult.Messages.Add(new ValidationMessage
                    {
                        MessageType = "Information",
                        Message = "GroupIdentifier: A group with this identifier exists. This will update the existing group."
                    });

                }
                else
                {
                    validationResult.Messages.Add(new ValidationMessage
                    {
                        MessageType = "Warning",
                        Message = "GroupIdentifier: A group with this identifier doesn't exist. Please update or continue to create a new group."
                    });
                }
            }

            // Group types are loaded for the OrganisationId that ValidateRecord set from the
            // organisation reference before calling this method.
            var groupTypes = await _groupTypeDataService.GetGroupTypes(groupRecord.OrganisationId);
            if (groupTypes.Count > 0)
            {
                // The type name may match any of the type's translated names exactly.
                var groupType = groupTypes.FirstOrDefault(x => x.Name.Values.Contains(groupRecord.GroupTypeName));
                if (groupType is not null)
                {
                    groupRecord.GroupTypeId = groupType.GroupTypeId;
                }
                else
                {
                    validationResult.Messages.Add(new ValidationMessage
                    {
                        MessageType = "Error",
                        Message = "GroupTypeName: No group type with " + groupRecord.GroupTypeName
                    });
                }
            }
            else
            {
                validationResult.Messages.Add(new ValidationMessage
                {
                    MessageType = "Error",
                    Message = "GroupTypeName: No group types found for the organisation with reference " + groupRecord.OrgReference + "."
                });
            }

            return validationResult;
        }

        /// <summary>
        /// Turns a validated record into a saved entity and returns it. A user or group with an id
        /// is merged into the stored entity: text, id and status fields are replaced only when the
        /// import has a value, and collections are unioned. A record without an id is created new.
        /// It returns null when the id is unknown or the type is neither.
        /// </summary>
        private async Task<object> ImportObject<T>(T importObject, string tenantId, string authToken) where T : IImportRecord
        {
            if (importObject is UserRecord userImport)
            {
                // We'll need to loop round the groups and do a lookup on the GroupReference to work out the GroupId values.
                List<Group> groups = new();

                // Each resolved group is loaded in full and given the role from validation, so it
                // can be attached to the user.
                if (userImport.GroupRoleIdDictionary.Count > 0)
                {
                    foreach (var group in userImport.GroupRoleIdDictionary)
                    {
                        var groupDetails = await _groupDataService.GetGroupById(group.Key);
                        groupDetails.GroupRoleId = group.Value;
                        groups.Add(groupDetails);
                    }


                }


                if (userImport.UserId != null)
                {
                    var user = await _userDataService.GetUserById((Guid)userImport.UserId);
                    if (user is not null)
                    {
                        // Guid.Empty means the sheet gave no organisation, so the stored one is
                        // kept.
                        user.OrganisationId = userImport.OrganisationId != Guid.Empty ? userImport.OrganisationId : user.OrganisationId;
                        // Translations are merged per language, so blank cells in the sheet never
                        // erase stored names.
                        if (userImport.FirstName != null && userImport.FirstName.Any())
                        {
                            foreach (var fn in userImport.FirstName)
                            {
                                if (fn.Value != null && !string.IsNullOrWhiteSpace(fn.Value))
                                {
                                    user.FirstName[fn.Key] = fn.Value;
                                }
                            }
                        }
                        if (userImport.LastName != null && userImport.LastName.Any())
                        {
                            foreach (var ln in userImport.LastName)
                            {
                                if (ln.Value != null && !string.IsNullOrWhiteSpace(ln.Value))
                                {
                                    user.LastName[ln.Key] = ln.Value;
                                }
                            }
                        }
                        user.Email = !string.IsNullOrWhiteSpace(userImport.Email) ? userImport.Email : user.Email;
                        // An unresolved RoleId of Guid.Empty keeps the stored role.
                        user.RoleId = userImport.RoleId != Guid.Empty ? userImport.RoleId : user.RoleId;
                        user.ExternalIdentifier = !string.IsNullOrWhiteSpace(userImport.ExternalIdentifier) ? userImport.ExternalIdentifier : user.ExternalIdentifier;
                        user.UserStatusId = userImport.UserStatusId is not null ? userImport.UserStatusId : user.UserStatusId;
                        user.Reference = !string.IsNullOrWhiteSpace(userImport.Reference) ? userImport.Reference : user.Reference;
                        // These flags can only be switched on: stored true with imported false
                        // stays true, and stored false with imported true becomes true.
                        user.Verified = userImport.Verified ? userImport.Verified : user.Verified;
                        user.Archived = userImport.Archived ? userImport.Archived : user.Archived;
                        user.TermsAccepted = userImport.TermsAccepted ? userImport.TermsAccepted : user.TermsAccepted;
                        user.ProfileImagePath = !string.IsNullOrWhiteSpace(userImport.ProfileImagePath) ? userImport.ProfileImagePath : user.ProfileImagePath;

                        if (userImport.UserExternalAuthentications != null && userImport.UserExternalAuthentications.Any())
                        {
                            // Union merges the imported items into the existing collection, and
                            // which items count as equal depends on the element type's equality.
                            user.UserExternalAuthentication = user.UserExternalAuthentication
                                .Union(userImport.UserExternalAuthentications)
                                .Distinct()
                                .ToList();
                        }
                        if (userImport.CustomProperties != null && userImport.CustomProperties.Any())
                        {
                            user.CustomProperties = user.CustomProperties
                            .Union(userImport.CustomProperties)
                            .Distinct()
                            .ToList();
                        }
                        if (groups != null && groups.Any())
                        {
                            user.Groups = user.Groups
                            .Union(groups)
                            .Distinct()
                            .ToList();
                        }
                        // The merged user is saved under the same id with the organisation it now
                        // has.
                        return await _userDataService.UpdateUser((Guid)userImport.UserId, user, tenantId, user.OrganisationId);
                    }
                }
                else
                {
                    // A new user always starts unverified, whatever the sheet says;
                    // SendVerification is passed on to CreateUser separately.
                    var user = new User
                    {
                        OrganisationId = userImport.OrganisationId,
                        UserStatusId = userImport.UserStatusId,
                        FirstName = userImport.FirstName,
                        LastName = userImport.LastName,
                        Email = userImport.Email,
                        RoleId = userImport.RoleId,
                        ExternalIdentifier = userImport.ExternalIdentifier,
                        Verified = false,
                        Groups = groups,
                        Archived = userImport.Archived,
                        Reference = userImport.Reference,
                        TermsAccepted = userImport.TermsAccepted,
                        ProfileImagePath = userImport.ProfileImagePath,
                        UserExternalAuthentication = userImport.UserExternalAuthentications,
                        Integrated = userImport.Integrated,
                        CustomProperties = userImport.CustomProperties
                    };

                    return await _userDataService.CreateUser(user, authToken, tenantId, userImport.SendVerification);
                }
            }
            else if (importObject is GroupRecord groupImport)
            {
                // A null GroupId means no existing group was found during validation, so the else
                // branch creates one.
                if (groupImport.GroupId != null)
                {
                    var group = await _groupDataService.GetGroupById((Guid)groupImport.GroupId);
                    if (group is not null)
                    {
                        group.OrganisationId = groupImport.OrganisationId != Guid.Empty ? groupImport.OrganisationId : group.OrganisationId;
                        group.GroupTypeId = groupImport.GroupTypeId != Guid.Empty ? groupImport.GroupTypeId : group.GroupTypeId;
                        if (groupImport.Name != null && groupImport.Name.Any())
                        {
                            foreach (var name in groupImport.Name)
                            {
                                if (name.Value != null && !string.IsNullOrWhiteSpace(name.Value))
                                {
                                    group.Name[name.Key] = name.Value;

                                }
                            }
                        }

                        if (groupImport.Description != null && groupImport.Description.Any())
                        {
                            // An existing group may have no description yet, so one is created
                            // before translations are added to it.
                            group.Description ??= new TranslatedProperty();
                            foreach (var description in groupImport.Description)
                            {
                                if (description.Value != null && !string.IsNullOrWhiteSpace(description.Value))
                                {
                                    group.Description[description.Key] = description.Value;
                                }
                            }
                        }

                        if (!string.IsNullOrEmpty(groupImport.StartDate))
                        {
                            // DateTimeOffset.Parse throws on unparsable text. ImportRecords
                            // catches that and reports it as an error for this group.
                            group.StartDate = DateTimeOffset.Parse(groupImport.StartDate);
                        }

                        if (!string.IsNullOrEmpty(groupImport.EndDate))
                        {
                            group.EndDate = DateTimeOffset.Parse(groupImport.EndDate);
                        }
                        return await _groupDataService.UpdateGroup((Guid)groupImport.GroupId, group, tenantId);
                    }
                }
                else
                {
                    // A new group starts not archived, with no users and no role; dates are parsed
                    // only when the text is present.
                    var group = new Group
                    {
                        OrganisationId = groupImport.OrganisationId,
                        GroupTypeId = groupImport.GroupTypeId,
                        Name = groupImport.Name,
                        Description = groupImport.Description,
                        StartDate = !string.IsNullOrEmpty(groupImport.StartDate) ? DateTimeOffset.Parse(groupImport.StartDate) : null,
                        EndDate = !string.IsNullOrEmpty(groupImport.EndDate) ? DateTimeOffset.Parse(groupImport.EndDate) : null,
                        Archived = false,
                        Integrated = groupImport.Integrated,
                        Users = new List<User>(),
                        Role = null,
                    };

                    return await _groupDataService.CreateGroup(group, tenantId, Guid.Empty.ToString());
                }

            }

            // Reached when the record type is neither user nor group, or when an id was given but
            // no stored entity matched it.
            return null;
        }
        #endregion
    }
}
