/*
 * Builds CSV reports from firm dashboard data in two ways: one combined multi-section file that is
 * uploaded to object storage, or one standalone file per section written to local disk.
 * GenerateAndUploadCsvReport writes each requested section into a single in-memory stream through
 * a CsvWriter. It then wraps that buffer as a FormFile, passes it to the injected storage service,
 * and returns the Url entry read from the dynamic result. GenerateSectionCsv writes a typed list
 * to a timestamped file under a base directory and does not use the storage service.
 */
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.TypeConversion;
using DataLayer.Dtos.AdminDtos.DashboardDto;
using DataLayer.Dtos.Dashboard;
using DataLayer.Enums;
using DataLayer.Models;
using DataLayer.Utils.ObjectStorage;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;
using static BusinessLayer.Services.ReportService.PdfReportGenerator;
using ScottPlot.Plottables;
using System.Dynamic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace BusinessLayer.Services.ReportService
{

    public class CsvReportGenerator
    {
        /// <summary>
        /// Storage backend injected through the constructor; only the upload method uses it.
        /// </summary>
        private readonly IObjectStorageService _objectStorageService;

        public CsvReportGenerator(IObjectStorageService objectStorageService)
        {
            _objectStorageService = objectStorageService;
        }

        /// <summary>
        /// Sections are always emitted in the order Dashboard, Stats, Users, Revenue,
        /// MonthlyReport, Qualification, whatever the order of reportTypes. A type listed twice
        /// still yields one section because each check uses Contains. An empty reportTypes uploads
        /// an empty file. fromUser switches the Dashboard section between per-firm counts and the
        /// GlobalDashboardDto counts.
        /// </summary>
        public async Task<string> GenerateAndUploadCsvReport(
            List<FirmReport> reports,
            string cloudStoragePath,
            List<ReportTypes> reportTypes,
            string fileName,
            bool fromUser = false)
        {
            // This buffer must stay open after the writers are disposed so the upload can read it;
            // leaveOpen on the StreamWriter below ensures that.
            using var memoryStream = new MemoryStream();

            try
            {
                // Invariant culture governs only what CsvHelper formats itself. The explicit
                // ToString("N0") calls below take no culture, so they use the current thread
                // culture. Under en-US, 12345 becomes "12,345", and CsvHelper quotes that field
                // because it contains the comma delimiter.
                var config = new CsvConfiguration(CultureInfo.InvariantCulture)
                {
                    HasHeaderRecord = true,
                    Delimiter = ",",
                    Encoding = Encoding.UTF8,
                    IgnoreReferences = true,
                    MissingFieldFound = null
                };

                // leaveOpen keeps memoryStream alive when writer is disposed. The CsvWriter's own
                // false argument lets disposing csv also dispose writer.
                using (var writer = new StreamWriter(memoryStream, Encoding.UTF8, leaveOpen: true))
                using (var csv = new CsvWriter(writer, config, false))
                {
                    // Headers here are written as plain fields, not as a generated header record,
                    // so their order must match the field order in both branches of the row loop
                    // below.
                    if (reportTypes.Contains(ReportTypes.Dashboard))
                    {
                        // The firm-level layout adds a leading FirmName column, giving 18 columns;
                        // the user layout has 17. "FirmName" is written on the same row as the
                        // headers that follow, after the title row has been ended.
                        if (!fromUser)
                        {
                            csv.WriteField("Firm Report Analysis");
                            csv.NextRecord();
                            csv.WriteField("FirmName");
                        }
                        else
                        {
                            csv.WriteField("Document & Case Analytics");
                            csv.NextRecord();
                        }
                        
                        csv.WriteField("Title");
                        csv.WriteField("GeneratedAt");
                        csv.WriteField("Uploaded Files");
                        csv.WriteField("TotalPages");
                        csv.WriteField("Extracted Automatically");
                        csv.WriteField("Extracted Manually");
                        csv.WriteField("Extracted Cases");
                        csv.WriteField("Verified Cases");
                        csv.WriteField("Unverified Cases");
                        csv.WriteField("Qualified Cases");
                        csv.WriteField("Unqualified Cases");
                        csv.WriteField("Standby Cases");
                        csv.WriteField("Finalized Cases");
                        csv.WriteField("Converted Cases");
                        csv.WriteField("Police Reports");
                        csv.WriteField("Cover Templates");
                        csv.WriteField("Marketing Library Docs");
                        csv.NextRecord();

                        // Each report produces exactly one data row in this section.
                        foreach (var report in reports)
                        {
                            // Firm rows read ViewDashboardStats.DashboardDataCounts, while user
                            // rows read GlobalDashboardDto. The two branches must keep the same
                            // column order after FirmName.
                            if (!fromUser) 
                            {
                                csv.WriteField(report.FirmName);
                                csv.WriteField(report.Title);
                                // Fixed 24-hour pattern with seconds; unlike the N0 counts, this
                                // output does not vary with culture.
                                csv.WriteField(report.GeneratedAt.ToString("yyyy-MM-dd HH:mm:ss"));
                                csv.WriteField(report.ViewDashboardStats.DashboardDataCounts.UploadedFiles.ToString("N0"));
                                csv.WriteField(report.ViewDashboardStats.DashboardDataCounts.TotalPages.ToString("N0"));
                                csv.WriteField(report.ViewDashboardStats.DashboardDataCounts.ExtractedAutomatically.ToString("N0"));
                                csv.WriteField(report.ViewDashboardStats.DashboardDataCounts.ExtractedManually.ToString("N0"));
                                csv.WriteField(report.ViewDashboardStats.DashboardDataCounts.UploadedCasesCount.ToString("N0"));
                                csv.WriteField(report.ViewDashboardStats.DashboardDataCounts.VerifiedCases.ToString("N0"));
                                csv.WriteField(report.ViewDashboardStats.DashboardDataCounts.UnVerifiedCases.ToString("N0"));
                                csv.WriteField(report.ViewDashboardStats.DashboardDataCounts.Qualified.ToString("N0"));
                                csv.WriteField(report.ViewDashboardStats.DashboardDataCounts.UnQualified.ToString("N0"));
                                csv.WriteField(report.ViewDashboardStats.DashboardDataCounts.StandBy.ToString("N0"));
                                csv.WriteField(report.ViewDashboardStats.DashboardDataCounts.FinalizedDocumentCount.ToString("N0"));
                                csv.WriteField(report.ViewDashboardStats.DashboardDataCounts.Converted.ToString("N0"));
                                csv.WriteField(report.ViewDashboardStats.DashboardDataCounts.PoliceReportsCount.ToString("N0"));
                                csv.WriteField(report.ViewDashboardStats.DashboardDataCounts.CoverTemplateCount.ToString("N0"));
                                csv.WriteField(report.ViewDashboardStats.DashboardDataCounts.MarketingLibraryCount.ToString("N0"));
                            }
                            else
                            {
                                csv.WriteField(report.Title);
                                csv.WriteField(report.GeneratedAt.ToString("yyyy-MM-dd HH:mm:ss"));
                                csv.WriteField(report.GlobalDashboardDto.UploadedFiles.ToString("N0"));
                                csv.WriteField(report.GlobalDashboardDto.TotalPages.ToString("N0"));
                                csv.WriteField(report.GlobalDashboardDto.ExtractedAutomatically.ToString("N0"));
                                csv.WriteField(report.GlobalDashboardDto.ExtractedManually.ToString("N0"));
                                csv.WriteField(report.GlobalDashboardDto.UploadedCasesCount.ToString("N0"));
                                csv.WriteField(report.GlobalDashboardDto.VerifiedCases.ToString("N0"));
                                csv.WriteField(report.GlobalDashboardDto.UnVerifiedCases.ToString("N0"));
                                csv.WriteField(report.GlobalDashboardDto.Qualified.ToString("N0"));
                                csv.WriteField(report.GlobalDashboardDto.UnQualified.ToString("N0"));
                                csv.WriteField(report.GlobalDashboardDto.StandBy.ToString("N0"));
                                csv.WriteField(report.GlobalDashboardDto.FinalizedDocumentCount.ToString("N0"));
                                csv.WriteField(report.GlobalDashboardDto.Converted.ToString("N0"));
                                csv.WriteField(report.GlobalDashboardDto.PoliceReportsCount.ToString("N0"));
                                csv.WriteField(report.GlobalDashboardDto.CoverTemplateCount.ToString("N0"));
                                csv.WriteField(report.GlobalDashboardDto.MarketingLibraryCount.ToString("N0"));
                            }
                            // Ends the row for this report, for either branch.
                            csv.NextRecord();
                        }
                        // Three empty records leave blank lines between this section and the next;
                        // every section below ends the same way.
                        csv.NextRecord();
                        csv.NextRecord();
                        csv.NextRecord();
                    }

                    if(reportTypes.Contains(ReportTypes.Stats))
                    {
                        // WriteRecord on an anonymous object writes only its property values on
                        // the current row. The section title and column labels are therefore data
                        // rows whose property names never appear in the output.
                        csv.WriteRecord(new { SectionTitle = "Firm Stats" });
                        csv.NextRecord();
                        // Only the order of these values matters; it must match the property order
                        // of the row objects written in the loop below.
                        csv.WriteRecord(new { FirmNameColumn = "Firm Name", UserNameColumn = "User Name", PoliceReportCount = "Police Template Count", CoverTemplateCount = "Cover Template Count", MarketingLibraryCount = "Marketing Library Count", FinalizedDocumentsCount = "Finalized Documents Count" });
                        csv.NextRecord();
                        foreach (var report in reports)
                        {
                            // Rows are grouped by firm, then by subscriber stat in list order. A
                            // firm with no subscriber stats contributes no rows.
                            foreach (var stat in report.ViewDashboardStats.subscriberStats)
                            {
                                csv.WriteRecord(new
                                {
                                    FirmName = report.FirmName,
                                    UserName = stat.FirstName + stat.LastName,
                                    PoliceReportCount = stat.PoliceTemplateCount,
                                    CoverTemplateCount = stat.CoverTemplateCount,
                                    MarketingLibraryCount = stat.MarketingLibraryCount,
                                    FinalizedDocumentsCount = stat.FinalizedDocumentsCount
                                });
                                csv.NextRecord();
                            }
                        }
                        csv.NextRecord();
                        csv.NextRecord();
                        csv.NextRecord();
                    }

                    if (reportTypes.Contains(ReportTypes.Users))
                    {
                        csv.WriteRecord(new { SectionTitle = "Firm Users" });
                        csv.NextRecord();
                        csv.WriteRecord(new { FirmColumn = "Firm Name", CountryColumn = "Country", UserCountColumn = "User Count" });
                        csv.NextRecord();
                        foreach (var report in reports)
                        {
                            // One row per country stat of each firm, each tagged with the firm
                            // name.
                            foreach (var stat in report.ViewDashboardStats.countryStats)
                            {
                                csv.WriteRecord(new
                                {
                                    FirmName = report.FirmName,
                                    Country = stat.Country,
                                    UserCount = stat.UserCount
                                });
                                csv.NextRecord();
                            }
                        }
                        csv.NextRecord();
                        csv.NextRecord();
                        csv.NextRecord();
                    }

                    if (reportTypes.Contains(ReportTypes.Revenue))
                    {
                        csv.WriteRecord(new { SectionTitle = "Revenue" });
                        csv.NextRecord();
                        csv.WriteRecord(new { FirmNameColumn = "Firm Name", MonthColumn = "Month", YearColumn = "Year", ExpectedRevenueColumn = "Expected Revenue", ActualRevenueColumn = "Actual Revenue" });
                        csv.NextRecord();
                        foreach (var report in reports)
                        {
                            // One row per revenue stat of each firm. Month and Year are written as
                            // CsvHelper converts them under the invariant culture, not through the
                            // N0 formatting used above.
                            foreach (var stat in report.ViewDashboardStats.revenueStats)
                            {
                                csv.WriteRecord(new
                                {
                                    FirmName = report.FirmName,
                                    Month = stat.Month,
                                    Year = stat.Year,
                                    ExpectedRevenue = stat.ExpectedRevenue,
                                    ActualRevenue = stat.ActualRevenue,
                                });
                                csv.NextRecord();
                            }
                        }
                        csv.NextRecord();
                        csv.NextRecord();
                        csv.NextRecord();
                    }

                    if (reportTypes.Contains(ReportTypes.MonthlyReport))
                    {
                        csv.WriteRecord(new { SectionTitle = "Timeframe Report:" });
                        csv.NextRecord();
                        // This section has no firm column, so rows from several reports run
                        // together with nothing to show which firm each belongs to.
                        csv.WriteRecord(new { FilesCountsColumn = "Files", FinilizeCasesColumn = "Finalized Cases", ConvertedCasesColumn = "Converted Cases" });
                        csv.NextRecord();
                        foreach (var report in reports)
                        {
                            // Reports whose GlobalDashboardDto or MonthlyReport is null are
                            // skipped and add no rows.
                            if (report.GlobalDashboardDto != null && report.GlobalDashboardDto.MonthlyReport != null)
                            {
                                foreach (var stat in report.GlobalDashboardDto.MonthlyReport)
                                {
                                    csv.WriteRecord(new
                                    {
                                        FilesCount = stat.FilesCounts,
                                        FinilizeCases = stat.FinalizedCounts,
                                        ConvertedCases = stat.ConvertedCounts
                                    });
                                    csv.NextRecord();
                                }
                            }
                        }
                        csv.NextRecord();
                        csv.NextRecord();
                        csv.NextRecord();
                    }

                    if (reportTypes.Contains(ReportTypes.Qualification))
                    {
                        csv.WriteRecord(new { SectionTitle = "Qualification:" });
                        csv.NextRecord();
                        // Like the timeframe section, these rows carry no firm identifier, and
                        // reports with a null GlobalDashboardDto or Qualification list are
                        // skipped.
                        csv.WriteRecord(new { QualifiedColumn = "Qualified", UnQualifiedColumn = "UnQualified", StandByColumn = "Stand By" });
                        csv.NextRecord();
                        foreach (var report in reports)
                        {
                            if (report.GlobalDashboardDto != null && report.GlobalDashboardDto.Qualification != null)
                            {
                                foreach (var stat in report.GlobalDashboardDto.Qualification)
                                {
                                    csv.WriteRecord(new
                                    {
                                        QualifiedCounts = stat.QualifiedCounts,
                                        UnQualifiedCounts = stat.UnQualifiedCounts,
                                        StandByCounts = stat.StandByCounts
                                    });
                                    csv.NextRecord();
                                }
                            }
                        }
                        csv.NextRecord();
                        csv.NextRecord();
                        csv.NextRecord();
                    }

                    // Leaving this block disposes csv and then writer, which pushes any remaining
                    // buffered text into memoryStream. That is why the rewind and upload come
                    // after the block rather than inside it.
                    writer.Flush();
                }

                // Rewinds so that reading the buffer starts at the first byte rather than at the
                // end of what was written.
                memoryStream.Position = 0;

                // The form file covers the whole buffer from offset 0, under the form field name
                // "file". Headers is set first because FormFile stores ContentType in its header
                // dictionary.
                var formFile = new FormFile(memoryStream, 0, memoryStream.Length, "file", fileName)
                {
                    Headers = new HeaderDictionary(),
                    ContentType = "text/csv"
                };

                // Awaited inside the try so the upload finishes reading the stream before the
                // finally block disposes it.
                var result = await _objectStorageService.CreateObject(
                    cloudStoragePath,
                    formFile,
                    fileName,
                    true
                );

                var uploadedFileUrl = "";
                // The storage result is read as a string-keyed dictionary. A missing "Url" key, or
                // a value that is not a string, makes the method return an empty string.
                var expandoObject = result as IDictionary<string, object>;
                if (expandoObject.ContainsKey("Url"))
                    uploadedFileUrl = expandoObject["Url"] as string ?? "";
                return uploadedFileUrl;
            }
            finally
            {
                memoryStream?.Dispose();
            }
        }

        /// <summary>
        /// Writes under baseDirectory/DashboardReports/Sections. CreateDirectory does nothing if
        /// the folder already exists.
        /// </summary>
        public void GenerateSectionCsv<T>(List<T> data, string baseDirectory, string sectionName)
        {
            var path = Path.Combine(baseDirectory, "DashboardReports", "Sections");
            Directory.CreateDirectory(path);

            // The name uses local time to the second, for example "Revenue_" plus the timestamp
            // and ".csv". Two calls with the same sectionName in the same second target the same
            // path, and the second write replaces the first file.
            using var sw = new StreamWriter(Path.Combine(path, $"{sectionName}_{DateTime.Now:yyyyMMdd_HHmmss}.csv"));
            using var csv = new CsvWriter(sw, CultureInfo.InvariantCulture);
            // Unlike the upload method, this writes a header row from T's public members and then
            // one row per item. Nothing is returned, so callers cannot learn the generated path.
            csv.WriteRecords(data);
        }
    }

}
