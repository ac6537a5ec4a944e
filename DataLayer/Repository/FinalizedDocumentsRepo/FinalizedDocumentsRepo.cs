/*
 * Lists finalized work and turns stored paths into links. Two paged listings cover whole finalized
 * cases and single passenger documents, each scoped to the caller through the case's report. The
 * link methods pick a path column by type text, drop the paths that IsStored rejects and ask
 * object storage for one link per path. They answer "false" or a shorter list instead of an error.
 * UpdateReportAsync saves a report whether or not it is tracked.
 */
using DataLayer.Utils;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using DataLayer.Dtos.FinalizedDocumentsDto;
using DataLayer.Utils.ObjectStorage;
using EzPrms.Models.Utils;
using Microsoft.EntityFrameworkCore;

namespace DataLayer.Repository.FinalizedDocumentsRepo
{
    public class FinalizedDocumentsRepo : RepositoryBase, IFinalizedDocumentsRepo
    {
        private readonly IObjectStorageService _objectStorageService;

        public FinalizedDocumentsRepo(PrmsDbContext context, IObjectStorageService objectStorageService) : base(context)
        {
            _objectStorageService = objectStorageService;
        }

        // The user's finalized cases, newest first; fileName matches the report or case name,
        // finalizedDate the day of finalization, templateName one of the templates used.
        public async Task<ResponseType> GetAllFinalizedDocuments(Guid userId, int pageNo, int pageSize, string fileName, DateTime? finalizedDate, string templateName)
        {
            // Ownership is checked through the case's report, and only Finalized cases are listed.
            var query = _context.Cases.Where(c => c.Report.UserId == userId && c.Status == CaseFinalizationEnum.Finalized);
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                string name = fileName.Trim().ToLower();
                query = query.Where(c => c.Report.Name.ToLower().Contains(name) || c.CaseName.ToLower().Contains(name));
            }
            if (finalizedDate.HasValue)
            {
                // Example: a date carrying 18:00 becomes that day's midnight, and the filter keeps
                // FinalizedAt from then until the next midnight. FinalizedAt is written from
                // UtcNow, so this is a UTC day.
                DateTime from = finalizedDate.Value.Date;
                DateTime to = from.AddDays(1);
                query = query.Where(c => c.FinalizedAt >= from && c.FinalizedAt < to);
            }
            if (!string.IsNullOrWhiteSpace(templateName))
            {
                string template = templateName.Trim().ToLower();
                // TemplateNames is a comma-joined list searched by substring, so a term can match
                // part of one name or span the comma between two names.
                query = query.Where(c => c.TemplateNames.ToLower().Contains(template));
            }

            // Projected straight into the DTO so only the listed columns are read; the paging runs
            // in PagedAsync.
            var rows = query
                .OrderByDescending(c => c.FinalizedAt)
                .Select(c => new FinalizedDocumentDto
                {
                    CaseId = c.Id,
                    ReportId = c.ReportId,
                    ReportName = c.Report.Name,
                    CaseName = c.CaseName,
                    ClientName = c.ClientName,
                    FinalizedAt = c.FinalizedAt,
                    TemplateNames = c.TemplateNames
                });
            return await PagedAsync(rows, pageNo, pageSize, "Finalized documents found.");
        }

        // The passenger documents of the user's cases, newest first; fileName matches the report,
        // case or passenger name.
        public async Task<ResponseType> GetAllFinalizedIndividualDocuments(Guid userId, int pageNo, int pageSize, string fileName)
        {
            // Passenger rows are not filtered by case status; a passenger document belongs to the
            // user when its case's report does.
            var query = _context.Passengers.Where(p => p.Case.Report.UserId == userId);
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                string name = fileName.Trim().ToLower();
                query = query.Where(p => p.Case.Report.Name.ToLower().Contains(name) || p.Case.CaseName.ToLower().Contains(name) || p.Name.ToLower().Contains(name));
            }

            var rows = query
                .OrderByDescending(p => p.CreatedAt)
                .Select(p => new FinalizedIndividualDocumentDto
                {
                    Id = p.Id,
                    CaseId = p.CaseId,
                    ReportId = p.Case.ReportId,
                    ReportName = p.Case.Report.Name,
                    CaseName = p.Case.CaseName,
                    Name = p.Name,
                    FilePath = p.FilePath,
                    CoverLetterPath = p.CoverLetterPath,
                    CreatedAt = p.CreatedAt
                });
            return await PagedAsync(rows, pageNo, pageSize, "Finalized documents found.");
        }

        // A link to the case's finalized document ("case") or cover letter ("coverletter"), or
        // "false" when there is none.
        public async Task<string> GetFinalizedDocumentLinkById(Guid caseId, string type)
        {
            // Read without tracking, since only path columns are used.
            var myCase = await _context.Cases.AsNoTracking().FirstOrDefaultAsync(c => c.Id == caseId);
            if (myCase == null)
            {
                // A missing case answers "false" just like a missing file, so callers get the same
                // answer for both.
                return "false";
            }
            // Any type other than "case" or "coverletter" gives a null path and so the "false"
            // answer.
            string path = type == "case" ? myCase.FinalizedDocumentPath : type == "coverletter" ? myCase.CoverTempaltePath : null;
            if (!IsStored(path))
            {
                return "false";
            }
            return await _objectStorageService.GetObject(path, 30);
        }

        public async Task<Report> GetReportAsync(Guid reportId)
        {
            return await _context.Reports.FirstOrDefaultAsync(r => r.Id == reportId);
        }

        // Links to the report's finalized documents ("case"), cover letters ("coverletter") or
        // the marketing documents used ("marketinglibrary", each once), in case order.
        public async Task<List<string>> GetFinalizedCasesLinks(Guid reportId, string type)
        {
            // Ordered like GetCasePathsAsync, by creation time and then by name.
            var cases = await _context.Cases
                .AsNoTracking()
                .Where(c => c.ReportId == reportId && c.Status == CaseFinalizationEnum.Finalized)
                .OrderBy(c => c.CreatedAt).ThenBy(c => c.CaseName)
                .ToListAsync();

            List<string> paths;
            if (type == "case")
            {
                paths = cases.Select(c => c.FinalizedDocumentPath).ToList();
            }
            else if (type == "coverletter")
            {
                paths = cases.Select(c => c.CoverTempaltePath).ToList();
            }
            else if (type == "marketinglibrary")
            {
                // Each case holds a comma-joined list written by MarkFinalizedAsync; splitting it
                // and applying Distinct return a document shared by several cases only once.
                paths = cases
                    .Where(c => !string.IsNullOrEmpty(c.MarketingLibraryPaths))
                    .SelectMany(c => c.MarketingLibraryPaths.Split(','))
                    .Distinct()
                    .ToList();
            }
            else
            {
                paths = new List<string>();
            }

            var links = new List<string>();
            // Links are fetched one at a time in path order, and skipped paths mean the list can
            // be shorter than the number of cases.
            foreach (string path in paths.Where(IsStored))
            {
                links.Add(await _objectStorageService.GetObject(path, 30));
            }
            return links;
        }

        public async Task<ResponseType> UpdateReportAsync(Report report)
        {
            // As in DownloadRepository, only a detached report is attached with Update, which
            // marks all its columns as modified.
            if (_context.Entry(report).State == EntityState.Detached)
            {
                _context.Reports.Update(report);
            }
            await _context.SaveChangesAsync();
            return new ResponseType { StatusCode = 200, Title = "Report updated successfully." };
        }

        // The finalize job stores "false" for a document it could not save.
        private static bool IsStored(string path)
        {
            return !string.IsNullOrEmpty(path) && path != "false";
        }
    }
}
