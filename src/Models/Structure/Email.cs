using System;

namespace Administration.Data.Models.Structure {
    public class Email {
        /// <summary>
        /// Email Address
        /// </summary>
        public required string EmailAddress { get; set; }

        /// <summary>
        /// Date When email was initially linked to this account.
        /// </summary>
        public DateTimeOffset DateCreated { get; set; }

        /// <summary>
        /// Last Datetime when email was verified.  Email must always be verified before use, but can be reverified anytime later.
        /// </summary>
        public DateTimeOffset? VerifiedDate { get; set; }

        /// <summary>
        /// True if this is the primary way to contact this user
        /// </summary>
        public bool Primary { get; set; }

        /// <summary>
        /// IF email has been verified.  Must always be True or email can not be used.
        /// </summary>
        public bool Verified { get; set; }
    }
}
