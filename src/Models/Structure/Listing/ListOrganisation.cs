/*
 * Listing shape for an organisation: its hierarchy string, parent path, custom properties and
 * users, plus counters for related users, groups, roles, statuses, group types and custom property
 * definitions. The counters are plain stored numbers that start at zero, and nothing here computes
 * them from the collections.
 */
using System;
using System.Collections.Generic;
using Microsoft.OData.ModelBuilder;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Administration.Data.Models.Structure.Listing
{
    public class ListOrganisation
    {
        public Guid TenantId { get; set; }

        public Guid OrganisationId { get; set; }

        public string OrganisationHierarchy { get; set; }

        [Column(TypeName = "char(5)")]
        [StringLength(5)]
        public string Language { get; set; }

        public string Name { get; set; }

        public string SystemId { get; set; }

        public bool Archived { get; set; }

        public string Reference { get; set; }

        public string ParentOrganisationPath { get; set; }

        public DateTimeOffset? DateCreated { get; set; }

        public DateTimeOffset? DateUpdated { get; set; }

        [ContainedAttribute]
        public virtual IList<SimpleOrganisationCustomProperty> CustomProperties { get; set; }

        /// <summary>
        /// Unlike CustomProperties, this has no Contained attribute, so OData treats it as an
        /// ordinary navigation to user entities.
        /// </summary>
        public virtual IList<ListUser> Users { get; set; }

        public int UserCount { get; set; } = 0;

        public int GroupCount { get; set; } = 0;

        public int RoleCount { get; set; } = 0;

        public int UserStatusCount { get; set; } = 0;

        public int GroupTypeCount { get; set; } = 0;

        public int OrganisationCustomPropertiesCount { get; set; } = 0;

        public int GroupCustomPropertiesCount { get; set; } = 0;

        public int UserCustomPropertiesCount { get; set; } = 0;

        /// <summary>
        /// Only a length limit of ten applies here; unlike Language, no column type is fixed.
        /// </summary>
        [StringLength(10)]
        public string ShortName { get; set; }
    }
}
