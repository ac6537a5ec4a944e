/*
 * Serves case downloads. Each action loads the case, and the cover template when needed, through
 * CaseLookups. It answers 404 when a record is missing and otherwise returns a storage link for
 * the file's path. The case is checked before the template, so a missing case is reported even
 * when the template is also missing. The lookups are thin wrappers over CaseLookups, which
 * FileRepo also uses. UpdateCaseAsync saves a case whether or not this context tracks it.
 */
using DataLayer.Dtos.DownloadDtos;
using DataLayer.Utils;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using DataLayer.Utils.ObjectStorage;
using Microsoft.EntityFrameworkCore;

namespace DataLayer.Repository.DownloadRepo
{
    public class DownloadRepository : RepositoryBase, IDownloadRepository
    {
        private readonly IObjectStorageService _objectStorageService;

        public DownloadRepository(PrmsDbContext context, IObjectStorageService objectStorageService) : base(context)
        {
            _objectStorageService = objectStorageService;
        }

        // A link to the case's PDF.
        public async Task<ResponseType> DownloadPoliceReport(DownloadPoliceReportDto downloadPoliceReportDto)
        {
            // Loads the case with its report, though only FilePath is used here.
            var myCase = await GetCaseAsync(downloadPoliceReportDto.CaseId);
            if (myCase == null)
            {
                return new ResponseType { StatusCode = 404, Title = "Case not found." };
            }
            return new ResponseType
            {
                StatusCode = 200,
                Title = "Police report downloaded successfully.",
                Data = await _objectStorageService.GetObject(myCase.FilePath, 30)
            };
        }

        // A cover template without coordinates: a link to the plain template.
        public async Task<ResponseType> DownloadCoverLetter(DownloadCoverLetterDto downloadCoverLetterDto)
        {
            var myCase = await GetCaseAsync(downloadCoverLetterDto.CaseId);
            if (myCase == null)
            {
                return new ResponseType { StatusCode = 404, Title = "Case not found." };
            }
            var coverTemplate = await GetCovertemplateAsync(downloadCoverLetterDto.CoverTemplateId);
            if (coverTemplate == null)
            {
                return new ResponseType { StatusCode = 404, Title = "Cover template not found." };
            }
            return new ResponseType
            {
                StatusCode = 200,
                Title = "Cover letter downloaded successfully.",
                Data = await _objectStorageService.GetObject(coverTemplate.FilePath, 30)
            };
        }

        /// <summary>
        /// Passes the CaseLookups response on as is: 200 with the coordinates ordered by page, or
        /// 404 when the template has none.
        /// </summary>
        public async Task<ResponseType> GetCoordinatesForCoverTemplate(Guid coverTemplateId)
        {
            return await CaseLookups.GetCoordinatesForCoverTemplate(_context, coverTemplateId);
        }

        public async Task<Case> GetCaseAsync(Guid caseId)
        {
            return await CaseLookups.GetCaseAsync(_context, caseId);
        }

        public async Task<CoverTemplate> GetCovertemplateAsync(Guid coverTemplateId)
        {
            return await CaseLookups.GetCovertemplateAsync(_context, coverTemplateId);
        }

        public async Task<ResponseType> UpdateCaseAsync(Case myCase)
        {
            // A case this context loaded saves only what changed.
            if (_context.Entry(myCase).State == EntityState.Detached)
            {
                _context.Cases.Update(myCase);
            }
            await _context.SaveChangesAsync();
            return new ResponseType { StatusCode = 200, Title = "Case updated successfully." };
        }
    }
}
