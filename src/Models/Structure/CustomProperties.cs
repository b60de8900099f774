/*
 * Data shapes for configurable extra fields. CustomProperties groups lists of definitions for
 * organisations, users and group types. Each of the three value classes pairs a definition type
 * with a TranslatedProperty that holds its text by key. The lists are not initialised, so they
 * stay null until assigned.
 */
using System;
using System.Collections.Generic;

namespace Administration.Data.Models.Structure {
    public class CustomProperties {
        public List<CustomProperty> OrganisationCustomProperties { get; set; }
        public List<CustomProperty> UserCustomProperties { get; set; }
        public List<CustomProperty> GroupTypeCustomProperties { get; set; }
    }

    public class CustomProperty : DefaultProperties {
        public Guid CustomPropertyId { get; set; }
        public string DataType { get; set; }
        public string ValidationRegex { get; set; }
        public Boolean Default { get; set; }
        public bool Mandatory { get; set; }
    }

    public class CustomPropertyValue : CustomProperty {
        /// <summary>
        /// Starts as an empty TranslatedProperty, so a new instance can be filled with Add without
        /// a null check; the two classes below do the same.
        /// </summary>
        public TranslatedProperty Value { get; set; } = new TranslatedProperty();
    }

    public class GroupTypeCustomPropertyValue : GroupTypeCustomProperty {
        public TranslatedProperty Value { get; set; } = new TranslatedProperty();
    }

    public class UserCustomPropertyValue : UserCustomProperty {
        public TranslatedProperty Value { get; set; } = new TranslatedProperty();
    }
}
