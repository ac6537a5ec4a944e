/*
 * Searches a user's cases across all of their reports by narrowing one query step by step with the
 * optional filters, then hands the result to the shared paging. Text filters are trimmed,
 * lower-cased substring matches, and the status filters apply only when their text is recognised.
 * The accident-date range is checked in memory: matching ids are collected and fed back into the
 * query as an id list. AccidentDate reads the date out of each case's ExtractedData JSON, both for
 * that filter and for the rows returned.
 */
using DataLayer.Utils;
using EzPrms.Configurations;
using Newtonsoft.Json.Linq;
using EzPrms.Models.PrmsPrmsDbContext;
using DataLayer.Dtos.CaseDto;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace DataLayer.Repository.SearchCaseRepo
{
    public class SearchCaseRepo : RepositoryBase, ISearchCaseRepo
    {
        public SearchCaseRepo(PrmsDbContext context) : base(context)
        {
        }

        // The user's cases, newest first, each filter applied when given. The accident date is the
        // case's extracted "Accident Date" value.
        public async Task<ResponseType> GetAllCases(Guid userId, int pageNo, int pageSize, string clientName, string accidentDateFrom, string accidentDateTo, string qualificationStatus, string verificationStatus, string fileName, string caseNo)
        {
            // Ownership goes through the report: a case belongs to whoever owns its report.
            var cases = _context.Cases.Where(c => c.Report.UserId == userId);
            if (!string.IsNullOrWhiteSpace(clientName))
            {
                var name = clientName.Trim().ToLower();
                cases = cases.Where(c => c.ClientName.ToLower().Contains(name));
            }
            if (!string.IsNullOrWhiteSpace(caseNo))
            {
                var number = caseNo.Trim().ToLower();
                cases = cases.Where(c => c.CaseNo.ToLower().Contains(number));
            }
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                var file = fileName.Trim().ToLower();
                cases = cases.Where(c => c.Report.Name.ToLower().Contains(file) || c.CaseName.ToLower().Contains(file));
            }
            // A status that does not parse as a QualificationStatuses value, ignoring case, leaves
            // this filter off instead of matching nothing.
            if (!string.IsNullOrWhiteSpace(qualificationStatus) && Enum.TryParse(qualificationStatus.Trim(), true, out QualificationStatuses status))
            {
                cases = cases.Where(c => c.QualificationStatus == status);
            }
            // Any text other than "verified" or "unverified", in any letter case, leaves the
            // verification filter off.
            if (string.Equals(verificationStatus?.Trim(), "verified", StringComparison.OrdinalIgnoreCase))
            {
                cases = cases.Where(c => c.IsVerified);
            }
            else if (string.Equals(verificationStatus?.Trim(), "unverified", StringComparison.OrdinalIgnoreCase))
            {
                cases = cases.Where(c => !c.IsVerified);
            }

            // A missing or unparsable bound counts as absent. If only one bound parses, the range
            // is open on the other side.
            bool hasFrom = DateTime.TryParse(accidentDateFrom, out DateTime from);
            bool hasTo = DateTime.TryParse(accidentDateTo, out DateTime to);
            if (hasFrom || hasTo)
            {
                // The date sits inside the extracted JSON, so the range is checked in memory.
                var candidates = await cases.Select(c => new { c.Id, c.ExtractedData }).ToListAsync();
                var ids = new List<Guid>();
                foreach (var candidate in candidates)
                {
                    // Whenever a range is given, cases without a readable accident date are left
                    // out.
                    if (!DateTime.TryParse(AccidentDate(candidate.ExtractedData), out DateTime accident))
                    {
                        continue;
                    }
                    // Only the date parts are compared, so both bounds are inclusive and an
                    // accident late on the "to" day still matches.
                    if ((!hasFrom || accident.Date >= from.Date) && (!hasTo || accident.Date <= to.Date))
                    {
                        ids.Add(candidate.Id);
                    }
                }
                // The matched ids become a Contains filter, so the ordering and paging that follow
                // still run in the database.
                cases = cases.Where(c => ids.Contains(c.Id));
            }

            var rows = cases
                .OrderByDescending(c => c.CreatedAt)
                .Select(c => new SearchCaseDto
                {
                    Id = c.Id,
                    ReportId = c.ReportId,
                    FileName = c.Report.Name,
                    CaseName = c.CaseName,
                    CaseNo = c.CaseNo,
                    ClientName = c.ClientName,
                    Pages = c.Pages,
                    AccidentDate = AccidentDate(c.ExtractedData),
                    IsVerified = c.IsVerified,
                    QualificationStatus = c.QualificationStatus
                });
            return await PagedAsync(rows, pageNo, pageSize, "Cases found.");
        }

        // The extracted "Accident Date" value, or null.
        private static string AccidentDate(string extractedData)
        {
            if (string.IsNullOrEmpty(extractedData))
            {
                return null;
            }
            try
            {
                // The key is matched ignoring case and the value is trimmed. A missing key gives
                // null, and malformed JSON is caught below and also gives null.
                var value = JObject.Parse(extractedData).GetValue("Accident Date", StringComparison.OrdinalIgnoreCase);
                return value?.ToString().Trim();
            }
            catch (JsonReaderException)
            {
                return null;
            }
        }
    }
}
