/*
 * Owned custom property belonging to one user, tied to it by UserId and a navigation back.
 */
using Microsoft.EntityFrameworkCore;
using System;

namespace Administration.Data.Models.Structure.Listing
{
    [Owned]
    public class SimpleUserCustomProperty : SimpleCustomProperty
    {
        public Guid UserId { get; set; }

        public virtual ListUser User { get; set; }
    }
}
