/*
 * Lists every firm's payments for the admin, newest first, narrowed by optional name, email,
 * package and day filters. Each filter is added to the query only when it is given. Paging and the
 * response body come from PagedAsync in RepositoryBase.
 */
using DataLayer.Utils;
using EzPrms.Models.PrmsPrmsDbContext;

namespace DataLayer.Repository.AdminRepo.AdminPaymentsRepo
{
    // Every firm's payments, for the admin.
    public class AdminPaymentsRepository : RepositoryBase, IAdminPaymentsRepository
    {
        public AdminPaymentsRepository(PrmsDbContext context) : base(context)
        {
        }

        // startDate and endDate are days: both are taken whole.
        public async Task<ResponseType> ViewAllPayments(int pageNo, int pageSize, string name, string email, string package, DateTime? startDate, DateTime? endDate)
        {
            var query = _context.Payments.AsQueryable();
            if (!string.IsNullOrWhiteSpace(name))
            {
                // Matches the text anywhere in "first last" or in the firm name, ignoring case, so
                // "n sm" finds a user whose full name contains those letters across the space.
                query = query.Where(p => (p.User.FirstName + " " + p.User.LastName).ToLower().Contains(name.ToLower())
                    || p.User.FirmName.ToLower().Contains(name.ToLower()));
            }
            if (!string.IsNullOrWhiteSpace(email))
            {
                query = query.Where(p => p.User.Email.ToLower().Contains(email.ToLower()));
            }
            if (!string.IsNullOrWhiteSpace(package))
            {
                // The package name must match in full, ignoring case, unlike the partial name and
                // email filters.
                query = query.Where(p => p.Package.Name.ToLower() == package.ToLower());
            }
            if (startDate.HasValue)
            {
                // The time part is dropped, so any start on a day includes that day from midnight.
                var start = startDate.Value.Date;
                query = query.Where(p => p.CreatedAt >= start);
            }
            if (endDate.HasValue)
            {
                // The end moves to the next midnight and is compared with <. An end at 15:30 on a
                // day becomes the midnight that starts the following day, so every payment on the
                // end day is included.
                var end = endDate.Value.Date.AddDays(1);
                query = query.Where(p => p.CreatedAt < end);
            }

            var payments = query
                .OrderByDescending(p => p.CreatedAt)
                .Select(p => new
                {
                    p.Id,
                    p.UserId,
                    p.User.FirstName,
                    p.User.LastName,
                    p.User.Email,
                    p.User.FirmName,
                    p.PackageId,
                    PackageName = p.Package.Name,
                    p.Amount,
                    p.Status,
                    p.PaymentIntentId,
                    p.CreatedAt,
                    p.ExpiryDate
                });
            return await PagedAsync(payments, pageNo, pageSize, "Payments found.");
        }
    }
}
