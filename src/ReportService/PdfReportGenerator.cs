/*
 * Builds a PDF from a list of firm reports with iText and writes it to a uniquely named temp file.
 * It then uploads the file through the object storage service and returns the resulting URL, or an
 * empty string if any step throws. GenerateAndUploadPdfReport runs the whole flow: it looks up the
 * caller's name from the JWT user id, optionally adds a greeting and summary tiles, then gives
 * each report title lines, a KPI grid and chart images chosen by the requested report types. The
 * fromUser flag switches the KPI source between ViewDashboardStats and GlobalDashboardDto.
 * CreateStatusCell and AddAnalysisPair build the rounded grey tiles, and AddFirmStatsGraph draws a
 * table-based bar chart into a caller's Document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DataLayer.Dtos.AdminDtos;
using DataLayer.Dtos.AdminDtos.DashboardDto;
using DataLayer.Dtos.Dashboard;
using DataLayer.Enums;
using DataLayer.Utils.ObjectStorage;
using BusinessLayer.Services.ReportServices;
using DataLayer.Utils.TokenClaims;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using iText.Kernel.Colors;
using iText.Kernel.Pdf;
using iText.Layout;
using iText.Layout.Element;
using iText.Layout.Properties;
using iText.Layout.Borders;


namespace BusinessLayer.Services.ReportService;

/// <summary>
/// Holds its collaborators as injected services and keeps no per-call state, so one instance can
/// serve repeated report requests; each call gets its own temp file.
/// </summary>
public class PdfReportGenerator
{
    
    /// <summary>
    /// Each of these three services turns a stats collection into encoded image bytes; the PDF code
    /// only decodes and places those bytes.
    /// </summary>
    private readonly FirmStatsService _firmStatsService;
    private readonly FirmUsersService _firmUsersService;
    private readonly RevenueChartService _revenueChartService;
    private readonly IObjectStorageService _objectStorageService;
        /// <summary>
        /// Supplies the current caller's user id, which is used only to fetch the name shown in the
        /// greeting.
        /// </summary>
        private readonly IJwtToken _jwtToken;
        /// <summary>
        /// Queried once per report run, for the Users row that matches the token's user id.
        /// </summary>
        private readonly PrmsDbContext _context;
    public PdfReportGenerator(FirmStatsService firmStatsService, FirmUsersService firmUsersService, RevenueChartService revenueChartService, IObjectStorageService objectStorageService, IJwtToken _jwtToken, PrmsDbContext _context)
    {
        _firmStatsService = firmStatsService;
        _firmUsersService = firmUsersService;
        _revenueChartService = revenueChartService;
        _objectStorageService = objectStorageService;
        // The constructor parameters share the field names, so "this." is what makes these
        // assignments reach the fields rather than the parameters.
        this._jwtToken = _jwtToken;
        this._context = _context;
    }

    /// <summary>
    /// Returns the storage URL of the uploaded PDF, or "" when generation, upload or the user
    /// lookup fails, or when the storage response has no "Url" entry. reportTypes decides which
    /// sections appear for every report, and fromUser picks the data source and drops the admin
    /// greeting and summary tiles. An empty reports list still produces a PDF, holding just the
    /// header in the admin case.
    /// </summary>
    public async Task<string> GenerateAndUploadPdfReport(List<FirmReport> reports, string cloudStoragePath, List<ReportTypes> reportTypes, string fileName, bool fromUser = false)
    {
        // The outer try covers the database lookup, which runs before any temp file exists; the
        // inner try covers rendering and upload.
        try
        {
            string fullName = null;
            var userId = _jwtToken.ExtractUserId();
            var user = await _context.Users.Where(u =>  u.Id == userId).FirstOrDefaultAsync();
            // A missing user gives two empty halves around the space, so the greeting reads with a
            // blank name instead of failing; a user with no last name gets a trailing space.
            fullName = $"{user?.FirstName} {user?.LastName}";
            
            string tempDirectory = Path.GetTempPath();
            // A fresh GUID per call keeps concurrent report runs from writing to the same temp
            // file.
            string localFilePath = Path.Combine(tempDirectory, $"Report_{Guid.NewGuid()}.pdf");
            // Stays "" unless the storage response carries a URL, so a successful upload without
            // one still returns an empty string.
            string fileUrl = "";

            // The finally block of this try deletes the temp file on both success and failure.
            try
            {
                // Generate PDF
                using (PdfWriter writer = new PdfWriter(localFilePath))
                using (PdfDocument pdf = new PdfDocument(writer))
                using (Document document = new Document(pdf))
                {
                    // Margins are in PDF points, 40 on each side, so an A4 page of 595 points
                    // leaves 515 points of content width.
                    document.SetMargins(40, 40, 40, 40);

                    // Only the admin view (fromUser false) gets the greeting and the four summary
                    // tiles.
                    if (!fromUser)
                    {
                        // Header
                         document.Add(new Paragraph($"Good Morning, {fullName}")
                             .SetFontSize(20)
                             .SimulateBold()
                             .SetMarginBottom(25)
                             .SetTextAlignment(TextAlignment.LEFT));
                     
                         // Firm Stats Section - 4 Boxes
                         var statsTable = new Table(new float[] { 1, 1, 1, 1 })
                             .SetWidth(UnitValue.CreatePercentValue(100))
                             .SetMarginBottom(30);
                     
                         // The summary tiles read only the first report's ViewDashboardStats, so
                         // they show one set of totals for the whole document; with no reports or
                         // no stats the null-conditional chain falls through to "" and the tile
                         // shows just its title.
                         statsTable.AddCell(CreateStatusCell("Active Firms",
                             reports.FirstOrDefault()?.ViewDashboardStats?.ActiveSubscribers.ToString() ?? "", ColorConstants.GRAY));
                         statsTable.AddCell(CreateStatusCell("Blocked Firms",
                             reports.FirstOrDefault()?.ViewDashboardStats?.BlockedSubscribers.ToString() ?? "", ColorConstants.GRAY));
                         statsTable.AddCell(CreateStatusCell("Expired Firms",
                             reports.FirstOrDefault()?.ViewDashboardStats?.ExpiredSubscribers.ToString() ?? "", ColorConstants.GRAY));
                         statsTable.AddCell(CreateStatusCell("Renewed Firms",
                             reports.FirstOrDefault()?.ViewDashboardStats?.RenewedSubscribers.ToString() ?? "", ColorConstants.GRAY));

                         // Added before the per-firm loop so the summary sits at the top of the
                         // first page.
                         document.Add(statsTable);
                    }
                    
                    
                    // Loop through each firm report
                    foreach (var report in reports)
                    {
                        // Firm name as section header
                        document.Add(new Paragraph($"Firm Name: {report.FirmName}")
                            .SetFontSize(14)
                            .SimulateBold()
                            .SetMarginBottom(5)
                            .SetTextAlignment(TextAlignment.LEFT));
                        
                        var reportInfoTable = new Table(new float[] { 1, 1 , 1 , 1})
                            .SetWidth(UnitValue.CreatePercentValue(100))
                            .SetMarginBottom(30);
                        
                        reportInfoTable.AddCell(CreateStatusCell("Title",
                            report.Title ?? "", ColorConstants.GRAY,12,8));
                        reportInfoTable.AddCell(CreateStatusCell("Generated At",
                            report.GeneratedAt.ToShortDateString(), ColorConstants.GRAY,12,8));
                        
                        // report Title
                        document.Add(new Paragraph($"Title: {report.Title}")
                            .SetFontSize(14)
                            .SimulateBold()
                            .SetMarginBottom(5)
                            .SetTextAlignment(TextAlignment.LEFT));
                        
                        // Generated At
                        document.Add(new Paragraph($"Generated At: {report.GeneratedAt.ToShortDateString()}")
                            .SetFontSize(14)
                            .SimulateBold()
                            .SetMarginBottom(25)
                            .SetTextAlignment(TextAlignment.LEFT));
                        
                        // The KPI grid is drawn only when Kpis is among the requested types, and
                        // then for every report in the list.
                        if (reportTypes.Contains(ReportTypes.Kpis))
                        {
                            // Section Header
                            document.Add(new Paragraph(!fromUser ? "Firm Report Analysis" : "Document & Case Analytics")
                                .SetFontSize(16)
                                .SimulateBold()
                                .SetMarginBottom(25)
                                .SetTextAlignment(TextAlignment.LEFT));
                            
                            // Six equal columns hold the twelve tiles below, which gives exactly
                            // two rows of six.
                            var analysisTable = new Table(new float[] { 1, 1 , 1 , 1, 1, 1})
                                .SetWidth(UnitValue.CreatePercentValue(100))
                                .SetMarginBottom(30);

                            
                            // The admin path reads DashboardDataCounts through ViewDashboardStats
                            // with no null checks, while the user path below reads
                            // GlobalDashboardDto with null-conditionals, so a missing DTO there
                            // only yields empty tile values.
                            if (!fromUser)
                            {
                                 // "N0" formats with group separators and no decimals in the
                                 // current culture, for example 12345 becomes "12,345" where the
                                 // comma is the separator.
                                 AddAnalysisPair(analysisTable, "Uploaded Files",
                                     report.ViewDashboardStats.DashboardDataCounts.UploadedFiles.ToString("N0"));
                                 AddAnalysisPair(analysisTable, "Total Pages",
                                     report.ViewDashboardStats.DashboardDataCounts.TotalPages.ToString("N0"));
                                 AddAnalysisPair(analysisTable, "Extracted Automatically",
                                     report.ViewDashboardStats.DashboardDataCounts.ExtractedAutomatically.ToString("N0"));

                                 AddAnalysisPair(analysisTable, "Extracted Manually",
                                     report.ViewDashboardStats.DashboardDataCounts.ExtractedManually.ToString("N0"));
                                 // The tile labelled Extracted Cases shows UploadedCasesCount, and
                                 // Finalized Cases further down shows FinalizedDocumentCount.
                                 AddAnalysisPair(analysisTable, "Extracted Cases",
                                     report.ViewDashboardStats.DashboardDataCounts.UploadedCasesCount.ToString("N0"));
                                 AddAnalysisPair(analysisTable, "Verified Cases",
                                     report.ViewDashboardStats.DashboardDataCounts.VerifiedCases.ToString("N0"));

                                 AddAnalysisPair(analysisTable, "UnVerified Cases",
                                     report.ViewDashboardStats.DashboardDataCounts.UnVerifiedCases.ToString("N0"));
                                 AddAnalysisPair(analysisTable, "Qualified Cases",
                                     report.ViewDashboardStats.DashboardDataCounts.Qualified.ToString("N0"));
                                 AddAnalysisPair(analysisTable, "Unqualified Cases",
                                     report.ViewDashboardStats.DashboardDataCounts.UnQualified.ToString("N0"));

                                 AddAnalysisPair(analysisTable, "Standby Cases",
                                     report.ViewDashboardStats.DashboardDataCounts.StandBy.ToString("N0"));
                                 AddAnalysisPair(analysisTable, "Finalized Cases",
                                     report.ViewDashboardStats.DashboardDataCounts.FinalizedDocumentCount.ToString("N0"));
                                 AddAnalysisPair(analysisTable, "Converted Cases",
                                     report.ViewDashboardStats.DashboardDataCounts.Converted.ToString("N0"));
                            }
                            else
                            {
                                // Each value here falls back to "" when GlobalDashboardDto is
                                // null, keeping the same twelve labels and layout as the admin
                                // grid.
                                AddAnalysisPair(analysisTable, "Uploaded Files",
                                    report.GlobalDashboardDto?.UploadedFiles.ToString("N0") ?? "");
                                AddAnalysisPair(analysisTable, "Total Pages",
                                    report.GlobalDashboardDto?.TotalPages.ToString("N0") ?? "");
                                AddAnalysisPair(analysisTable, "Extracted Automatically",
                                    report.GlobalDashboardDto?.ExtractedAutomatically.ToString("N0") ?? "");

                                AddAnalysisPair(analysisTable, "Extracted Manually",
                                    report.GlobalDashboardDto?.ExtractedManually.ToString("N0") ?? "");
                                AddAnalysisPair(analysisTable, "Extracted Cases",
                                    report.GlobalDashboardDto?.UploadedCasesCount.ToString("N0") ?? "");
                                AddAnalysisPair(analysisTable, "Verified Cases",
                                    report.GlobalDashboardDto?.VerifiedCases.ToString("N0") ?? "");

                                AddAnalysisPair(analysisTable, "UnVerified Cases",
                                    report.GlobalDashboardDto?.UnVerifiedCases.ToString("N0") ?? "");
                                AddAnalysisPair(analysisTable, "Qualified Cases",
                                    report.GlobalDashboardDto?.Qualified.ToString("N0") ?? "");
                                AddAnalysisPair(analysisTable, "Unqualified Cases",
                                    report.GlobalDashboardDto?.UnQualified.ToString("N0") ?? "");

                                AddAnalysisPair(analysisTable, "Standby Cases",
                                    report.GlobalDashboardDto?.StandBy.ToString("N0") ?? "");
                                AddAnalysisPair(analysisTable, "Finalized Cases",
                                    report.GlobalDashboardDto?.FinalizedDocumentCount.ToString("N0") ?? "");
                                AddAnalysisPair(analysisTable, "Converted Cases",
                                    report.GlobalDashboardDto?.Converted.ToString("N0") ?? "");

                            }



                            // Added only after all twelve pairs are in, so the finished two-row
                            // grid is placed as one block.
                            document.Add(analysisTable);
                        }
                        
                        // Check if user selected FIRM_STATS type
                        if (reportTypes.Contains(ReportTypes.FirmStats) && report.ViewDashboardStats.subscriberStats.Count > 0)
                        {
                            // Reached only when FirmStats is requested and subscriberStats has
                            // entries; the chart service returns encoded image bytes that
                            // ImageDataFactory decodes into an iText image.
                            byte[] chartBytes = _firmStatsService.GenerateFirmStatsChart(report.ViewDashboardStats.subscriberStats);
                            Image chartImage = new Image(iText.IO.Image.ImageDataFactory.Create(chartBytes));
                                                    
                            // Set width dynamically based on page width
                            float pageWidth = pdf.GetDefaultPageSize().GetWidth();
                            // Uses half the default page width; with iText's A4 default of about
                            // 595 points that is roughly 297.5 points.
                            float desiredWidth = pageWidth / 2;

                            chartImage.SetAutoScaleWidth(true);
                            chartImage.SetWidth(desiredWidth);
                                                    
                            // Actual content
                            document.Add(new Paragraph("Firm Stats")
                                .SetFontSize(16)
                                .SimulateBold()
                                .SetMarginBottom(25)
                                .SetTextAlignment(TextAlignment.LEFT));
                            // The heading is added before the image so the title sits directly
                            // above its chart.
                            document.Add(chartImage);
                        }
                        
                        if (reportTypes.Contains(ReportTypes.FirmUsersByCountry) && report.ViewDashboardStats.countryStats.Count > 0)
                        {
                            // Country statistics are drawn by the users chart service; an empty
                            // countryStats list skips this section.
                            byte[] chartBytes = _firmUsersService.GenerateFirmUsersChart(report.ViewDashboardStats.countryStats);
                            Image chartImage = new Image(iText.IO.Image.ImageDataFactory.Create(chartBytes));
                                                    
                            // Set width dynamically based on page width
                            float pageWidth = pdf.GetDefaultPageSize().GetWidth();
                            // Same half-page sizing as the other charts, so all chart images come
                            // out at one width.
                            float desiredWidth = pageWidth / 2;

                            chartImage.SetAutoScaleWidth(true);
                            chartImage.SetWidth(desiredWidth);
                                                    
                            document.Add(new Paragraph("Firm Users")
                                .SetFontSize(16)
                                .SimulateBold()
                                .SetMarginBottom(25)
                                .SetTextAlignment(TextAlignment.LEFT));
                            document.Add(chartImage);
                        }
                        
                        if (reportTypes.Contains(ReportTypes.Revenue) && report.ViewDashboardStats.revenueStats.Count > 0)
                        {
                            // Revenue statistics go to the revenue chart service; an empty
                            // revenueStats list skips the section.
                            byte[] chartBytes = _revenueChartService.GenerateRevenueChart(report.ViewDashboardStats.revenueStats);
                            Image chartImage = new Image(iText.IO.Image.ImageDataFactory.Create(chartBytes));
                                                    
                            // Set width dynamically based on page width
                            float pageWidth = pdf.GetDefaultPageSize().GetWidth();
                            float desiredWidth = pageWidth / 2;

                            chartImage.SetAutoScaleWidth(true);
                            chartImage.SetWidth(desiredWidth);
                                                    
                            document.Add(new Paragraph("Revenue")
                                .SetFontSize(16)
                                .SimulateBold()
                                .SetMarginBottom(25)
                                .SetTextAlignment(TextAlignment.LEFT));
                            document.Add(chartImage);
                        }

                        // Comparing the lifted nullable Count with 0 is false when
                        // GlobalDashboardDto or MonthlyReport is null, so the section is skipped
                        // in those cases rather than throwing.
                        if (reportTypes.Contains(ReportTypes.TimeframeReport) && report.GlobalDashboardDto?.MonthlyReport?.Count > 0)
                        {
                            // The monthly report data is drawn by the timeline generator of the
                            // users chart service.
                            byte[] chartBytes = report.GlobalDashboardDto?.MonthlyReport !=null ? _firmUsersService.GenerateTimelineChart(report.GlobalDashboardDto.MonthlyReport) : [];
                       
                            Image chartImage = new Image(iText.IO.Image.ImageDataFactory.Create(chartBytes));
                                                    
                            // Set width dynamically based on page width
                            float pageWidth = pdf.GetDefaultPageSize().GetWidth();
                            float desiredWidth = pageWidth / 2;

                            chartImage.SetAutoScaleWidth(true);
                            chartImage.SetWidth(desiredWidth);
                                                    
                            document.Add(new Paragraph("Timeframe Report")
                                .SetFontSize(16)
                                .SimulateBold()
                                .SetMarginBottom(25)
                                .SetTextAlignment(TextAlignment.LEFT));
                            document.Add(chartImage);
                        }

                        // As with the timeframe section, a null GlobalDashboardDto or
                        // Qualification list makes this comparison false and skips the section.
                        if (reportTypes.Contains(ReportTypes.Qualifications) && report.GlobalDashboardDto?.Qualification?.Count > 0)
                        {
                            // Qualification data is drawn by the revenue chart service's
                            // qualification generator.
                            byte[] chartBytes = report.GlobalDashboardDto?.Qualification !=null ?  _revenueChartService.GenerateQualificationChart(report.GlobalDashboardDto.Qualification) : [];

                            Image chartImage = new Image(iText.IO.Image.ImageDataFactory.Create(chartBytes));
                                                    
                            // Set width dynamically based on page width
                            float pageWidth = pdf.GetDefaultPageSize().GetWidth();
                            float desiredWidth = pageWidth / 2;

                            chartImage.SetAutoScaleWidth(true);
                            chartImage.SetWidth(desiredWidth);

                            document.Add(new Paragraph("Qualifications")
                                .SetFontSize(16)
                                .SimulateBold()
                                .SetMarginBottom(25)
                                .SetTextAlignment(TextAlignment.LEFT));
                            document.Add(chartImage);
                        }
                    }
                }

                // Prepare file info
                byte[] bytes;
                // The using blocks above have closed the Document, PdfDocument and PdfWriter by
                // now, which finishes writing the PDF, so the file read here is complete.
                using (FileStream fileStream = new FileStream(localFilePath, FileMode.Open))
                {
                    bytes = new byte[fileStream.Length];
                    // The buffer is sized from the file length, so the cast to int limits this
                    // path to files under 2 GB.
                    await fileStream.ReadAsync(bytes, 0, (int)fileStream.Length);
                }

                // The upload runs inside this using because the FormFile wraps this stream, which
                // has to stay open until CreateObject has finished.
                using (MemoryStream memoryStream = new MemoryStream(bytes))
                {
                    // The Headers dictionary has to exist before ContentType is set, because
                    // FormFile stores the content type in its headers; "file" is the form field
                    // name and fileName the stored file name.
                    var fileResult = new FormFile(memoryStream, 0, memoryStream.Length, "file", fileName)
                    {
                        Headers = new HeaderDictionary(),
                        ContentType = "application/pdf"
                    };

                    // Upload to cloud
                    IDictionary<string, object> response = await _objectStorageService
                        .CreateObject(cloudStoragePath, fileResult, fileName, true);

                    // The storage response is a loose dictionary, so the URL is read only when the
                    // key is present and its value is a string.
                    if (response.ContainsKey("Url"))
                        fileUrl = response["Url"] as string ?? "";
                }
            }
            catch (Exception ex)
            {
                // Only the message goes to the console; the caller sees nothing but the empty
                // return value.
                Console.WriteLine(ex.Message);
                return "";
            }
            finally
            {
                // Runs after both the success path and the catch return, so no temp PDF is left
                // behind in either case.
                if (File.Exists(localFilePath))
                    File.Delete(localFilePath);
            }

            return fileUrl;
        }
        catch (Exception ex)
        {
            // Catches failures that happen before the inner try, such as the user lookup, and
            // returns the same empty string.
            Console.WriteLine(ex.Message);
            return "";
        }
    }


        /// <summary>
        /// Draws a bar chart as a table: one label column plus one column per subscriber stat, and
        /// four category rows in which each cell's height stands for the count. It writes straight
        /// into the given Document and ends with a footer line.
        /// </summary>
        public void AddFirmStatsGraph(Document doc, FirmReport report)
        {
            // ---- Title ----
            doc.Add(new Paragraph("Firm Stats")
                .SetFontSize(18)
                .SimulateBold()
                .SetMarginBottom(15));

            // ---- Convert to list to avoid enumerator issues ----
            var stats = report.ViewDashboardStats.subscriberStats?.ToList() ?? new List<ViewSubscriberStats>();

            // ---- Main Table ----
            var table = new Table(stats.Count + 1) // +1 for labels column
                .SetWidth(UnitValue.CreatePercentValue(100))
                .SetHorizontalAlignment(HorizontalAlignment.CENTER);

            // Category labels
            var labels = new[] { "Police Report", "Cover Template", "Mkt Library", "Finalized Cases" };
            // The colours match the labels by index, so category i is drawn in colors[i].
            var colors = new[] { ColorConstants.BLUE, ColorConstants.GREEN, ColorConstants.ORANGE, ColorConstants.RED };

            // Header row
            table.AddHeaderCell(new Cell()
                .Add(new Paragraph("Categories"))
                .SetBackgroundColor(ColorConstants.LIGHT_GRAY)
                .SetFontSize(12)
                .SimulateBold());

            // One header cell per stat, its first and last name joined with no space, which sets
            // the column order the bar cells below follow.
            foreach (var stat in stats)
            {
                table.AddHeaderCell(new Cell()
                    .Add(new Paragraph($"{stat.FirstName}{stat.LastName}"))
                    .SetBackgroundColor(ColorConstants.LIGHT_GRAY)
                    .SetFontSize(12)
                    .SimulateBold());
            }

            // For each category row
            for (int i = 0; i < labels.Length; i++)
            {
                // Each category is one row of the table, so its bars line up under their headers.
                // Row label
                table.AddCell(new Cell()
                    .Add(new Paragraph(labels[i]))
                    .SetBackgroundColor(ColorConstants.BLUE)
                    .SetFontSize(10)
                    .SimulateBold());

                // Each firm’s bar for this category
                foreach (var stat in stats)
                {
                    // Row index i chooses which count feeds the bar, so the order of these cases
                    // must match the labels array.
                    float value = i switch
                    {
                        0 => stat.PoliceTemplateCount,
                        1 => stat.CoverTemplateCount,
                        2 => stat.MarketingLibraryCount,
                        3 => stat.FinalizedDocumentsCount,
                        _ => 0
                    };

                    // Height grows at 10 points per unit, so a count of 3 gives a 30-point cell;
                    // with no border the coloured fill is all that shows.
                    var barCell = new Cell()
                        .SetBackgroundColor(colors[i])
                        .SetHeight(10 * value)
                        .SetBorder(Border.NO_BORDER);

                    // Cells are added left to right, and the table starts a new row after
                    // stats.Count + 1 cells, which keeps each category on its own row.
                    table.AddCell(barCell);
                }
            }

            // ---- Add Table and Footer ----
            doc.Add(table);
            // The footer paragraph's bottom margin puts 30 points of space after the chart.
            doc.Add(new Paragraph("Firm stats chart created successfully.")
                .SetMarginBottom(30));
        }
        
        /// <summary>
        /// Builds one rounded tile with the value in large bold white text above a small title. The
        /// defaults of 28 and 8 suit the summary tiles; 12 and 8 give the smaller per-firm tiles.
        /// </summary>
        private Cell CreateStatusCell(string title, string value, Color color,int topFontSize = 28, int bottomFontSize = 8)
        {
            return new Cell()
                .SetBackgroundColor(color)
                .SetPadding(15)
                .SetMargin(5)
                .SetBorder(Border.NO_BORDER) // Remove grid
                .SetBorderRadius(new BorderRadius(10)) // Rounded corners
                .SetTextAlignment(TextAlignment.CENTER)
                .SetVerticalAlignment(VerticalAlignment.MIDDLE)
                .Add(new Paragraph(value)
                    .SetFontColor(ColorConstants.WHITE)
                    .SetFontSize(topFontSize)
                    .SimulateBold())
                .Add(new Paragraph(title)
                    .SetFontColor(ColorConstants.WHITE)
                    .SetFontSize(bottomFontSize));
        }
        
        /// <summary>
        /// Adds one tile holding a bold value above a small label. The table fills its cells left
        /// to right and wraps by its column count, so the order of calls sets each tile's position.
        /// </summary>
        private void AddAnalysisPair(Table table, string label, string value)
        {
            table.AddCell(new Cell()
                .SetBorder(Border.NO_BORDER)             // remove grid only
                .SetBorderRadius(new BorderRadius(10))   // keep rounded edges
                .SetBackgroundColor(ColorConstants.GRAY)
                .SetPadding(8)
                .SetMargin(5)
                .SetTextAlignment(TextAlignment.CENTER)
                .SetVerticalAlignment(VerticalAlignment.MIDDLE)
                .Add(new Paragraph(value)                
                    .SetFontColor(ColorConstants.WHITE)
                    .SetFontSize(20)
                    .SimulateBold())
                .Add(new Paragraph(label)
                    .SetFontColor(ColorConstants.WHITE)
                    .SetFontSize(8)));
        }

        /// <summary>
        /// Carries one firm's data into the generator. ViewDashboardStats feeds the admin tiles and
        /// the firm stats, country and revenue charts; GlobalDashboardDto feeds the user-view tiles
        /// and the timeframe and qualification charts.
        /// </summary>
        public class FirmReport
        {
            public string FirmName { get; set; }
            public string ReportType { get; set; }
            public string Title { get; set; }
            /// <summary>
            /// Printed with ToShortDateString, so the date format follows the current culture.
            /// </summary>
            public DateTime GeneratedAt { get; set; }
            /// <summary>
            /// Read without null checks in the admin KPI grid and in the firm stats, country and
            /// revenue sections, so those paths expect it to be set.
            /// </summary>
            public ViewDashboardStats ViewDashboardStats { get; set; }
            
            // For Global Analysis
            public GlobalDashboardDto? GlobalDashboardDto { get; set; } 
        }



}
