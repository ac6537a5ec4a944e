/*
 * Builds the admin dashboard for all firms or for one firm. DashboardStats gets its time frame
 * from DashboardCounts.Frame and its users from ScopeUsers, then gathers into one
 * ViewDashboardStats: firm totals, per-user counts, users per country and monthly revenue.
 * ScopeUsers returns a query that has not run yet, so each count below is its own database query
 * over the same set of users. RevenueAsync takes that same query and the frame bounds, either of
 * which may be null, and turns them into one entry per calendar month. DownloadFileCountsCsv
 * reuses the frame and the scope for the counts alone.
 */
using DataLayer.Dtos.Dashboard;
using DataLayer.Utils;
using EzPrms.Configurations;
using EzPrms.Models;
using DataLayer.Dtos.AdminDtos;
using DataLayer.Dtos.AdminDtos.DashboardDto;
using DataLayer.Repository.DashboardRepo;
using Microsoft.EntityFrameworkCore;
using System.Globalization;
using EzPrms.Models.PrmsPrmsDbContext;

namespace DataLayer.Repository.AdminRepo.AdminDashboardRepo
{
    public class AdminDashboardRepository : RepositoryBase, IAdminDashboardRepository
    {
        public AdminDashboardRepository(PrmsDbContext context) : base(context)
        {
        }

        public async Task<ResponseType> DashboardStats(string type, DateTime? from, DateTime? to, Guid? organizationId)
        {
            // Any exception from the queries below becomes a 500 response with no data, so a
            // caller never receives partial stats.
            try
            {
                // Start and End can be null; RevenueAsync treats a null side as open-ended.
                var frame = DashboardCounts.Frame(type, from, to);
                var users = ScopeUsers(organizationId);
                var userIds = users.Select(u => u.Id);
                // Firms are the accounts that nobody else created (staff carry their firm's id).
                var firms = users.Where(u => u.OwnerId == null);
                // Read once for the expiry count. A firm counts as renewed when it has two or more
                // payment rows at any time, and as expired when its expiry has passed whatever its
                // status, so one firm can fall in several of the four totals.
                var now = DateTime.UtcNow;

                // The four firm totals are the firms' current state, not bounded by the frame.
                var stats = new ViewDashboardStats
                {
                    ActiveSubscribers = await firms.CountAsync(f => f.Status == UserStatuses.Verified),
                    BlockedSubscribers = await firms.CountAsync(f => f.Status == UserStatuses.Blocked),
                    ExpiredSubscribers = await firms.CountAsync(f => f.PackageExpiry != null && f.PackageExpiry < now),
                    RenewedSubscribers = await firms.CountAsync(f => _context.Payments.Count(p => p.UserId == f.Id) > 1),
                    DashboardDataCounts = await DashboardCounts.CountAsync(_context, userIds, frame.Start, frame.End)
                };

                // Per user of the firms: what each made in the frame.
                var police = await DashboardCounts.PoliceTemplates(_context, userIds, frame.Start, frame.End)
                    .GroupBy(t => t.UserId).Select(g => new { g.Key, Count = g.Count() }).ToDictionaryAsync(g => g.Key, g => g.Count);
                // Like the police templates, cover templates are grouped by creator in the
                // database and turned into a map from user id to count. Users with nothing in the
                // frame are absent from the map.
                var covers = await DashboardCounts.CoverTemplates(_context, userIds, frame.Start, frame.End)
                    .GroupBy(t => t.UserId).Select(g => new { g.Key, Count = g.Count() }).ToDictionaryAsync(g => g.Key, g => g.Count);
                var marketing = await DashboardCounts.MarketingLibraries(_context, userIds, frame.Start, frame.End)
                    .GroupBy(m => m.UserId).Select(g => new { g.Key, Count = g.Count() }).ToDictionaryAsync(g => g.Key, g => g.Count);
                // Finalized cases are credited to the user of the report they belong to.
                var finalized = await DashboardCounts.FinalizedCases(_context, userIds, frame.Start, frame.End)
                    .GroupBy(c => c.Report.UserId).Select(g => new { g.Key, Count = g.Count() }).ToDictionaryAsync(g => g.Key, g => g.Count);
                // Every scoped user is listed, staff as well as firms, sorted by first name and
                // then last name.
                var people = await users.OrderBy(u => u.FirstName).ThenBy(u => u.LastName)
                    .Select(u => new { u.Id, u.FirstName, u.LastName }).ToListAsync();
                // GetValueOrDefault turns an absent id into 0, so a user who made nothing in the
                // frame still gets a row of zeros.
                stats.subscriberStats = people.Select(u => new ViewSubscriberStats
                {
                    UserId = u.Id,
                    FirstName = u.FirstName,
                    LastName = u.LastName,
                    PoliceTemplateCount = police.GetValueOrDefault(u.Id),
                    CoverTemplateCount = covers.GetValueOrDefault(u.Id),
                    MarketingLibraryCount = marketing.GetValueOrDefault(u.Id),
                    FinalizedDocumentsCount = finalized.GetValueOrDefault(u.Id)
                }).ToList();

                // Country totals count every scoped user, staff included, and ignore the frame.
                var countries = await users.GroupBy(u => u.Country).Select(g => new { Country = g.Key, Count = g.Count() }).ToListAsync();
                // Null and empty countries are labelled "Unknown" before sorting, so that label
                // takes its alphabetical place among the real names.
                stats.countryStats = countries
                    .Select(c => new ViewCountryStats { Country = string.IsNullOrEmpty(c.Country) ? "Unknown" : c.Country, UserCount = c.Count })
                    .OrderBy(c => c.Country)
                    .ToList();

                stats.revenueStats = await RevenueAsync(users, frame.Start, frame.End);

                return new ResponseType { StatusCode = 200, Title = "Dashboard stats.", Data = stats };
            }
            catch (Exception)
            {
                return new ResponseType { StatusCode = 500, Title = "Some error occurred." };
            }
        }

        /// <summary>
        /// Returns the same GlobalDashboardDto that DashboardStats puts in DashboardDataCounts, for
        /// the same frame and scope. It has no catch, so a query error reaches the caller.
        /// </summary>
        public async Task<GlobalDashboardDto> DownloadFileCountsCsv(string type, DateTime? from, DateTime? to, Guid? organizationId)
        {
            var frame = DashboardCounts.Frame(type, from, to);
            return await DashboardCounts.CountAsync(_context, ScopeUsers(organizationId).Select(u => u.Id), frame.Start, frame.End);
        }

        // All firms and their staff, or one firm and its staff.
        private IQueryable<User> ScopeUsers(Guid? organizationId)
        {
            // Admins are left out in both branches. An id that matches no account gives an empty
            // set, so the dashboard then shows zeros and an empty revenue list.
            if (organizationId.HasValue)
            {
                return _context.Users.Where(u => !u.IsAdmin && (u.Id == organizationId || u.OwnerId == organizationId));
            }
            return _context.Users.Where(u => !u.IsAdmin);
        }

        // One entry per calendar month of the frame (for all time, from the first payment or package
        // start to now), each over the part of the month inside the frame: expected revenue is the
        // price of every firm package in force then, actual revenue the payments made then.
        private async Task<List<ViewRevenueStats>> RevenueAsync(IQueryable<User> users, DateTime? start, DateTime? end)
        {
            // Only firm packages count. A package's start is taken as its expiry minus the
            // package's current Days. All such packages are loaded whatever the frame and are
            // filtered month by month below.
            var packages = await users.Where(u => u.OwnerId == null && u.PackageId != null && u.PackageExpiry != null)
                .Select(u => new { Expiry = u.PackageExpiry.Value, u.Package.Days, u.Package.Price })
                .ToListAsync();
            var userIds = users.Select(u => u.Id);
            // Unlike packages, payments are bounded by the frame in the database, with the start
            // inclusive and the end exclusive.
            var payments = _context.Payments.Where(p => userIds.Contains(p.UserId));
            if (start.HasValue) payments = payments.Where(p => p.CreatedAt >= start.Value);
            if (end.HasValue) payments = payments.Where(p => p.CreatedAt < end.Value);
            var paid = await payments.Select(p => new { p.CreatedAt, p.Amount }).ToListAsync();

            var now = DateTime.UtcNow;
            // The candidate first dates are payment times and package starts, leaving out any
            // after now. With no start given, the earliest of these opens the range. With no end
            // given, the range closes at now, but only when some such date exists.
            var dataDates = paid.Select(p => p.CreatedAt).Concat(packages.Select(p => p.Expiry.AddDays(-p.Days))).Where(d => d <= now).ToList();
            var first = start ?? (dataDates.Count > 0 ? dataDates.Min() : (DateTime?)null);
            var last = end ?? (dataDates.Count > 0 ? now : (DateTime?)null);

            var revenue = new List<ViewRevenueStats>();
            // An open side with no data to fill it gives an empty list, for example no start and
            // no payments or packages at all.
            if (!first.HasValue || !last.HasValue)
            {
                return revenue;
            }
            // Months run from the first day of the first month for as long as the month begins
            // before last. A frame from mid-March to mid-May gives March from the start day, April
            // whole, and May up to the end day; if first is not before last, there are no entries.
            for (var month = new DateTime(first.Value.Year, first.Value.Month, 1); month < last.Value; month = month.AddMonths(1))
            {
                var windowStart = month > first.Value ? month : first.Value;
                var windowEnd = month.AddMonths(1) < last.Value ? month.AddMonths(1) : last.Value;
                // A package counts in a month whenever its period overlaps the window, at its full
                // price each time. A price of 100 over 60 days that spans three months adds 100 to
                // each of the three. Actual revenue sums the payments whose time falls inside the
                // window.
                revenue.Add(new ViewRevenueStats
                {
                    Month = CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(month.Month),
                    Year = month.Year,
                    ExpectedRevenue = packages.Where(p => p.Expiry.AddDays(-p.Days) < windowEnd && p.Expiry > windowStart).Sum(p => p.Price),
                    ActualRevenue = paid.Where(p => p.CreatedAt >= windowStart && p.CreatedAt < windowEnd).Sum(p => p.Amount)
                });
            }
            return revenue;
        }
    }
}
