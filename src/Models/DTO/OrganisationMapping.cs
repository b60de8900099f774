/*
 * Carries one organisation id with a group id and a group type id, and has no behaviour.
 */
using System;

namespace Administration.Data.Models.DTO
{
    public class OrganisationMapping
    {
        public Guid OrganisationId { get; set; }
        public Guid GroupId { get; set; }
        public Guid GroupTypeId { get; set; }
    }
}
