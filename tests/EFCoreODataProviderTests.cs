/*
 * Checks two things about the EF Core context without reaching a database. First, a listing query
 * that filters on group and organisation and includes custom properties must render SQL naming the
 * four listing tables. Second, the scoped factory must dispose the context it was handed when the
 * connection fails to open; a recording factory stands in for the registered one so the test can
 * inspect that context afterwards.
 */
using Administration.Data.EFCore;
using Administration.Data.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Administration.Data.Tests;

public class EFCoreODataProviderTests
{
    [Fact]
    public void ListingQuery_TranslatesToSqlOverTheListingTables()
    {
        // The connection string is never opened, because ToQueryString only needs the SQL Server
        // provider to render the SQL text.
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
        // Beyond the SQL, the model must give ListGroup a CustomProperties navigation, which the
        // query above does not use.
        Assert.NotNull(context.Model.FindEntityType(typeof(Models.Structure.Listing.ListGroup))?.FindNavigation("CustomProperties"));
    }

    [Fact]
    public void ScopedFactory_DisposesTheContext_WhenItsConnectionCannotBeOpened()
    {
        var contexts = new Contexts();
        using var library = new Library(replace: s => s.AddSingleton<IDbContextFactory<EFCoreODataProvider>>(contexts));

        Assert.ThrowsAny<InvalidOperationException>(() => library.Get<EFCoreODataProviderScopedFactory>().CreateDbContext());
        // Reading Model on a disposed context throws ObjectDisposedException, so this proves that
        // the single context made was disposed after the failed open.
        Assert.Throws<ObjectDisposedException>(() => Assert.Single(contexts.Made).Model);
    }

    /// <summary>
    /// Keeps every context it hands out, newest last, so the test can check afterwards whether the
    /// scoped factory disposed it.
    /// </summary>
    private sealed class Contexts : IDbContextFactory<EFCoreODataProvider>
    {
        public List<EFCoreODataProvider> Made { get; } = new();

        public EFCoreODataProvider CreateDbContext()
        {
            Made.Add(new EFCoreODataProvider(new DbContextOptionsBuilder<EFCoreODataProvider>().UseSqlServer("Server=localhost").Options));
            return Made[^1];
        }
    }
}
