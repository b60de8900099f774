using Administration.Data.Services;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Administration.Data.Tests;

public class EFCoreODataProviderTests
{
    [Fact]
    public void ListingQuery_TranslatesToSqlOverTheListingTables()
    {
        var options = new DbContextOptionsBuilder<EFCoreODataProvider>()
            .UseSqlServer("Server=localhost;Database=Administration;Integrated Security=true").Options;
        using var context = new EFCoreODataProvider(options);
        var groupId = Guid.NewGuid();

        var sql = context.ListUser
            .Include(u => u.CustomProperties)
            .Where(u => u.Groups.Any(g => g.GroupId == groupId) && u.Organisation.Name == "North")
            .OrderBy(u => u.LastName)
            .ToQueryString();

        Assert.Contains("FROM [dbo].[UsersListing]", sql);
        Assert.Contains("[dbo].[UserGroupsListing]", sql);
        Assert.Contains("[dbo].[OrganisationsListing]", sql);
        Assert.Contains("[dbo].[UserCustomPropertiesListing]", sql);
        Assert.NotNull(context.Model.FindEntityType(typeof(Models.Structure.Listing.ListGroup))?.FindNavigation("CustomProperties"));
    }
}
