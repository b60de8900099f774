/*
 * Custom property definition tied to one group type by its id.
 */
using System;

namespace Administration.Data.Models.Structure {
    public class GroupTypeCustomProperty : CustomProperty {
        public Guid GroupTypeId { get; set; }
    }
}
