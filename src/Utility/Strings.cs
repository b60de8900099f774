/*
 * Collects shared string constants whose values are camelCase names for properties, ids,
 * references, terminology fields and paging options.
 */
namespace Administration.Data.Utility
{
public static class Strings
{
        /// <summary>
        /// pProperties and pCustomProperties are distinct values, so pick the one that matches the
        /// expected key.
        /// </summary>
        public const string pProperties = "properties";
        public const string pCustomProperties = "customProperties";
        public const string pIntegrationId = "integrationId";
        public const string pExternalId = "externalId";
        public const string pParentId = "parentId";
        /// <summary>
        /// pOrganisation, pOrganisationId and pOrganisationReference hold three different values
        /// for the object, its id and its reference.
        /// </summary>
        public const string pOrganisation = "organisation";
        public const string pOrganisationId = "organisationId";
        public const string pOrganisationReference = "organisationReference";
        /// <summary>
        /// pOrganisationName and pOrganisationDescription hold the bare values name and
        /// description, with no organisation prefix.
        /// </summary>
        public const string pOrganisationName = "name";
        public const string pOrganisationDescription = "description";
        /// <summary>
        /// userId, userId2 and userId3 are separate values, not aliases; userId3 matches the
        /// userId3 parameters of the user and group data services.
        /// </summary>
        public const string pUserId = "userId";
        public const string pUserId2 = "userId2";
        public const string pUserId3 = "userId3";
        public const string pSystemId = "systemId";
        public const string pTenantId = "tenantId";
        public const string pUser = "user";
        public const string pUsers = "users";
        public const string pUserIdentifier = "userIdentifier";
        public const string pUserStatusId = "userStatusId";
        /// <summary>
        /// The group constants cover the group itself, its id, reference, type, type id and name,
        /// each as its own value.
        /// </summary>
        public const string pGroupId = "groupId";
        public const string pGroup = "group";
        public const string pGroupReference = "groupReference";
        public const string pGroupTypeId = "groupTypeId";
        public const string pGroupType = "groupType";
        public const string pGroupName = "groupName";
        public const string pRoleId = "roleId";
        public const string pRole = "role";
        public const string pReference = "reference";
        /// <summary>
        /// The terminology constants line up with the key, language and value arguments of
        /// UpdateSingleTerminology.
        /// </summary>
        public const string pTerminology = "terminology";
        public const string pTerminologyKey = "terminologyKey";
        public const string pTerminologyLanguage = "terminologyLanguage";
        public const string pTerminologyValue = "terminologyValue";
        public const string pIds = "ids";
        public const string pEmail = "email";
        /// <summary>
        /// Matches the includeArchived flag taken by the bulk export calls.
        /// </summary>
        public const string pIncludeArchived = "includeArchived";
        /// <summary>
        /// The paging keys match the pageNumber and pageSize parameters of the paginated data
        /// service calls.
        /// </summary>
        public const string pPageNumber = "pageNumber";
        public const string pPageSize = "pageSize";
    }
}
