using System;

namespace Administration.Data.Models.Structure {
    /// <summary>
    /// The translated name and description, reference and dates that roles, statuses, custom
    /// properties and the structure objects share.
    /// </summary>
    public class DefaultProperties {
        public TranslatedProperty Name { get; set; }
        public TranslatedProperty Description { get; set; }
        public string Reference { get; set; }
        public DateTimeOffset? DateCreated { get; set; }
        public DateTimeOffset? DateUpdated { get; set; }
    }

    /// <summary>
    /// An object that lives in an organisation: organisations, groups and group types.
    /// </summary>
    public class DefaultObject : DefaultProperties {
        public Guid OrganisationId { get; set; }
        public string SystemId { get; set; }
        public bool Archived { get; set; }
    }
}
