using System;

namespace Administration.Data.Models.DTO
{
    /// <summary>
    /// Represents the result of a group reference.
    /// </summary>
    public class GroupReferenceResult
    {
        /// <summary>
        /// Gets or sets the reference of the group.
        /// </summary>
        public string Reference { get; set; }

        /// <summary>
        /// Gets or sets the id of the group.
        /// </summary>
        public Guid GroupId { get; set; }
    }
}
