using DataLayer.Utils;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;

namespace DataLayer.Repository
{
    // What the repositories share: the DbContext, the user lookup the services call before a
    // password-checked delete, and the paged answer.
    public abstract class RepositoryBase
    {
        protected readonly PrmsDbContext _context;

        protected RepositoryBase(PrmsDbContext context)
        {
            _context = context;
        }

        public async Task<User> GetUserAsync(Guid userId)
        {
            return await _context.Users.FirstOrDefaultAsync(u => u.Id == userId);
        }

        // pageNo starts at 0; answers the page with totalCount, totalPages, pageNo and pageSize.
        protected static async Task<ResponseType> PagedAsync<T>(IQueryable<T> query, int pageNo, int pageSize, string title)
        {
            var totalCount = await query.CountAsync();
            var items = await query.Skip(pageNo * pageSize).Take(pageSize).ToListAsync();
            return new ResponseType
            {
                StatusCode = 200,
                Title = title,
                Data = new
                {
                    hasNextPage = totalCount > (pageNo + 1) * pageSize,
                    hasPreviousPage = pageNo > 0,
                    pageNo,
                    totalCount,
                    totalPages = pageSize > 0 ? (int)Math.Ceiling(totalCount / (double)pageSize) : 0,
                    pageSize,
                    items
                }
            };
        }
    }
}
