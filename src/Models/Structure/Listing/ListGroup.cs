/*
 * Flat listing shape for a group. It combines the group's own fields with its type name and
 * organisation name, and exposes custom properties and user memberships as navigation collections.
 * UserCount is a stored number; nothing in this class derives it from Users, so the two can differ
 * if only one is filled.
 */
using Administration.Data.Models.Structure.Listing;
using Microsoft.OData.ModelBuilder;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
namespace Administration.Data.Models.Structure.Listing
{
    public class ListGroup
    {
        public Guid TenantId { get; set; }

        public Guid GroupId { get; set; }

        public Guid GroupTypeId { get; set; }

        public string GroupTypeName { get; set; }

        /// <summary>
        /// Stored in a fixed five-character column, and StringLength limits input to the same five
        /// characters, so an accepted value always fits the column.
        /// </summary>
        [Column(TypeName = "char(5)")]
        [StringLength(5)]
        public string Language { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public DateTimeOffset? StartDate { get; set; }

        public DateTimeOffset? EndDate { get; set; }

        public string SystemId { get; set; }

        public bool Archived { get; set; }

        public bool Valid { get; set; }

        public string Reference { get; set; }

        public Guid OrganisationId { get; set; }

        public string OrganisationName { get; set; }

        public DateTimeOffset? DateCreated { get; set; }

        public DateTimeOffset? DateUpdated { get; set; }

        /// <summary>
        /// Contained makes these OData contained navigations, which are addressed through the
        /// owning group rather than as entity sets of their own.
        /// </summary>
        [ContainedAttribute]
        public virtual IList<SimpleGroupCustomProperty> CustomProperties { get; set; }

        [ContainedAttribute]
        public virtual IList<ListUserGroups> Users { get; set; }

        public int UserCount { get; set; }
    }
}
