using System;

namespace Administration.Data.Models.Structure {
    /// <summary>
    /// External Authentication method exclusive to a user.
    /// </summary>
    public class UserExternalAuthentication : ExternalAuthentication {
        /// <summary>
        /// The authentication method for a single user.
        /// </summary>
        public string SSOIdentifier { get; set; }

        /// <summary>
        /// The last time this account has been logged into using this method
        /// </summary>
        public DateTimeOffset? LastLogin { get; set; }

        /// <summary>
        /// A numeric count of how many times this method has been used.
        /// </summary>
        public int LoginCount { get; set; }
    }
}
