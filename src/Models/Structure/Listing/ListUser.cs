/*
 * Listing shape for a user. It carries both the foreign keys for status, organisation and role and
 * the matching display values (role name and reference, organisation name, status name and
 * colour), so one row can be shown as it stands. Custom properties and group memberships are
 * contained collections, while Organisation is a plain navigation to the organisation listing.
 */
using System;
using System.Collections.Generic;
using Microsoft.OData.ModelBuilder;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Administration.Data.Models.Structure.Listing
{
    public class ListUser
    {
        public Guid TenantId { get; set; }

        public Guid UserId { get; set; }

        /// <summary>
        /// Nullable, unlike OrganisationId and RoleId, so a user may have no status at all.
        /// </summary>
        public Guid? UserStatusId { get; set; }

        public Guid OrganisationId { get; set; }

        public Guid RoleId { get; set; }

        [Column(TypeName = "char(5)")]
        [StringLength(5)]
        public string Language { get; set; }

        public bool Verified { get; set; }

        public bool Archived { get; set; }

        public string ProfileImagePath { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string DisplayName { get; set; }

        public string Reference { get; set; }

        public string ExternalIdentifier { get; set; }

        public string Email { get; set; }

        public string RoleName { get; set; }

        public string RoleReference { get; set; }

        public string OrganisationName { get; set; }

        public string UserStatusName { get; set; }

        public string UserStatusColour { get; set; }

        public DateTimeOffset? DateCreated { get; set; }

        public DateTimeOffset? DateUpdated { get; set; }

        [ContainedAttribute]
        public virtual IList<SimpleUserCustomProperty> CustomProperties { get; set; }

        /// <summary>
        /// Uses the same ListUserGroups rows as ListGroup.Users, so one membership row links a user
        /// and a group from either side.
        /// </summary>
        [ContainedAttribute]
        public virtual IList<ListUserGroups> Groups { get; set; }

        public virtual ListOrganisation Organisation { get; set; }

        /// <summary>
        /// A stored count kept apart from Groups; nothing here ties it to that collection's size.
        /// </summary>
        public int GroupCount { get; set; }
    }
}
