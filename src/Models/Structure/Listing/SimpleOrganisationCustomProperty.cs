/*
 * Owned custom property belonging to one organisation, tied to it by OrganisationId and a
 * navigation back to the owning listing.
 */
using Microsoft.EntityFrameworkCore;
using System;

namespace Administration.Data.Models.Structure.Listing
{
    [Owned]
    public class SimpleOrganisationCustomProperty : SimpleCustomProperty
    {
        public Guid OrganisationId { get; set; }

        public virtual ListOrganisation Organisation { get; set; }

    }
}
