/*
 * The EF Core context with every table of the data layer. OnModelCreating makes email unique and
 * leaves a user's role and package links nullable, clearing them when the linked row is deleted.
 * It deletes a template's coordinates along with the template and joins dashboard reports to firms
 * many-to-many. It also seeds the permission areas and three plans with fixed ids.
 */
using DataLayer.Models;
using Microsoft.EntityFrameworkCore;

namespace EzPrms.Models.PrmsPrmsDbContext
{
    public class PrmsDbContext : DbContext
    {
        public PrmsDbContext(DbContextOptions<PrmsDbContext> options) : base(options)
        {
        }

        public DbSet<User> Users { get; set; }
        public DbSet<Role> Roles { get; set; }
        public DbSet<Permission> Permissions { get; set; }
        public DbSet<AppService> AppServices { get; set; }
        public DbSet<Package> Packages { get; set; }
        public DbSet<Payment> Payments { get; set; }
        public DbSet<StripeSetting> StripeSettings { get; set; }
        public DbSet<PlaceHolder> PlaceHolders { get; set; }
        public DbSet<Coordinate> Coordinates { get; set; }
        public DbSet<PoliceTemplate> PoliceTemplates { get; set; }
        public DbSet<CoverTemplate> CoverTemplates { get; set; }
        public DbSet<MarketingLibrary> MarketingLibraries { get; set; }
        public DbSet<Report> Reports { get; set; }
        public DbSet<Case> Cases { get; set; }
        public DbSet<Passenger> Passengers { get; set; }
        public DbSet<DashboardReport> DashboardReports { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // A second user with the same email fails at the database on save.
            modelBuilder.Entity<User>().HasIndex(u => u.Email).IsUnique();
            // WithMany() gives Role no users collection; deleting a role sets its users' RoleId to
            // null instead of deleting them.
            modelBuilder.Entity<User>().HasOne(u => u.Role).WithMany().HasForeignKey(u => u.RoleId).OnDelete(DeleteBehavior.SetNull);
            modelBuilder.Entity<User>().HasOne(u => u.Package).WithMany().HasForeignKey(u => u.PackageId).OnDelete(DeleteBehavior.SetNull);
            // Coordinate has two nullable template keys; each template owns only the rows carrying
            // its own key and deletes them with itself.
            modelBuilder.Entity<PoliceTemplate>().HasMany(t => t.Coordinates).WithOne().HasForeignKey(c => c.PoliceTemplateId).OnDelete(DeleteBehavior.Cascade);
            modelBuilder.Entity<CoverTemplate>().HasMany(t => t.Coordinates).WithOne().HasForeignKey(c => c.CoverTemplateId).OnDelete(DeleteBehavior.Cascade);
            // No collection is declared on User, so EF Core adds a join table behind
            // DashboardReport.Firms.
            modelBuilder.Entity<DashboardReport>().HasMany(r => r.Firms).WithMany();

            // Ids come from list position: "Files" (i = 0) gets
            // 00000000-0000-0000-0000-000000000001 and "Billing" (i = 9) ends in 000000000010.
            // Reordering or inserting names changes the ids that Permission.AppServiceId stores.
            string[] areas = { "Files", "Cases", "Templates", "Marketing Library", "Placeholders", "Finalized Documents", "Staff", "Roles", "Dashboard", "Billing" };
            modelBuilder.Entity<AppService>().HasData(areas.Select((name, i) => new AppService
            {
                Id = new Guid($"00000000-0000-0000-0000-{i + 1:D12}"),
                Name = name
            }));
            // HasData needs explicit keys, so the plans keep the same ids across migrations.
            modelBuilder.Entity<Package>().HasData(
                new Package { Id = new Guid("00000000-0000-0000-0001-000000000001"), Name = "Basic", Price = 49m, Days = 30, Description = "One month of report processing." },
                new Package { Id = new Guid("00000000-0000-0000-0001-000000000002"), Name = "Standard", Price = 129m, Days = 90, Description = "Three months of report processing." },
                new Package { Id = new Guid("00000000-0000-0000-0001-000000000003"), Name = "Premium", Price = 449m, Days = 365, Description = "A year of report processing." });
        }
    }
}
