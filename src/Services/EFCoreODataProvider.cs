using Administration.Data.Models.Structure.Listing;
using Microsoft.EntityFrameworkCore;

namespace Administration.Data.Services
{
    /// <summary>
    /// The EF Core context behind the OData listings of organisations, groups, users and group
    /// memberships. Each set reads its listing table; row-level security in the database limits
    /// the rows to the tenant and organisation hierarchy in session context.
    /// </summary>
    public class EFCoreODataProvider : DbContext
    {
        public EFCoreODataProvider(DbContextOptions<EFCoreODataProvider> options) : base(options)
        {
        }

        public DbSet<ListOrganisation> ListOrganisation { get; set; }
        public DbSet<ListGroup> ListGroup { get; set; }
        public DbSet<ListUser> ListUser { get; set; }
        public DbSet<ListUserGroups> ListUserGroups { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<ListOrganisation>(organisation =>
            {
                organisation.ToTable("OrganisationsListing", "dbo");
                organisation.HasKey(o => o.OrganisationId);
                organisation.OwnsMany(o => o.CustomProperties, property =>
                {
                    property.ToTable("OrganisationCustomPropertiesListing", "dbo");
                    property.WithOwner(p => p.Organisation).HasForeignKey(p => p.OrganisationId);
                    property.HasKey(p => new { p.OrganisationId, p.PropertyName, p.Language });
                });
                organisation.HasMany(o => o.Users).WithOne(u => u.Organisation).HasForeignKey(u => u.OrganisationId);
            });

            modelBuilder.Entity<ListGroup>(group =>
            {
                group.ToTable("GroupsListing", "dbo");
                group.HasKey(g => g.GroupId);
                group.OwnsMany(g => g.CustomProperties, property =>
                {
                    property.ToTable("GroupCustomPropertiesListing", "dbo");
                    property.WithOwner(p => p.Group).HasForeignKey(p => p.GroupId);
                    property.HasKey(p => new { p.GroupId, p.PropertyName, p.Language });
                });
            });

            modelBuilder.Entity<ListUser>(user =>
            {
                user.ToTable("UsersListing", "dbo");
                user.HasKey(u => u.UserId);
                user.OwnsMany(u => u.CustomProperties, property =>
                {
                    property.ToTable("UserCustomPropertiesListing", "dbo");
                    property.WithOwner(p => p.User).HasForeignKey(p => p.UserId);
                    property.HasKey(p => new { p.UserId, p.PropertyName, p.Language });
                });
            });

            modelBuilder.Entity<ListUserGroups>(membership =>
            {
                membership.ToTable("UserGroupsListing", "dbo");
                membership.HasKey(m => new { m.TenantId, m.UserId, m.GroupId });
                membership.HasOne(m => m.User).WithMany(u => u.Groups).HasForeignKey(m => m.UserId);
                membership.HasOne(m => m.Group).WithMany(g => g.Users).HasForeignKey(m => m.GroupId);
            });
        }
    }
}
