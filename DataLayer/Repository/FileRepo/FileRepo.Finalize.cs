/*
 * The finalization side of FileRepo selects a report's cases, loads the templates, marketing
 * documents and coordinates a finalize job needs, and records the results. Both FinalizeCase
 * overloads order the chosen parts by sequence and pass them to MarkFinalizedAsync. That method
 * fills the case's finalization fields but does not save, so each caller saves afterwards.
 * AddPassenger stores one generated passenger document as its own row.
 */
using DataLayer.Dtos.FileDto.FinalizeBulkDtos;
using DataLayer.Dtos.FileDto.FinalizeCaseDtos;
using DataLayer.Utils;
using EzPrms.Configurations;
using EzPrms.Models;
using EzPrms.Models.Utils;
using Microsoft.EntityFrameworkCore;

namespace DataLayer.Repository.FileRepo
{
    public partial class FileRepo
    {
        // The report's cases with their report: all of them for "all", otherwise those of the
        // named qualification status.
        public async Task<List<Case>> GetCasePathsAsync(Guid reportId, string qualificationType)
        {
            var query = _context.Cases.Include(c => c.Report).Where(c => c.ReportId == reportId);
            // "all" in any letter case skips the status filter. Other text must parse, ignoring
            // case, as a QualificationStatuses name or numeric value, and text that parses as
            // neither yields an empty list rather than all cases.
            if (!string.Equals(qualificationType, "all", StringComparison.OrdinalIgnoreCase))
            {
                if (!Enum.TryParse(qualificationType, true, out QualificationStatuses status))
                {
                    return new List<Case>();
                }
                query = query.Where(c => c.QualificationStatus == status);
            }
            // Creation time, then name, gives the order that GetFinalizedCasesLinks also uses for
            // its links.
            return await query.OrderBy(c => c.CreatedAt).ThenBy(c => c.CaseName).ToListAsync();
        }

        public async Task<Case> GetCaseAsync(Guid caseId)
        {
            return await CaseLookups.GetCaseAsync(_context, caseId);
        }

        public async Task<CoverTemplate> GetCovertemplateAsync(Guid coverTemplateId)
        {
            return await CaseLookups.GetCovertemplateAsync(_context, coverTemplateId);
        }

        public async Task<MarketingLibrary> GetMarketingLibraryAsync(Guid marketingLibraryId)
        {
            return await _context.MarketingLibraries.FirstOrDefaultAsync(m => m.Id == marketingLibraryId);
        }

        public async Task<ResponseType> GetCoordinatesForCoverTemplate(Guid coverTemplateId)
        {
            return await CaseLookups.GetCoordinatesForCoverTemplate(_context, coverTemplateId);
        }

        // Stores the finalized document made for one passenger of the case.
        public async Task<ResponseType> AddPassenger(Case myCase, string filePath, string name, string coverLetterPath)
        {
            var passenger = new Passenger
            {
                CaseId = myCase.Id,
                Name = name,
                FilePath = filePath,
                CoverLetterPath = coverLetterPath
            };
            _context.Passengers.Add(passenger);
            await _context.SaveChangesAsync();
            // SaveChangesAsync has run by now, so the new passenger's Id is set and returned in
            // Data.
            return new ResponseType { StatusCode = 200, Title = "Passenger added successfully.", Data = passenger.Id };
        }

        // Marks the case finalized with the chosen templates; the background job adds the document.
        public async Task<ResponseType> FinalizeCase(List<FinalizeCaseDto2> finalizeCaseDto)
        {
            // Only the first item typed "case" names the case; a list without one gets 404 and
            // nothing is changed.
            var caseItem = finalizeCaseDto.FirstOrDefault(x => x.type == "case");
            var myCase = caseItem == null ? null : await GetCaseAsync(caseItem.Id);
            if (myCase == null)
            {
                return new ResponseType { StatusCode = 404, Title = "Case not found." };
            }

            // The "case" item is passed along too, but MarkFinalizedAsync acts only on the two
            // template types and ignores it.
            await MarkFinalizedAsync(myCase, finalizeCaseDto.OrderBy(x => x.sequence).Select(x => (x.type, x.Id)));
            await _context.SaveChangesAsync();
            return new ResponseType { StatusCode = 200, Title = "Case finalized successfully." };
        }

        // A case of a bulk finalization: finalized, with its document (set by the caller) and
        // cover letter, ready to download.
        public async Task<ResponseType> FinalizeCase(List<FinalizeBulkDto2> flist, Case myCase, string coverLetterPath)
        {
            await MarkFinalizedAsync(myCase, flist.OrderBy(x => x.sequence).Select(x => (x.type, x.Id)));
            // A cover letter path of "false" is stored as null, so this overload never writes that
            // text into CoverTempaltePath.
            myCase.CoverTempaltePath = coverLetterPath == "false" ? null : coverLetterPath;
            myCase.IsDownloadable = true;
            // The status, template fields, cover letter path and downloadable flag are all written
            // in this one save.
            await _context.SaveChangesAsync();
            return new ResponseType { StatusCode = 200, Title = "Case finalized successfully." };
        }

        // Sets the status, the time, the names of the cover templates and marketing documents (in
        // sequence order) and the marketing documents' paths.
        private async Task MarkFinalizedAsync(Case myCase, IEnumerable<(string type, Guid id)> parts)
        {
            var names = new List<string>();
            var marketingPaths = new List<string>();
            // Example: parts ordered as case X, covertemplate A, marketinglibrary M give
            // TemplateNames "A,M" and MarketingLibraryPaths holding only M's path. An id with no
            // record, or an unknown type, adds nothing.
            foreach (var part in parts)
            {
                if (part.type == "covertemplate")
                {
                    var coverTemplate = await GetCovertemplateAsync(part.id);
                    if (coverTemplate != null)
                    {
                        names.Add(coverTemplate.Name);
                    }
                }
                else if (part.type == "marketinglibrary")
                {
                    var marketingLibrary = await GetMarketingLibraryAsync(part.id);
                    if (marketingLibrary != null)
                    {
                        names.Add(marketingLibrary.Name);
                        marketingPaths.Add(marketingLibrary.FilePath);
                    }
                }
            }

            myCase.Status = CaseFinalizationEnum.Finalized;
            // UtcNow is stored, so the finalized-date filter in FinalizedDocumentsRepo compares
            // against UTC days.
            myCase.FinalizedAt = DateTime.UtcNow;
            myCase.TemplateNames = string.Join(",", names);
            myCase.MarketingLibraryPaths = string.Join(",", marketingPaths);
        }
    }
}
