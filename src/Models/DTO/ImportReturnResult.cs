/*
 * Result of an import: a list of typed messages plus a list of imported objects whose positions
 * match the input records. ImportReturnMessage tags each message with a type string, and three
 * constants are defined for it.
 */
using Administration.Data.Models.Structure.Listing;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Administration.Data.Models.DTO
{
    /// <summary>
    /// Represents the result of an import operation.
    /// </summary>
    public class ImportReturnResult
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ImportReturnResult" /> class.
        /// </summary>
        public ImportReturnResult()
        {
            // Both lists start empty rather than null, so callers can add to them straight away,
            // and an import with nothing to report returns empty lists.
            Messages = new List<ImportReturnMessage>();
            // For example, three records where the second fails give [obj, null, obj], so position
            // 1 still lines up with record 1.
            ImportedObjects = new List<object>();
        }

        /// <summary>
        /// Gets or sets the list of messages associated with the import operation.
        /// </summary>
        /// <value>
        /// The list of messages associated with the import operation.
        /// </value>
        public List<ImportReturnMessage> Messages { get; set; }

        /// <summary>
        /// Gets or sets the list of imported objects.
        /// It is an associated list of the Records which were passed in,
        /// so they will have the same indexing in both lists. 
        /// The object may be null if the import failed. 
        /// </summary>
        public List<object> ImportedObjects { get; set; }
    }

    /// <summary>
    /// MessageType is a free string: only Error, Warning and Success are defined as constants, and
    /// nothing here rejects other values.
    /// </summary>
    public class ImportReturnMessage
    {
        public const string Error = "Error";
        public const string Warning = "Warning";
        public const string Success = "Success";

        public string MessageType { get; set; }
        public string Message { get; set; }
    }
}
