/*
 * Owned custom property belonging to one group, tied to it by GroupId and a navigation back.
 */
using Microsoft.EntityFrameworkCore;
using System;

namespace Administration.Data.Models.Structure.Listing
{
    [Owned]
    public class SimpleGroupCustomProperty : SimpleCustomProperty
    {
        public Guid GroupId { get; set; }

        public virtual ListGroup Group { get; set; }
    }
}
