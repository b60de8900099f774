/*
 * Base shape for a named custom property with its data type, language, text value and default
 * flag. Owned makes EF Core store it as part of its owner rather than as an entity with its own
 * identity.
 */
using System;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Administration.Data.Models.Structure.Listing
{
    [Owned]
    public class SimpleCustomProperty
    {
        public Guid TenantId { get; set; }

        public string PropertyName { get; set; }

        public string DataType { get; set; }

        [Column(TypeName = "char(5)")]
        [StringLength(5)]
        public string Language { get; set; }

        public string PropertyValue { get; set; }

        public bool Default { get; set; }
    }
}
