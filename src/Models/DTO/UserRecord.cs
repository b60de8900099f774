using Administration.Data.Contracts;
using Administration.Data.Models.Structure;
using Administration.Data.Utility;
using Microsoft.IdentityModel.Tokens;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;

namespace Administration.Data.Models.DTO
{
    /// <summary>
    /// Represents a user record.
    /// </summary>
    public class UserRecord : IImportRecord
    {
        /// <summary>
        /// Gets or sets the UserIdentifier.
        /// </summary>
        /// <value>
        /// The user identifier.
        /// </value>
        public string UserIdentifier { get; set; }

        /// <summary>
        /// Gets or sets the FirstName.
        /// </summary>
        [Required(ErrorMessage = "First name is required.")]
        public TranslatedProperty FirstName { get; set; }

        /// <summary>
        /// Gets or sets the LastName.
        /// </summary>
        [Required(ErrorMessage = "Last name is required.")]
        public TranslatedProperty LastName { get; set; }

        /// <summary>
        /// Gets or sets the PrimaryEmail.
        /// </summary>
        [Required(ErrorMessage = "Email is required.")]
        [RegularExpression(@"^[a-zA-Z0-9._%'+-]+@[a-zA-Z0-9.-]+\.[a-zA-Z]{2,}$",
            ErrorMessage = "Email cannot contain invalid special characters.")]
        public string Email { get; set; }

        /// <summary>
        /// Gets or sets the organisation reference.
        /// </summary>
        [Required(ErrorMessage = "OrgReference: Organisation Reference is required.")]
        public string OrgReference {  get; set; }

        /// <summary>
        /// Gets or sets the MainRole.
        /// </summary>
        [Required(ErrorMessage = "Main Role is required.")]
        public string MainRole { get; set; }

        /// <summary>
        /// Gets or sets the UserStatusName.
        /// </summary>
        public string UserStatusName { get; set; }

        /// <summary>
        /// Gets or sets the ExternalIdentifier.
        /// </summary>
        public string ExternalIdentifier { get; set; }

        /// <summary>
        /// Gets or sets the Reference.
        /// </summary>
        public string Reference { get; set; }

        /// <summary>
        /// Gets or sets the Send verification.
        /// </summary>
        [Required(ErrorMessage = "Send verification is required.")]
        public bool SendVerification { get; set; }

        /// <summary>
        /// Gets or sets the Group ids this user will be a member of.
        /// </summary>
        [ExcelIgnore]
        public List<Guid?> GroupIds { get; set; }

        /// <summary>
        /// Gets or sets the use group role dicitionary.
        /// </summary>
        [ExcelIgnore]
        public Dictionary<Guid, Guid?> GroupRoleIdDictionary { get; set; } = new();


        /// <summary>
        /// Gets or sets the OrganisationId.
        /// </summary>
        [Required]
        [ExcelIgnore]
        public Guid OrganisationId { get; set; }

        /// <summary>
        /// Gets or sets the UserStatusId.
        /// </summary>
        [ExcelIgnore]
        public Guid? UserStatusId { get; set; }

        /// <summary>
        /// Gets or sets the RoleId.
        /// </summary>
        [Required]
        [ExcelIgnore]
        public Guid RoleId { get; set; }

        /// <summary>
        /// Gets or sets the UserId.
        /// </summary>
        [ExcelIgnore]
        public Guid? UserId { get; set; }

        /// <summary>
        /// Trims surrounding whitespace from OrgReference in place and returns it, so the stored
        /// property changes as well as the result. For example, " HQ " is returned and stored as
        /// "HQ". GetGroupReference is not defined here, so calls through IImportRecord get the
        /// interface default of null.
        /// </summary>
        public string GetOrganisationReference()
        {
            // The guard keeps Trim from being called on null; an empty string skips the assignment
            // and is returned as it is.
            if (!OrgReference.IsNullOrEmpty())
            {
                OrgReference = OrgReference.Trim();
            }
            return OrgReference;
        }

        /// <summary>
        /// Gets or sets a boolean determining if the use is archived.
        /// </summary>
        [ExcelIgnore]
        public bool Archived { get; set; }

        /// <summary>
        /// Gets or sets the Integrated.
        /// </summary>
        [ExcelIgnore]
        public bool Integrated { get; set; }

        /// <summary>
        /// Gets or sets a boolean that determins if tthe user is verified.
        /// </summary>
        [ExcelIgnore]
        public bool Verified { get; set; }

        /// <summary>
        /// Gets or sets a boolean tha determines if terms and conditions
        /// are accepted.
        /// </summary>
        [ExcelIgnore]
        public bool TermsAccepted { get; set; }

        /// <summary>
        /// Gets or sets the path to the use profile image.
        /// </summary>
        [ExcelIgnore]
        public string ProfileImagePath { get; set; }


        /// <summary>
        /// Gets or sets the external authorisations.
        /// </summary>
        [ExcelIgnore]
        public List<UserExternalAuthentication> UserExternalAuthentications { get; set; }

        /// <summary>
        /// Gets or sets the custom property values.
        /// </summary>
        public List<UserCustomPropertyValue> CustomProperties { get; set; } = new();

        /// <summary>
        /// Gets or sets a dictionary of group roles mapping group ids to role ids.
        /// </summary>
        [ExcelIgnore]
        public Dictionary<string, string> GroupRoleDictionary { get; set; } = new();
    }
}
