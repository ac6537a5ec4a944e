/*
 * Reads and edits reports and their cases for the reviewing user: it lists and pages reports,
 * views a report or a case, and changes a case's qualification, verification, type, extracted data
 * and passengers. Each changing method loads the tracked case, returns the shared 404 when it is
 * absent, sets fields and saves once. Passengers live as a JSON array in ExtraData, parsed by
 * Passengers and rewritten by EditPassengers, while extracted data is a JSON object in
 * ExtractedData. Paged lists build an unexecuted projection and hand it to PagedAsync with a
 * title.
 */
using DataLayer.Dtos.CaseDtos;
using DataLayer.Dtos.FileDto;
using DataLayer.Utils;
using EzPrms.Configurations;
using EzPrms.Models;
using Newtonsoft.Json.Linq;
using EzPrms.Models.PrmsPrmsDbContext;
using DataLayer.Utils.ObjectStorage;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace DataLayer.Repository.FileRepo
{
    public partial class FileRepo : RepositoryBase, IFileRepo
    {
        /// <summary>
        /// Used here only to turn stored file paths into links for the case view and the new-case
        /// report view.
        /// </summary>
        private readonly IObjectStorageService _objectStorageService;

        public FileRepo(PrmsDbContext context, IObjectStorageService objectStorageService) : base(context)
        {
            _objectStorageService = objectStorageService;
        }

        // The user's reports, newest first. filterBy picks the field the query is matched against:
        // 2 the file path, anything else (0, 1) the report name.
        public async Task<ResponseType> GetAllFiles(Guid userId, int pageNo, int pageSize, string query, int filterBy, string uploadedFrom, string uploadedTo)
        {
            // The list is scoped to the caller's own reports before any filter is applied.
            var reports = _context.Reports.Where(r => r.UserId == userId);
            if (!string.IsNullOrWhiteSpace(query))
            {
                // Both sides are lowered, so the match ignores case, and spaces around the query
                // are dropped.
                var text = query.Trim().ToLower();
                if (filterBy == 2)
                {
                    reports = reports.Where(r => r.FilePath.ToLower().Contains(text));
                }
                else
                {
                    reports = reports.Where(r => r.Name.ToLower().Contains(text));
                }
            }
            // Date text that is empty or unparsable leaves that bound off instead of failing the
            // request.
            if (DateTime.TryParse(uploadedFrom, out DateTime from))
            {
                reports = reports.Where(r => r.CreatedAt >= from);
            }
            if (DateTime.TryParse(uploadedTo, out DateTime to))
            {
                // The whole "to" day counts.
                var end = to.Date.AddDays(1);
                reports = reports.Where(r => r.CreatedAt < end);
            }

            // The counts and the template name are computed inside the query, so no case rows are
            // loaded into memory.
            var files = reports
                .OrderByDescending(r => r.CreatedAt)
                .Select(r => new
                {
                    r.Id,
                    r.Name,
                    r.FilePath,
                    r.PoliceTemplateId,
                    TemplateName = r.PoliceTemplate.Name,
                    r.ReportDate,
                    r.TotalPages,
                    r.TotalCases,
                    r.ExtractedAutomatically,
                    r.ExtractedManually,
                    VerifiedCases = r.Cases.Count(c => c.IsVerified),
                    QualifiedCases = r.Cases.Count(c => c.QualificationStatus == QualificationStatuses.Qualified),
                    r.IsDownloadable,
                    r.CreatedAt
                });
            // pageNo and pageSize pass through unchanged, and the paging itself happens in
            // PagedAsync.
            return await PagedAsync(files, pageNo, pageSize, "Files found.");
        }

        public async Task<ResponseType> UpdateQualification(Guid caseId, UpdateQualificationDto updateQualificationDto, Guid userId)
        {
            // Takes the same path as QualifyCase, with the status and message read from the DTO.
            return await SetQualification(caseId, updateQualificationDto.Status, userId, updateQualificationDto.Message);
        }

        // The report and a page of its cases.
        public async Task<ResponseType> ViewReportById(Guid reportId, int pageNo, int pageSize)
        {
            // The report is projected without its cases, which are paged separately below.
            var report = await _context.Reports
                .Where(r => r.Id == reportId)
                .Select(r => new
                {
                    r.Id,
                    r.Name,
                    r.FilePath,
                    r.PoliceTemplateId,
                    TemplateName = r.PoliceTemplate.Name,
                    r.ReportDate,
                    r.TotalPages,
                    r.TotalCases,
                    r.ExtractedAutomatically,
                    r.ExtractedManually,
                    r.IsDownloadable,
                    r.CreatedAt
                })
                .FirstOrDefaultAsync();
            // The report is checked first, so a missing report gives 404 before any cases are
            // queried.
            if (report == null)
            {
                return new ResponseType { StatusCode = 404, Title = "Report not found." };
            }

            var cases = _context.Cases
                .Where(c => c.ReportId == reportId)
                .OrderBy(c => c.CreatedAt)
                .Select(c => new
                {
                    c.Id,
                    c.CaseName,
                    c.FilePath,
                    c.Pages,
                    c.CaseNo,
                    c.ClientName,
                    c.CaseType,
                    c.CaseExtractionMethod,
                    c.IsProcessing,
                    c.IsVerified,
                    c.QualificationStatus,
                    c.IsConverted,
                    c.Status,
                    c.CreatedAt
                });
            var page = await PagedAsync(cases, pageNo, pageSize, "Report found.");
            // The paged response's Data is replaced by an object holding the report and the page,
            // and PagedAsync's status and title are kept.
            page.Data = new { report, cases = page.Data };
            return page;
        }

        public async Task<ResponseType> VerifyCase(Guid caseId, Guid userId)
        {
            var myCase = await _context.Cases.FirstOrDefaultAsync(c => c.Id == caseId);
            if (myCase == null)
            {
                return CaseNotFound();
            }

            // Verifying records who verified; calling it again overwrites VerifiedBy with the
            // latest user.
            myCase.IsVerified = true;
            myCase.VerifiedBy = userId;
            await _context.SaveChangesAsync();

            return new ResponseType { StatusCode = 200, Title = "Case verified successfully." };
        }

        public async Task<ResponseType> ConvertCase(Guid caseId)
        {
            var myCase = await _context.Cases.FirstOrDefaultAsync(c => c.Id == caseId);
            if (myCase == null)
            {
                return CaseNotFound();
            }

            // Converting only sets the flag and, unlike verifying, records no user.
            myCase.IsConverted = true;
            await _context.SaveChangesAsync();

            return new ResponseType { StatusCode = 200, Title = "Case converted successfully." };
        }

        public async Task<ResponseType> QualifyCase(Guid caseId, QualificationStatuses status, Guid userId, string message)
        {
            return await SetQualification(caseId, status, userId, message);
        }

        // Passengers are the case's ExtraData, a JSON array.
        public async Task<ResponseType> AddNewPassenger(AddNewPassengerDto addNewPassengerDto)
        {
            // Adding appends at the end and cannot fail, so this edit always answers true.
            return await EditPassengers(addNewPassengerDto.CaseId, "Passenger added successfully.", passengers =>
            {
                passengers.Add(addNewPassengerDto.Passenger);
                return true;
            });
        }

        public async Task<ResponseType> UpdatePassenger(Guid caseId, UpdatePassengerDto updatePassengerDto)
        {
            return await EditPassengers(caseId, "Passenger updated successfully.", passengers =>
            {
                // Index is zero-based against the stored array, and an index equal to Count is
                // rejected rather than appended.
                if (updatePassengerDto.Index < 0 || updatePassengerDto.Index >= passengers.Count) return false;
                passengers[updatePassengerDto.Index] = updatePassengerDto.Passenger;
                return true;
            });
        }

        public async Task<ResponseType> RemovePassenger(Guid caseId, RemovePassengerDto removePassengerDto)
        {
            return await EditPassengers(caseId, "Passenger removed successfully.", passengers =>
            {
                if (removePassengerDto.Index < 0 || removePassengerDto.Index >= passengers.Count) return false;
                // Removing shifts the later passengers down by one, so any index a client held for
                // them becomes one smaller.
                passengers.RemoveAt(removePassengerDto.Index);
                return true;
            });
        }

        // Applies an edit to the case's passengers and saves them; the edit answers false when the
        // passenger it points at is out of range.
        private async Task<ResponseType> EditPassengers(Guid caseId, string title, Func<JArray, bool> edit)
        {
            var myCase = await _context.Cases.FirstOrDefaultAsync(c => c.Id == caseId);
            if (myCase == null)
            {
                return CaseNotFound();
            }

            // The edit changes this parsed array in place, and nothing is saved when it answers
            // false.
            var passengers = Passengers(myCase);
            if (!edit(passengers))
            {
                return new ResponseType { StatusCode = 404, Title = "Passenger not found." };
            }
            // Written back compact; the edited array is also returned so the client sees the new
            // indexes.
            myCase.ExtraData = passengers.ToString(Formatting.None);
            await _context.SaveChangesAsync();

            return new ResponseType { StatusCode = 200, Title = title, Data = passengers };
        }

        public async Task<ResponseType> UpdateCaseType(Guid caseId, UpdateCaseTypeDto updateCaseTypeDto)
        {
            var myCase = await _context.Cases.FirstOrDefaultAsync(c => c.Id == caseId);
            if (myCase == null)
            {
                return CaseNotFound();
            }

            // The value is stored as given, without checking it against any list.
            myCase.CaseType = updateCaseTypeDto.CaseType;
            await _context.SaveChangesAsync();

            return new ResponseType { StatusCode = 200, Title = "Case type updated successfully." };
        }

        // The case with its extracted data, passengers and a link to its PDF.
        public async Task<ResponseType> ViewCaseById(Guid caseId)
        {
            // The report is included because the view shows its name.
            var myCase = await _context.Cases.Include(c => c.Report).FirstOrDefaultAsync(c => c.Id == caseId);
            if (myCase == null)
            {
                return CaseNotFound();
            }

            var link = await _objectStorageService.GetObject(myCase.FilePath, 30);
            // Empty ExtractedData and ExtraData are shown as {} and [] instead of failing to
            // parse; non-empty text that is not valid JSON of the right kind throws.
            return new ResponseType
            {
                StatusCode = 200,
                Title = "Case found.",
                Data = new
                {
                    myCase.Id,
                    myCase.ReportId,
                    ReportName = myCase.Report.Name,
                    myCase.CaseName,
                    myCase.FilePath,
                    myCase.Pages,
                    myCase.CaseNo,
                    myCase.ClientName,
                    myCase.CaseType,
                    ExtractedData = JObject.Parse(string.IsNullOrEmpty(myCase.ExtractedData) ? "{}" : myCase.ExtractedData),
                    Passengers = Passengers(myCase),
                    myCase.CaseExtractionMethod,
                    myCase.IsProcessing,
                    myCase.IsVerified,
                    myCase.VerifiedBy,
                    myCase.QualificationStatus,
                    myCase.QualificationMessage,
                    myCase.QualifiedBy,
                    myCase.IsConverted,
                    myCase.Status,
                    myCase.CreatedAt,
                    Link = link
                }
            };
        }

        // Replaces the extracted data; the client name and case no follow its "Name" and "Case No".
        public async Task<ResponseType> UpdateCaseDetails(Guid caseId, JObject caseData)
        {
            var myCase = await _context.Cases.FirstOrDefaultAsync(c => c.Id == caseId);
            if (myCase == null)
            {
                return CaseNotFound();
            }

            // The whole object replaces the stored data, so keys the client leaves out are
            // dropped.
            myCase.ExtractedData = caseData.ToString(Formatting.None);
            // Example: {"Name": "A", "CASE NO": "7"} sets ClientName to A and CaseNo to 7, because
            // keys are lowered before comparing; when neither key is present, those columns keep
            // their old values.
            foreach (var property in caseData.Properties())
            {
                if (property.Name.ToLower() == "name")
                {
                    // A later key that lowers to the same name wins, since each match overwrites
                    // the last.
                    myCase.ClientName = property.Value.ToString();
                }
                if (property.Name.ToLower() == "case no")
                {
                    myCase.CaseNo = property.Value.ToString();
                }
            }
            await _context.SaveChangesAsync();

            return new ResponseType { StatusCode = 200, Title = "Case updated successfully." };
        }

        // What adding a manual case needs: the report's name, page count, a link to its PDF and
        // its template's placeholders.
        public async Task<ResponseType> ViewReportForNewCaseById(Guid reportId)
        {
            // The report row is read for its template id and file path before the placeholders and
            // the link are fetched.
            var report = await _context.Reports.FirstOrDefaultAsync(r => r.Id == reportId);
            if (report == null)
            {
                return new ResponseType { StatusCode = 404, Title = "Report not found." };
            }

            // Placeholders come from the coordinates of the report's police template, and Distinct
            // collapses a placeholder placed at several coordinates into one entry.
            var placeHolders = await _context.Coordinates
                .Where(c => c.PoliceTemplateId == report.PoliceTemplateId)
                .Select(c => new { c.PlaceHolder.Id, c.PlaceHolder.Name })
                .Distinct()
                .ToListAsync();
            var link = await _objectStorageService.GetObject(report.FilePath, 30);

            return new ResponseType
            {
                StatusCode = 200,
                Title = "Report found.",
                Data = new
                {
                    report.Id,
                    report.Name,
                    report.TotalPages,
                    report.PoliceTemplateId,
                    Link = link,
                    PlaceHolders = placeHolders
                }
            };
        }

        /// <summary>
        /// UpdateQualification and QualifyCase share this; the status, message and qualifying user
        /// are replaced together in one save.
        /// </summary>
        private async Task<ResponseType> SetQualification(Guid caseId, QualificationStatuses status, Guid userId, string message)
        {
            var myCase = await _context.Cases.FirstOrDefaultAsync(c => c.Id == caseId);
            if (myCase == null)
            {
                return CaseNotFound();
            }

            myCase.QualificationStatus = status;
            myCase.QualificationMessage = message;
            myCase.QualifiedBy = userId;
            await _context.SaveChangesAsync();

            return new ResponseType { StatusCode = 200, Title = "Case qualification updated successfully." };
        }

        private static JArray Passengers(Case myCase)
        {
            // A null or empty ExtraData counts as no passengers; other text must be a JSON array,
            // or JArray.Parse throws.
            return JArray.Parse(string.IsNullOrEmpty(myCase.ExtraData) ? "[]" : myCase.ExtraData);
        }

        /// <summary>
        /// One shared 404, so the case lookups in this file report a missing case the same way.
        /// </summary>
        private static ResponseType CaseNotFound()
        {
            return new ResponseType { StatusCode = 404, Title = "Case not found." };
        }
    }
}
