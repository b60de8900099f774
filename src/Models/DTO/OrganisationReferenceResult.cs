using System;

namespace Administration.Data.Models.DTO
{
    /// <summary>
    /// Represents the result of an organisation reference lookup.
    /// </summary>
    public class OrganisationReferenceResult
    {
        /// <summary>
        /// Gets or sets the reference value.
        /// </summary>
        /// <value>
        /// The reference value.
        /// </value>
        public string Reference {  get; set; }

        /// <summary>
        /// Gets or sets the identifier of the organisation.
        /// </summary>
        /// <value>
        /// The identifier of the organisation.
        /// </value>
        public Guid OrganisationId { get; set; }
    }
}
