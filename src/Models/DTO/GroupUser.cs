using System;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Administration.Data.Models.DTO
{
    /// <summary>
    /// Represents a record of a group associated with a user.
    /// </summary>
    public class GroupUser
    {
        /// <summary>
        /// Gets or sets the groupid
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Guid? GroupId { get; set; }

        /// <summary>
        /// Gets or sets the user id
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Guid? UserId { get; set; }

        /// <summary>
        /// Gets or sets the GroupRoleId.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Guid? GroupRoleId { get; set; }
    }
}
