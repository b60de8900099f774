/*
 * Collects validation outcomes for an import. ValidationResponse holds one ValidationResult per
 * object plus the id of the stored file, and each result holds its object and a list of typed
 * messages. A result's state is worked out on every read by scanning its messages: any Error
 * message makes it invalid, while warnings and information leave it valid. Messages starts as an
 * empty list, so a result with no messages counts as valid. ValidationResults in the response
 * starts null until it is assigned.
 */
using System.Collections.Generic;
using System.Linq;

namespace Administration.Data.Models.DTO
{
    /// <summary>
    /// Represents a response from a validation operation.
    /// </summary>
    /// <typeparam name="T">The type of the object being validated.</typeparam>
    public class ValidationResponse<T>
    {

        /// <summary>
        /// Gets or sets the list of validation results.
        /// </summary>
        /// <value>
        /// The list of validation results.
        /// </value>
        public List<ValidationResult<T>> ValidationResults { get; set; }

        /// <summary>
        /// Gets or sets the path to the stored excel file.
        /// </summary>
        /// <value>
        /// The identifier of the stored file.
        /// </value>
        public string FileId { get; set; }
    }

    /// <summary>
    /// Represents the result of a validation operation.
    /// </summary>
    /// <typeparam name="T">The type of the object being validated.</typeparam>
    public class ValidationResult<T>
    {
        /// <summary>
        /// Gets or sets the list of validation messages.
        /// </summary>
        /// <value>
        /// The list of validation messages.
        /// </value>
        public List<ValidationMessage> Messages { get; set; } = new();

        /// <summary>
        /// Gets or sets the imported object associated with the validation result.
        /// </summary>
        /// <value>
        /// The imported object associated with the validation result.
        /// </value>
        public T ImportObject { get; set; }

        /// <summary>
        /// Gets a value indicating whether the import associated with the current instance is valid.
        /// </summary>
        /// <value>
        /// true if the import is valid; otherwise, false.
        /// </value>
        public bool IsValid => !HasErrors;

        /// <summary>
        /// Gets a value indicating whether the validation result has any errors.
        /// </summary>
        /// <value>
        /// <c>true</c> if the validation result has errors; otherwise, <c>false</c>.
        /// </value>
        public bool HasErrors => Messages.Any(m => m.MessageType == ValidationMessage.Error);

        /// <summary>
        /// Gets a value indicating whether the validation result has warnings.
        /// </summary>
        /// <value>
        /// <c>true</c> if the validation result has warnings; otherwise, <c>false</c>.
        /// </value>
        public bool HasWarnings => Messages.Any(m => m.MessageType == ValidationMessage.Warning);

        /// <summary>
        /// Gets a value indicating whether the validation result has information.
        /// </summary>
        /// <value>
        /// <c>true</c> if the validation result has information; otherwise, <c>false</c>.
        /// </value>
        public bool HasInformation => Messages.Any(m => m.MessageType == ValidationMessage.Information);
    }

    /// <summary>
    /// Represents a validation message.
    /// </summary>
    public class ValidationMessage
    {
        /// <summary>
        /// Types are compared by exact, case-sensitive string equality, so "error" in lower case is
        /// not counted by HasErrors and is not ranked 3 by GetMessagePriority.
        /// </summary>
        public const string Information = "Information";
        public const string Warning = "Warning";
        public const string Error = "Error";

        /// <summary>
        /// Gets or sets the type of the message.
        /// </summary>
        /// <value>
        /// The type of the message.
        /// </value>
        public string MessageType { get; set; }

        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        /// <value>
        /// The message.
        /// </value>
        public string Message { get; set; }


        /// <summary>
        /// Retrieves the priority of the message based on its message type.
        /// Higher priority messages take precedence over lower priority messages.
        /// </summary>
        /// <returns>Returns an integer representing the priority of the message. Higher values indicate higher priority.</returns>
        public int GetMessagePriority()
        {
            // Maps the three known types to 1, 2 and 3 so messages can be ranked by severity. Any
            // other value, including null, falls through to 4 and so ranks above Error. For
            // example, in a list holding a Warning and an Error, the highest priority found is 3,
            // from the Error.
            return MessageType switch
            {
                Information => 1,
                Warning => 2,
                Error => 3,
                _ => 4,
            };
        }
    }
}
