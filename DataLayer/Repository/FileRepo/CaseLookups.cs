using DataLayer.Utils;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;

namespace DataLayer.Repository
{
    // The lookups that finalizing (FileRepo) and downloading (DownloadRepository) share.
    public static class CaseLookups
    {
        // The case with its report.
        public static async Task<Case> GetCaseAsync(PrmsDbContext context, Guid caseId)
        {
            return await context.Cases.Include(c => c.Report).FirstOrDefaultAsync(c => c.Id == caseId);
        }

        public static async Task<CoverTemplate> GetCovertemplateAsync(PrmsDbContext context, Guid coverTemplateId)
        {
            return await context.CoverTemplates.FirstOrDefaultAsync(t => t.Id == coverTemplateId);
        }

        // 200 with the cover template's coordinates (List<Coordinate>, placeholders loaded), or 404.
        // Not tracked: the finalize job changes their box sizes and must not save them.
        public static async Task<ResponseType> GetCoordinatesForCoverTemplate(PrmsDbContext context, Guid coverTemplateId)
        {
            List<Coordinate> coordinates = await context.Coordinates
                .AsNoTracking()
                .Include(c => c.PlaceHolder)
                .Where(c => c.CoverTemplateId == coverTemplateId)
                .OrderBy(c => c.PageNo)
                .ToListAsync();

            if (coordinates.Count == 0)
            {
                return new ResponseType { StatusCode = 404, Title = "Coordinates not found." };
            }
            return new ResponseType { StatusCode = 200, Title = "Coordinates found.", Data = coordinates };
        }
    }
}
