/*
 * Join row between a user listing and a group listing, keyed by tenant, user and group ids, with
 * navigations to both ends.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Administration.Data.Models.Structure.Listing
{
    public class ListUserGroups
    {
        public Guid TenantId { get; set; }

        public Guid UserId { get; set; }

        public Guid GroupId { get; set; }

        /// <summary>
        /// A five-character language code held in a fixed-width column.
        /// </summary>
        [Column(TypeName = "char(5)")]
        [StringLength(5)]
        public string Language { get; set; }

        public virtual ListUser User { get; set; }

        public virtual ListGroup Group { get; set; }
    }
}
