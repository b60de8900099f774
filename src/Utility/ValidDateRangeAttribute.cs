using System.ComponentModel.DataAnnotations;

namespace Administration.Data.Utility
{
    /// <summary>
    /// Checks a start date held as text against the end date in another property: the record fails
    /// when a given date does not parse, or when the start is not earlier than the end. An empty
    /// date is not an error.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ValidDateRangeAttribute : ValidationAttribute
    {
        private readonly string _otherPropertyName;

        public ValidDateRangeAttribute(string otherPropertyName)
        {
            _otherPropertyName = otherPropertyName;
        }

        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            var other = validationContext.ObjectType.GetProperty(_otherPropertyName)?.GetValue(validationContext.ObjectInstance);
            var start = value as string;
            var end = other as string;
            DateTimeOffset startDate = default, endDate = default;

            if ((!string.IsNullOrEmpty(start) && !DateTimeOffset.TryParse(start, out startDate))
                || (!string.IsNullOrEmpty(end) && !DateTimeOffset.TryParse(end, out endDate))
                || (!string.IsNullOrEmpty(start) && !string.IsNullOrEmpty(end) && startDate >= endDate))
            {
                return new ValidationResult(FormatErrorMessage(validationContext.DisplayName), new[] { validationContext.MemberName });
            }

            return ValidationResult.Success;
        }
    }
}
