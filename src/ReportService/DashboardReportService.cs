/*
 * Stores, lists, renames and deletes generated dashboard report records for one owning user, and
 * sends the email announcing a new report. Every query is filtered by the caller's user id, so a
 * report owned by someone else behaves as not found. The methods that return ResponseType turn
 * exceptions into a 500 response. The email method returns false instead. Renaming touches both
 * the database record and the stored PDF and CSV files, which are keyed by the report title, so
 * the two must be kept in step.
 */
using DataLayer.Dtos.AdminDtos.DashboardDto;
using DataLayer.EmailConfigurations;
using DataLayer.EmailTemplatesHTML;
using DataLayer.Enums;
using DataLayer.Models;
using DataLayer.Utils;
using DataLayer.Utils.ObjectStorage;
using Microsoft.EntityFrameworkCore;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.CSharp.RuntimeBinder;

namespace BusinessLayer.Services.ReportService
{
    /// <summary>
    /// Shares one PrmsDbContext across all methods, so calls on the same instance must not overlap.
    /// </summary>
    public class DashboardReportService : IDashboardReportService
    {
        private readonly PrmsDbContext _context;
        private readonly IEmailServices _emailServices;
        private readonly IObjectStorageService _objectStorageService;

        /// <summary>
        /// The parameters have the same names as the fields, so the assignments below need "this."
        /// to reach the fields.
        /// </summary>
        public DashboardReportService(PrmsDbContext _context, IEmailServices _emailServices, IObjectStorageService _objectStorageService)
        {
            this._context = _context;
            this._emailServices = _emailServices;
            this._objectStorageService = _objectStorageService;
        }

        public async Task<bool> AddDashboardReportRecord(string filePath, List<ReportTypes> reportTypes, List<Guid> firms, DateTime generatedAt, string title, Guid userId)
        {
            // Ids with no matching user are skipped without error, so the report may be linked to
            // fewer firms than requested, or to none.
            var addedFirms = await _context.Users.Where(u => firms.Contains(u.Id)).ToListAsync();
            // ReportTypes is stored as enum names joined by commas with no spaces. GetAllReports
            // later searches that text as a substring.
            _context.DashboardReports.Add(new DashboardReport
            {
                Firms = addedFirms,
                GeneratedAt = generatedAt,
                Id = Guid.NewGuid(),
                ReportTypes = string.Join(",", reportTypes.Select(r => r.ToString())),
                Title = title,
                URL = filePath,
                UserId = userId
            });

            // Returns true when at least one row was written. A failing save throws to the caller,
            // since this method has no catch.
            return await _context.SaveChangesAsync() > 0;
        }

        /// <summary>
        /// pageNo is zero-based. For example, pageNo 2 with pageSize 10 skips 20 rows and returns
        /// rows 21 to 30, newest first.
        /// </summary>
        public async Task<ResponseType> GetAllReports(Guid userId, int pageNo = 0, int pageSize = 10, int filterBy = 0, string searchTerm = "")
        {
            try
            {

                // Step 2: Calculate the offset for pagination
                var offSet = pageNo * pageSize;

                // Step 3: Query the database for reports based on the calculated offset and page size
                var query = _context.DashboardReports.Where(x => x.UserId == userId).Include(r => r.Firms).AsQueryable();

                // A filter is applied only when both a search term and a positive filterBy are
                // given. 1 matches the title, 2 matches any linked firm name, and 3 matches the
                // report type text. Any other number leaves the list unfiltered.
                if (!string.IsNullOrEmpty(searchTerm) && filterBy > 0)
                {
                    switch (filterBy)
                    {
                        case 1: query = query.Where(q => q.Title.Contains(searchTerm)); break;
                        case 2: query = query.Where(q => q.Firms.Any(f => f.FirmName.Contains(searchTerm))); break;
                        case 3: query = query.Where(q => q.ReportTypes.Contains(searchTerm)); break;
                    }
                }

                // Paging is applied after ordering by GeneratedAt, so page boundaries follow
                // generation time, newest first.
                var reports = await query
                    .OrderByDescending(q => q.GeneratedAt)
                    .Skip(offSet)
                    .Take(pageSize)
                    .Select(q => new
                    {
                        q.Id,
                        q.Title,
                        q.ReportTypes,
                        GeneratedAt = q.GeneratedAt.ToString("MMMM d, yyyy"),  // Converts DateTime to a formatted string
                        FirmNames = string.Join(", ", q.Firms.Select(f => f.FirmName)),  // Joins firm names with a comma
                        q.URL
                    })
                    .ToListAsync();

                // Step 4: Determine pagination flags
                var totalCount = query.Count();
                // totalCount is taken from the filtered query before paging. With 25 matches and
                // pageSize 10, page 1 gives 25 > 20, which is true, and page 2 gives 25 > 30,
                // which is false.
                var hasNextPage = totalCount > offSet + pageSize;
                var hasPreviousPage = pageNo > 0;
                // This rounds up, so 25 matches with pageSize 10 gives 3 pages.
                var totalPages = (int)Math.Ceiling(totalCount / (double)pageSize);

                // Step 5: Return reports along with pagination metadata
                var response = new ResponseType
                {
                    Data = new
                    {
                        hasNextPage,
                        hasPreviousPage,
                        pageNo,
                        totalCount,
                        totalPages,
                        pageSize,
                        reports
                    },
                    StatusCode = 200,
                    Title = "Success"
                };
                return response;
            }
            catch (Exception ex)
            {
                return new ResponseType
                {
                    Data = null,
                    StatusCode = 500,
                    Title = "Some Error Occured!"
                };
            }
        }
        public async Task<bool> SendReportGenerationEmail(Guid userId, string baseFileName, List<string> firmNames, List<string> reportTypes, string generatedAt)
        {
            try
            {
                // When no user has this id, an empty address is passed on and the result depends
                // on SendEmailAsync.
                var user = await _context.Users.FindAsync(userId);
                // Firm names and report types are joined with plain commas, without spaces, before
                // being inserted into the template.
                var email = DataLayer.EmailTemplatesHTML.ReportGenerated.EmailTemplate(baseFileName, string.Join(",", firmNames), string.Join(",", reportTypes), generatedAt);
                return await _emailServices.SendEmailAsync(user?.Email ?? "", "Report Generation Email", email);
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        public async Task<ResponseType> UpdateReportName(UpdateReportDto updateReportDto, Guid userId)
        {
            try
            {
                // The lookup is limited to the caller's reports, so another user's report id
                // returns 404. Firms are loaded because the response lists their names.
                var report = await _context.DashboardReports.Where(x => x.UserId == userId)
                                                    .Include(r => r.Firms)
                                                    .FirstOrDefaultAsync(r => r.Id == updateReportDto.Id);
                if (report == null)
                {
                    return new ResponseType
                    {
                        Title = "No report found against given Id",
                        StatusCode = 404,
                        Data = null
                    };
                }

                // The title also names the storage objects, so an empty title, or one containing a
                // slash or backslash, is rejected before any storage call.
                if (string.IsNullOrEmpty(updateReportDto.Title) || updateReportDto.Title.IndexOfAny(new[] { '/', '\\' }) >= 0)
                {
                    return new ResponseType
                    {
                        Title = "Report name must not contain '/' or '\\'.",
                        StatusCode = 400,
                        Data = null
                    };
                }

                // Uniqueness is checked against every report, not only the caller's, because the
                // storage object names come from the title alone. Submitting the report's current
                // title also returns 409.
                var reportWithName = await _context.DashboardReports.Where(r => r.Title == updateReportDto.Title).FirstOrDefaultAsync();
                if (reportWithName != null)
                {
                    return new ResponseType
                    {
                        Title = "This name is already being used by another report! Please choose a different name.",
                        StatusCode = 409,
                        Data = null
                    };
                }

                //200 success code
                dynamic? pdfRename = await _objectStorageService.RenameObject("", report.Title + ".pdf", updateReportDto.Title + ".pdf", true);

                // The PDF is renamed first, then the CSV. Each object is found by the old title
                // plus its extension.
                dynamic? csvRename = await _objectStorageService.RenameObject("", report.Title + ".csv", updateReportDto.Title + ".csv", true);


                // Both the PDF and the CSV rename must report 200. A null result also counts as
                // failure, because null?.StatusCode is not 200. The record is only updated after
                // both renames succeed. A rename that went through is undone, so storage keeps
                // the title that the record still holds.
                if (pdfRename?.StatusCode != 200 || csvRename?.StatusCode != 200)
                {
                    if (pdfRename?.StatusCode == 200)
                    {
                        await _objectStorageService.RenameObject("", updateReportDto.Title + ".pdf", report.Title + ".pdf", true);
                    }
                    if (csvRename?.StatusCode == 200)
                    {
                        await _objectStorageService.RenameObject("", updateReportDto.Title + ".csv", report.Title + ".csv", true);
                    }
                    return new ResponseType
                    {
                        Title = "Some Error Occured! please try again later!",
                        StatusCode = 500,
                        Data = null
                    };
                }

                string pdfUrl = "";
                // The rename result is read as a key/value map. A missing "Url" key leaves that
                // part of the URL empty.
                var pdfRenameDictionary = (IDictionary<string, object>)pdfRename;
                if (pdfRenameDictionary.ContainsKey("Url"))
                {
                    pdfUrl = pdfRenameDictionary["Url"] as string ?? "";
                }

                string csvUrl = "";
                var csvRenameDictionary = (IDictionary<string, object>)csvRename;
                if (csvRenameDictionary.ContainsKey("Url"))
                {
                    csvUrl = csvRenameDictionary["Url"] as string ?? "";
                }
                report.Title = updateReportDto.Title;
                // URL holds both locations as "csvUrl,pdfUrl", CSV first. If one part is missing,
                // the stored value still contains the comma.
                report.URL = csvUrl + "," + pdfUrl;

                // The record is saved only after both storage renames succeeded, so a failed save
                // here leaves the files already under the new title.
                await _context.SaveChangesAsync();
                // The response has the same fields and date format as each item in GetAllReports,
                // so callers can swap the updated entry in place.
                var responseData = new
                    {
                        report.Id,
                        report.Title,
                        report.ReportTypes,
                        GeneratedAt = report.GeneratedAt.ToString("MMMM d, yyyy"),  // Converts DateTime to a formatted string
                        FirmNames = string.Join(", ", report.Firms.Select(f => f.FirmName)),  // Joins firm names with a comma
                        report.URL
                    };
                return new ResponseType
                {
                    Data = responseData,
                    Title = "Report Name updated Successfully!",
                    StatusCode = 200
                };
            }
            catch (Exception ex)
            {
                return new ResponseType
                {
                    StatusCode = 500,
                    Title = "Some Error Occured! Please try in a while!"
                };
            }
        }

        public async Task<ResponseType> DeleteReport(Guid id, Guid userId)
        {
            try
            {
                // ExecuteDeleteAsync runs the delete directly in the database and returns the
                // number of rows removed. The owner condition means another user's report counts
                // as 0.
                int res = await _context.DashboardReports.Where(r => r.Id == id && r.UserId == userId).ExecuteDeleteAsync();
                // A report that does not exist and one that belongs to another user both give 404,
                // so the response does not reveal which case applied.
                if (res == 0)
                {
                    return new ResponseType
                    {
                        Title = "No report found against given Id to delete",
                        StatusCode = 404,
                        Data = null
                    };
                }
                await _context.SaveChangesAsync();
                // On success res is normally 1, because the filter also matches on Id.
                return new ResponseType
                {
                    Data = $"{res} report deleted with Id {id}",
                    Title = "Report deleted Successfully!",
                    StatusCode = 200
                };
            }
            catch (Exception ex)
            {
                return new ResponseType
                {
                    StatusCode = 500,
                    Title = "Some Error Occured! Please try in a while!"
                };
            }
        }
    }
}
