/*
 * Runs data-annotation validation over a GroupRecord whose only varying fields are the start and
 * end dates, and checks which date pairs pass or fail.
 */
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;
using System.ComponentModel.DataAnnotations;
using Xunit;

namespace Administration.Data.Tests;

public class GroupRecordValidationTests
{
    /// <summary>
    /// Fills every other required field so that only the date rule can produce errors; passing true
    /// validates all properties, not just the Required ones.
    /// </summary>
    private static List<string> Errors(string start, string end)
    {
        var record = new GroupRecord
        {
            Name = new TranslatedProperty { ["English"] = "Cohort A" },
            OrgReference = "ORG1",
            GroupTypeName = "Cohort",
            StartDate = start,
            EndDate = end
        };
        var results = new List<System.ComponentModel.DataAnnotations.ValidationResult>();
        Validator.TryValidateObject(record, new ValidationContext(record), results, true);
        return results.Select(r => r.ErrorMessage).ToList();
    }

    [Fact]
    public void StartDate_MustParseAndComeBeforeTheEndDate()
    {
        const string message = "Invalid date format or start date is not earlier than end date.";

        Assert.Empty(Errors("2025-01-01", "2025-06-30"));
        // An empty start or a null end skips the comparison, while equal dates fail because the
        // start must be strictly earlier.
        Assert.Empty(Errors("", "2025-06-30"));
        Assert.Empty(Errors("2025-01-01", null));
        Assert.Equal(new[] { message }, Errors("2025-06-30", "2025-01-01"));
        Assert.Equal(new[] { message }, Errors("2025-01-01", "2025-01-01"));
        Assert.Equal(new[] { message }, Errors("not a date", "2025-01-01"));
        Assert.Equal(new[] { message }, Errors("2025-01-01", "31/31/2025"));
    }
}
