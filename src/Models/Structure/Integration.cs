using System;
using System.ComponentModel.DataAnnotations;

namespace Administration.Data.Models.Structure
{
    public class BaseIntegration
    {
        /// <summary>
        /// Defines the Tenant this integration operates within.  If set to an empty Guid it is an 
        /// Integration operating in a cross-tenant mode.  Most integrations are cross-tenancy.
        /// 
        /// Some cross tenancy integrations manually manage how their Organisations are organised within a
        /// single tenant using the OrganisationHierarchy attribute.
        /// </summary>
        public Guid TenantId { get; set; }

        /// <summary>
        /// Optional field that determines how integrated Organisations are organised within a tenant for
        /// tenants that are configured for manual management of their Organisation Hierarchies.  If not 
        /// defined the tenants default organisation Id is used.  This guarantees the top level organisations 
        /// for all integrated organisations are under the same primary organisation.  Intermediate
        /// organisations are separated by the '/' character as shown in the following examples:
        /// 
        /// Example 1:  Everything under the tenant default organisation: 
        ///     [TenantDefaultOrganisationId]
        ///     
        /// Example 2:  Integrated Organisations are created under a hierarchy of the Trust code, location code, and category.
        ///     [TenantDefaultOrganisationId]/TrustCode/LocationCode/Category
        ///     
        /// Example 3:  Integrated Organisations exist under a general category and Practice category
        ///     [TenantDefaultOrganisationId]/Category/Practice
        ///     
        /// </summary>
        public string OrganisationHierarchy { get; set; }

        /// <summary>
        /// Id of this integration.
        /// </summary>
        public Guid IntegrationId { get; set; }

        #region Shared attributes

        /// <summary>
        /// The Reference allows integrations to store some info on the specific rule instance, for any propagated changes.
        /// 
        /// IE: the LaunchPad Integration connects to the XAPI database which has multi-tenancy capabilities, in order for the Asset integration to work, we need to store the SchemeCode
        /// </summary>
        [MaxLength(100)]
        public string? Reference { get; set; }

        public DateTimeOffset? LastRun { get; set; }

        #endregion
    }

    public class GroupIntegration : BaseIntegration
    {
        /// <summary>
        /// ExternalId of the source group being integratede
        /// </summary>
        public string ExternalId { get; set; }

        /// <summary>
        /// Id of the Group created or integrated by this integration
        /// </summary>
        public Guid GroupId { get; set; }
    }

    public class OrganisationIntegration : BaseIntegration
    {
        /// <summary>
        /// ExternalId of the source Organisation being integration
        /// </summary>
        public string ExternalId { get; set; }

        /// <summary>
        /// Id of the Organisation created or integrated by this integration
        /// </summary>
        public Guid OrganisationId { get; set; }
    }

    public class UserIntegration : BaseIntegration
    {
        /// <summary>
        /// ExternalId of the source User being integrated
        /// </summary>
        public string ExternalId { get; set; }

        /// <summary>
        /// Id of the User created or integrated by this integration
        /// </summary>
        public Guid UserId { get; set; } 
    }

    public class Integration : BaseIntegration
    {
        public Guid OrganisationId { get; set; }
    }
}
