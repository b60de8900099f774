/*
 * Describes one group row read from an import spreadsheet and checked through data annotations.
 * Name, organisation reference and group type name are required, and ValidDateRange compares
 * StartDate with EndDate. Both dates stay as strings, so a badly formatted date still reads in and
 * is reported as a validation message rather than failing the read. Properties marked ExcelIgnore
 * hold resolved ids and a flag alongside the sheet values. Through IImportRecord the record
 * supplies a trimmed organisation reference, and GetGroupReference keeps the interface default of
 * null.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.Structure;
using Administration.Data.Utility;
using Microsoft.IdentityModel.Tokens;
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;

namespace Administration.Data.Models.DTO
{
    /// <summary>
    /// Represents a group record.
    /// </summary>
    public class GroupRecord : IImportRecord
    {
        /// <summary>
        /// Gets or sets the group identifier.
        /// </summary>
        /// <value>
        /// The group identifier.
        /// </value>
        public string GroupIdentifier { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        [Required(ErrorMessage = "Name is required.")]
        public TranslatedProperty Name { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        public TranslatedProperty Description { get; set; }

        /// <summary>
        /// Gets or sets the StartDate.
        /// </summary>
        [ValidDateRange("EndDate", ErrorMessage = "Invalid date format or start date is not earlier than end date.")]
        public string StartDate { get; set; }

        /// <summary>
        /// Gets or sets the EndDate.
        /// </summary>
        public string EndDate { get; set; }

        /// <summary>
        /// Gets or sets the organisation reference.
        /// </summary>
        [Required(ErrorMessage = "Organisation SystemId is required.")]
        public string OrgReference { get; set; }

        /// <summary>
        /// Gets or sets the Name of the grouip type.
        /// </summary>
        [Required(ErrorMessage = "Group Type name is required.")]
        public string GroupTypeName { get; set; }


        /// <summary>
        /// Gets or sets the Id of the group to which this 
        /// record will be imported into. 
        /// </summary>
        [ExcelIgnore]
        public Guid? GroupId { get; set; }

        /// <summary>
        /// Nullable, so a record can exist before its group type id is known; OrganisationId below
        /// is not nullable and so always holds some value.
        /// </summary>
        [ExcelIgnore]
        public Guid? GroupTypeId { get; set; }

        [ExcelIgnore]
        public Guid OrganisationId { get; set; }

        [ExcelIgnore]
        public bool Integrated { get; set; }

        /// <summary>
        /// Trims surrounding whitespace from OrgReference in place and returns it, so later reads
        /// of the property also see the trimmed value. For example, "  ORG1 " becomes "ORG1" both
        /// as the result and in the property.
        /// </summary>
        public string GetOrganisationReference()
        {
            // The check keeps Trim from being called on null; null and empty values are returned
            // unchanged.
            if (!OrgReference.IsNullOrEmpty())
            {
                OrgReference = OrgReference.Trim();
            }
            return OrgReference;
        }
    }
}
