/*
 * Holds one user status with its display colour, along with constants for the default status.
 */
using System;

namespace Administration.Data.Models.Structure
{
    public class UserStatus : DefaultProperties
    {
        public const string Active = "Active";
        public const string ActiveColour = "#8bc34a";
        /// <summary>
        /// A JSON array holding the single default status, built from Active and ActiveColour so
        /// both values stay in step with the constants above.
        /// </summary>
        public const string DefaultJson = "[{\"name\":\"Active\", \"colour\":\"" + ActiveColour + "\"}]";

        public Guid UserStatusId { get; set; }
        public string Colour { get; set; }
        public bool? IsInUse { get; set; }
    }
}
