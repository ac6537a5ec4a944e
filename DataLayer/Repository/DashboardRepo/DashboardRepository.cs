/*
 * Builds dashboard counts for one user. DashboardStats first confirms that the user exists. It
 * then wraps the counts in a 200 response and turns any exception into a 500.
 * DownloadFileCountsCsv returns the bare counts without that check. Both go through CountsAsync,
 * which turns type, from and to into a time frame and hands DashboardCounts a query of user ids.
 */
using DataLayer.Dtos.Dashboard;
using DataLayer.Utils;
using Microsoft.EntityFrameworkCore;
using EzPrms.Models.PrmsPrmsDbContext;

namespace DataLayer.Repository.DashboardRepo
{
    public class DashboardRepository : RepositoryBase, IDashboardRepository
    {
        public DashboardRepository(PrmsDbContext context) : base(context)
        {
        }

        public async Task<ResponseType> DashboardStats(string type, DateTime? from, DateTime? to, Guid? userId)
        {
            try
            {
                // A null id fails here before the database is asked, and an unknown id fails on
                // the lookup.
                if (userId == null || !await _context.Users.AnyAsync(u => u.Id == userId))
                {
                    return new ResponseType { StatusCode = 404, Title = "User not found." };
                }
                return new ResponseType
                {
                    StatusCode = 200,
                    Title = "Dashboard stats.",
                    Data = await CountsAsync(type, from, to, userId)
                };
            }
            catch (Exception)
            {
                return new ResponseType { StatusCode = 500, Title = "Some error occurred." };
            }
        }

        public async Task<GlobalDashboardDto> DownloadFileCountsCsv(string type, DateTime? from, DateTime? to, Guid? userId)
        {
            return await CountsAsync(type, from, to, userId);
        }

        // One user's own data.
        private Task<GlobalDashboardDto> CountsAsync(string type, DateTime? from, DateTime? to, Guid? userId)
        {
            var frame = DashboardCounts.Frame(type, from, to);
            // With a null userId this matches no user, so the CSV path gets counts over no one.
            var userIds = _context.Users.Where(u => u.Id == userId).Select(u => u.Id);
            return DashboardCounts.CountAsync(_context, userIds, frame.Start, frame.End);
        }
    }
}
