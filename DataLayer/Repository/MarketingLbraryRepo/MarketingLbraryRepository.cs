/*
 * Stores and reads a user's marketing library entries, rows that pair a name with a file path,
 * through the context inherited from RepositoryBase. Uploading saves a new row, and deleting
 * removes one and hands back its file path. The paged list reads only the given user's rows,
 * filtered through TemplateHelper.Filter and shown newest first. The drop-down list returns just
 * ids and names ordered by name. Lookups by id answer 404 when no row matches.
 */
using DataLayer.Dtos.MarketingLibraryDto;
using DataLayer.Utils;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using DataLayer.Repository.PoliceTemplateRepo;
using Microsoft.EntityFrameworkCore;

namespace DataLayer.Repository.MarketingLbraryRepo
{
    public class MarketingLbraryRepository : RepositoryBase, IMarketingLbraryRepository
    {
        public MarketingLbraryRepository(PrmsDbContext context) : base(context)
        {
        }

        public async Task<ResponseType> UploadMarketingLibraryTemplate(CreateMarketingLibraryDto createMarketingLibraryDto, Guid userId, string templateName)
        {
            // The name falls back to templateName when the dto's name is null, empty or only
            // whitespace, so a name of "  " is stored as templateName.
            var marketingLibrary = new MarketingLibrary
            {
                Name = string.IsNullOrWhiteSpace(createMarketingLibraryDto.Name) ? templateName : createMarketingLibraryDto.Name,
                FilePath = createMarketingLibraryDto.FilePath,
                UserId = userId,
                CreatedAt = DateTime.UtcNow
            };
            _context.MarketingLibraries.Add(marketingLibrary);
            await _context.SaveChangesAsync();

            return new ResponseType
            {
                StatusCode = 200,
                Title = "Marketing library uploaded successfully.",
                Data = marketingLibrary
            };
        }

        public async Task<ResponseType> DeleteMarketingLibraryById(Guid marketingLibraryId)
        {
            var marketingLibrary = await _context.MarketingLibraries.FirstOrDefaultAsync(m => m.Id == marketingLibraryId);
            if (marketingLibrary == null)
            {
                return new ResponseType { StatusCode = 404, Title = "Marketing library not found." };
            }

            _context.MarketingLibraries.Remove(marketingLibrary);
            await _context.SaveChangesAsync();

            // The removed row's file path is returned in a DeleteMarketingLibraryDto, because the
            // row itself is gone once SaveChangesAsync returns.
            return new ResponseType
            {
                StatusCode = 200,
                Title = "Marketing library deleted successfully.",
                Data = new DeleteMarketingLibraryDto { FilePath = marketingLibrary.FilePath }
            };
        }

        // filterBy and the created range work as for templates (2 = file path, otherwise name).
        public async Task<ResponseType> GetAllMarketingLibrary(Guid userId, int pageNo, int pageSize, string query, int filterBy, string fromCreate, string toCreate)
        {
            // No update range is passed, so Filter's fromUpdate and toUpdate stay null. They fail
            // DateTime.TryParse and add no condition on UpdatedAt.
            var libraries = TemplateHelper.Filter(_context.MarketingLibraries.Where(m => m.UserId == userId), query, filterBy, fromCreate, toCreate)
                .OrderByDescending(m => m.CreatedAt);
            return await PagedAsync(libraries, pageNo, pageSize, "Marketing library found.");
        }

        public async Task<ResponseType> GetMarketingLibraryById(Guid marketingLibraryId)
        {
            var marketingLibrary = await _context.MarketingLibraries.FirstOrDefaultAsync(m => m.Id == marketingLibraryId);
            if (marketingLibrary == null)
            {
                return new ResponseType { StatusCode = 404, Title = "Marketing library not found." };
            }

            return new ResponseType { StatusCode = 200, Title = "Marketing library found.", Data = marketingLibrary };
        }

        // All of the user's, for a drop-down.
        public async Task<ResponseType> GetAllMarketingLibrary(Guid userId)
        {
            var libraries = await _context.MarketingLibraries.Where(m => m.UserId == userId)
                .OrderBy(m => m.Name)
                .Select(m => new { m.Id, m.Name })
                .ToListAsync();
            return new ResponseType { StatusCode = 200, Title = "Marketing library found.", Data = libraries };
        }
    }
}
