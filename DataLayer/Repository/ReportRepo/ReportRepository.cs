/*
 * Stores and removes uploaded police reports with their cases, and reads a template's coordinates,
 * all through the shared DbContext. Each method answers a ResponseType whose StatusCode carries
 * the outcome (200, or 404 for a missing template or report) instead of throwing. UploadReport
 * builds the report and its cases as one object graph that a single SaveChangesAsync inserts.
 * Cancel and Avoid load the report with its cases included before removing rows, so the removed
 * cases are already tracked entities.
 */
using DataLayer.Dtos.ReportDto;
using DataLayer.Utils;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using DataLayer.Configurations;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace DataLayer.Repository.ReportRepo
{
    public class ReportRepository : RepositoryBase, IReportRepository
    {
        public ReportRepository(PrmsDbContext context) : base(context)
        {
        }

        // 200 with the template's coordinates (List<Coordinate>, placeholders loaded), or 404.
        public async Task<ResponseType> GetCoordinatesForTemplate(Guid policeTemplateId)
        {
            // Existence is checked first so that an unknown template answers 404. A known template
            // with no coordinates still answers 200 with an empty list.
            if (!await _context.PoliceTemplates.AnyAsync(t => t.Id == policeTemplateId))
            {
                return new ResponseType { StatusCode = 404, Title = "Template not found." };
            }

            // Coordinates come back page by page, and within a page in creation order. The Include
            // loads each coordinate's placeholder in the same query.
            List<Coordinate> coordinates = await _context.Coordinates
                .Include(c => c.PlaceHolder)
                .Where(c => c.PoliceTemplateId == policeTemplateId)
                .OrderBy(c => c.PageNo).ThenBy(c => c.CreatedAt)
                .ToListAsync();

            return new ResponseType { StatusCode = 200, Title = "Coordinates found.", Data = coordinates };
        }

        // Saves the report and one case per extracted case; answers the report's id.
        public async Task<ResponseType> UploadReport(UploadReportDto uploadReportDto, Guid userId)
        {
            // ExtractedAutomatically counts the case DTOs sent, while TotalCases is taken as
            // given, so the two can differ. For example, 10 total cases sent with 7 case DTOs
            // stores 10 and 7.
            var report = new Report
            {
                Name = uploadReportDto.ReportName,
                FilePath = uploadReportDto.FilePath,
                PoliceTemplateId = uploadReportDto.PoliceTemplateId,
                UserId = userId,
                ReportDate = uploadReportDto.ReportDate,
                TotalPages = uploadReportDto.TotalPages,
                TotalCases = uploadReportDto.TotalCases,
                ExtractedAutomatically = uploadReportDto.uploadCaseDtos.Count,
                CreatedAt = DateTime.UtcNow
            };

            foreach (var caseDto in uploadReportDto.uploadCaseDtos)
            {
                report.Cases.Add(new Case
                {
                    CaseName = caseDto.CaseName,
                    FilePath = caseDto.FilePath,
                    Pages = caseDto.Pages,
                    CaseNo = caseDto.CaseNo,
                    ClientName = caseDto.ClientName,
                    ExtractedData = JsonConvert.SerializeObject(caseDto.extracteddata ?? new Dictionary<string, string>()),
                    ExtraData = "[]",
                    CaseExtractionMethod = CaseExtractionMethod.Automatic,
                    // The service has already started the case's upload.
                    IsProcessing = false,
                    CreatedAt = DateTime.UtcNow
                });
            }

            _context.Reports.Add(report);
            // This one save inserts the report and all of its cases. report.Id is read only after
            // the save.
            await _context.SaveChangesAsync();

            return new ResponseType { StatusCode = 200, Title = "Report uploaded successfully.", Data = report.Id };
        }

        // The upload is called off: the report and its cases go.
        public async Task<ResponseType> Cancel(Guid reportId)
        {
            var report = await _context.Reports.Include(r => r.Cases).FirstOrDefaultAsync(r => r.Id == reportId);
            if (report == null)
            {
                return new ResponseType { StatusCode = 404, Title = "Report not found." };
            }

            // The included cases are marked for removal along with the report, and the single save
            // below deletes both.
            _context.Cases.RemoveRange(report.Cases);
            _context.Reports.Remove(report);
            await _context.SaveChangesAsync();

            return new ResponseType { StatusCode = 200, Title = "Report cancelled successfully." };
        }

        // Drops the listed cases from the user's report and lowers its case counts.
        public async Task<ResponseType> Avoid(AvoidReportDto dto, Guid userId)
        {
            // The lookup matches both the report id and the owning user, so another user's report
            // answers 404.
            var report = await _context.Reports.Include(r => r.Cases).FirstOrDefaultAsync(r => r.Id == dto.ReportId && r.UserId == userId);
            if (report == null)
            {
                return new ResponseType { StatusCode = 404, Title = "Report not found." };
            }

            // Ids in CaseIds that are not among this report's cases are ignored. The Data answered
            // counts only the cases that matched.
            var cases = report.Cases.Where(c => dto.CaseIds.Contains(c.Id)).ToList();
            foreach (var item in cases)
            {
                if (item.CaseExtractionMethod == CaseExtractionMethod.Manual)
                {
                    // Each removed case lowers the counter for its own extraction method. Math.Max
                    // stops a counter at zero, so removing three automatic cases when
                    // ExtractedAutomatically is 2 leaves it at 0, not -1.
                    report.ExtractedManually = Math.Max(0, report.ExtractedManually - 1);
                }
                else
                {
                    report.ExtractedAutomatically = Math.Max(0, report.ExtractedAutomatically - 1);
                }
            }
            // TotalCases drops by the number of matched cases and is floored at zero. For example,
            // 5 total with 2 matched gives 3.
            report.TotalCases = Math.Max(0, report.TotalCases - cases.Count);
            _context.Cases.RemoveRange(cases);
            await _context.SaveChangesAsync();

            return new ResponseType { StatusCode = 200, Title = "Cases avoided successfully.", Data = cases.Count };
        }
    }
}
