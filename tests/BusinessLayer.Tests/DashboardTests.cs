/*
 * Integration tests for the user and admin dashboards, their CSV exports, the PDF and CSV report
 * generators, stored report records and the report email, all run against the shared app fixture.
 * Each test seeds its own rows through the EF context, using fresh Guids for ids, emails and firm
 * names, then reads the figures back through the services and checks counts, per-day series and
 * rendered text. The admin tests compare against a snapshot taken before seeding, because other
 * tests write to the same database. SeedFirmAsync, AddUser and AddReport build the data, and
 * Report wraps the results into the FirmReport that both generators take.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using BusinessLayer.Services.AdminServices.AdminDashboardServices;
using BusinessLayer.Services.DashboardServices;
using BusinessLayer.Services.ReportService;
using DataLayer.Dtos.AdminDtos;
using DataLayer.Dtos.AdminDtos.DashboardDto;
using DataLayer.Dtos.Dashboard;
using DataLayer.Enums;
using DataLayer.Repository.AdminRepo.AdminDashboardRepo;
using DataLayer.Utils.ObjectStorage;
using EzPrms.Configurations;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using EzPrms.Models.Utils;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static BusinessLayer.Services.ReportService.PdfReportGenerator;
using static BusinessLayer.Tests.AppFixture;

namespace BusinessLayer.Tests
{
    [Collection("app")]
    public class DashboardTests
    {
        /// <summary>
        /// The package id given to the seeded firm and to both of its payments.
        /// </summary>
        private static readonly Guid Basic = new("00000000-0000-0000-0001-000000000001");
        private readonly AppFixture _app;
        public DashboardTests(AppFixture app) => _app = app;

        [Fact]
        public async Task UserStatsCountTheUsersDataInTheFrame()
        {
            using var scope = _app.NewScope();
            var db = Get<PrmsDbContext>(scope);
            var now = DateTime.UtcNow;
            // The first report is dated now with three cases. The second is 40 days old with one
            // finalized case, so it falls outside the week and month frames but inside the year
            // frame and the unbounded one.
            var user = AddUser(db, "USA");
            AddReport(db, user.Id, now, 1234,
                new Case { IsVerified = true, QualificationStatus = QualificationStatuses.Qualified, Status = CaseFinalizationEnum.Finalized, FinalizedAt = now, IsConverted = true },
                new Case { QualificationStatus = QualificationStatuses.Unqualified },
                new Case { IsVerified = true, QualificationStatus = QualificationStatuses.StandBy });
            AddReport(db, user.Id, now.AddDays(-40), 10, new Case { Status = CaseFinalizationEnum.Finalized, FinalizedAt = now.AddDays(-40) });
            db.CoverTemplates.Add(new CoverTemplate { Name = "c", UserId = user.Id });
            db.MarketingLibraries.AddRange(new MarketingLibrary { Name = "m1", UserId = user.Id }, new MarketingLibrary { Name = "m2", UserId = user.Id });
            // Nothing is counted until this save, because AddUser and AddReport only add tracked
            // entities.
            await db.SaveChangesAsync();

            var service = Get<IDashboardService>(scope);
            // Every query is scoped to this user's id, so rows written by other tests do not
            // change these totals.
            async Task<GlobalDashboardDto> Stats(string type, DateTime? from = null, DateTime? to = null)
                => (GlobalDashboardDto)(await service.DashboardStats(type, from, to, user.Id)).Data;

            var week = await Stats("week");
            // Week totals come only from the recent report: 1 file and 1234 pages, 3 automatic
            // extractions (one per case) and 1 manual.
            Assert.Equal(new[] { 1, 1234, 3, 1 }, new[] { week.UploadedFiles, week.TotalPages, week.ExtractedAutomatically, week.ExtractedManually });
            // Two of the three cases have IsVerified set, which leaves one unverified.
            Assert.Equal(new[] { 3, 2, 1 }, new[] { week.UploadedCasesCount, week.VerifiedCases, week.UnVerifiedCases });
            Assert.Equal(new[] { 1, 1, 1, 1, 1 }, new[] { week.Qualified, week.UnQualified, week.StandBy, week.FinalizedDocumentCount, week.Converted });
            // Each AddReport call creates a police template, so only the recent one counts for the
            // week. The cover template and both marketing documents have no date set and are all
            // counted.
            Assert.Equal(new[] { 1, 1, 2 }, new[] { week.PoliceReportsCount, week.CoverTemplateCount, week.MarketingLibraryCount });
            // A week frame yields one MonthlyReport entry per day, seven in all, ending with
            // today.
            Assert.Equal(7, week.MonthlyReport.Count);
            var (d, q) = (week.MonthlyReport.Last(), week.Qualification.Last());
            Assert.Equal((now.Date, 1, 1, 1, 1, 1, 1), (d.DateTime, d.FilesCounts, d.FinalizedCounts, d.ConvertedCounts, q.QualifiedCounts, q.UnQualifiedCounts, q.StandByCounts));

            // The month frame still excludes the 40-day-old report, while the year frame includes
            // it.
            Assert.Equal(1, (await Stats("month")).UploadedFiles);
            Assert.Equal(2, (await Stats("year")).UploadedFiles);
            // A null type spans all of the user's data: 1234 + 10 = 1244 pages, 3 + 1 cases, and
            // two finalized cases and police templates.
            var all = await Stats(null);
            Assert.Equal((2, 1244, 4, 2, 2), (all.UploadedFiles, all.TotalPages, all.UploadedCasesCount, all.FinalizedDocumentCount, all.PoliceReportsCount));
            // The daily series runs from 40 days ago through today inclusive, which gives 41
            // entries.
            Assert.Equal(41, all.MonthlyReport.Count);
            // The custom frame runs from day -45 to day -35. That is 11 inclusive days, and only
            // the old report falls inside it.
            var custom = await Stats("custom", now.AddDays(-45), now.AddDays(-35));
            Assert.Equal((1, 10, 1, 11), (custom.UploadedFiles, custom.TotalPages, custom.FinalizedDocumentCount, custom.MonthlyReport.Count));
            Assert.Equal(1, custom.MonthlyReport.Single(d => d.DateTime == now.AddDays(-40).Date).FilesCounts);

            var csv = (string)(await service.DownloadFileCountsCsv("week", null, null, user.Id)).Data;
            // The CSV starts with a FieldName,Count header, and its rows are separated by CRLF.
            Assert.Contains("FieldName,Count\r\nUploaded Files,1\r\nTotal Pages,1234", csv);
            // An unknown user id gives 404 rather than empty stats.
            Assert.Equal(404, (await service.DashboardStats("week", null, null, Guid.NewGuid())).StatusCode);
        }

        [Fact]
        public async Task AdminStatsCountFirmsAndOneFirmsData()
        {
            using var scope = _app.NewScope();
            var service = Get<IAdminDashboardService>(scope);
            // The snapshot is taken before seeding so the checks below can use differences, since
            // the firm counts are global.
            var before = (ViewDashboardStats)(await service.DashboardStats("week")).Data;
            var (firm, staff) = await SeedFirmAsync(scope);

            var after = (ViewDashboardStats)(await service.DashboardStats("week")).Data;
            // Seeding is expected to add one subscriber of each kind and two uploaded files: the
            // firm's report and the staff member's report.
            Assert.Equal(new[] { 1, 1, 1, 1, 2 }, new[]
            {
                after.ActiveSubscribers - before.ActiveSubscribers, after.BlockedSubscribers - before.BlockedSubscribers,
                after.ExpiredSubscribers - before.ExpiredSubscribers, after.RenewedSubscribers - before.RenewedSubscribers,
                after.DashboardDataCounts.UploadedFiles - before.DashboardDataCounts.UploadedFiles
            });

            var one = await FirmStatsAsync(scope, firm.Id);
            // The firm's frame covers the firm and its staff: 1234 + 5 = 1239 pages, and one
            // finalized case from the staff report.
            Assert.Equal((2, 1239, 1), (one.DashboardDataCounts.UploadedFiles, one.DashboardDataCounts.TotalPages, one.DashboardDataCounts.FinalizedDocumentCount));
            // Rows read as name:police templates,cover templates,marketing,finalized. The firm
            // user is "Dash"+"User", and the staff row has the staff's marketing document and
            // finalized case.
            Assert.Equal("DashUser:1,1,0,0 DashStaff:1,0,1,1", string.Join(" ", one.subscriberStats.Select(x =>
                $"{x.FirstName}{x.LastName}:{x.PoliceTemplateCount},{x.CoverTemplateCount},{x.MarketingLibraryCount},{x.FinalizedDocumentsCount}")));
            // Only the firm and its staff are counted by country, so the unrelated blocked USA
            // user is not included.
            Assert.Equal("Canada:1,USA:1", string.Join(",", one.countryStats.Select(c => $"{c.Country}:{c.UserCount}")));
            var month = one.revenueStats.Last();
            // The last revenue entry is the current month, named in invariant English, and the
            // payment made today fills both its expected and actual revenue.
            Assert.Equal((DateTime.UtcNow.ToString("MMMM", CultureInfo.InvariantCulture), DateTime.UtcNow.Year, 49m, 49m), (month.Month, month.Year, month.ExpectedRevenue, month.ActualRevenue));
            // Both 49 payments, today's and the one from 40 days ago, fall inside the year frame.
            Assert.Equal(98m, one.revenueStats.Sum(r => r.ActualRevenue));

            var csv = (string)(await service.DownloadFileCountsCsv("week", null, null, firm.Id)).Data;
            // The admin CSV header is Stat,Value, unlike the user export's FieldName,Count.
            Assert.Contains("Stat,Value\r\nUploaded Files,2", csv);
        }

        [Fact]
        public async Task PdfReportCarriesFirmAndKpisForAdminAndUserViews()
        {
            using var scope = _app.NewScope();
            // The admin user is signed in on this scope before the generator is resolved, so the
            // admin view's greeting can name that user.
            var admin = await _app.CreateUserAsync($"dash-admin-{Guid.NewGuid():N}@prms.test", "Secret1!", true);
            _app.SignIn(scope.ServiceProvider, admin);
            var (firm, staff) = await SeedFirmAsync(scope);
            var stats = await FirmStatsAsync(scope, firm.Id);
            var userStats = (GlobalDashboardDto)(await Get<IDashboardService>(scope).DashboardStats("year", null, null, staff.Id)).Data;
            var pdf = Get<PdfReportGenerator>(scope);
            var types = Enum.GetValues<ReportTypes>().ToList();

            // The admin view gets the firm's stats and their counts. Pages are printed with a
            // thousands separator and a line break before the label.
            var adminText = await PdfText(await pdf.GenerateAndUploadPdfReport(new() { Report(firm, stats, stats.DashboardDataCounts) }, "dash-pdf", types, $"{Guid.NewGuid()}.pdf"));
            Assert.All(new[] { "Good Morning, Test User", $"Firm Name: {firm.FirmName}", "Firm Report Analysis", "1,239\nTotal Pages", "Firm Stats", "Firm Users", "Revenue",
                "Timeframe Report", "Qualifications" }, t => Assert.Contains(t, adminText));

            // The trailing true selects the user view, which has no greeting and which shows the
            // staff member's 5 pages under "Document & Case Analytics".
            var userText = await PdfText(await pdf.GenerateAndUploadPdfReport(new() { Report(staff, new ViewDashboardStats(), userStats) }, "dash-pdf", types, $"{Guid.NewGuid()}.pdf", true));
            Assert.All(new[] { $"Firm Name: {staff.FirmName}", "Document & Case Analytics", "5\nTotal Pages", "Timeframe Report" }, t => Assert.Contains(t, userText));
            Assert.DoesNotContain("Good Morning", userText);

            // Each category of the firm stats graph is a row of its own, so its label has the first column's width.
            var path = Path.GetTempFileName();
            // The graph is drawn on its own into a temporary file, and the using block closes the
            // document so the file can be read back.
            using (var doc = new iText.Layout.Document(new iText.Kernel.Pdf.PdfDocument(new iText.Kernel.Pdf.PdfWriter(path))))
                pdf.AddFirmStatsGraph(doc, Report(firm, stats, null));
            // The labels are checked on page 1 in the order the graph draws them.
            Assert.Contains("DashStaff\nPolice Report\nCover Template\nMkt Library\nFinalized Cases\n", PdfPageText(new iTextSharp.text.pdf.PdfReader(path), 1));
            File.Delete(path);
        }

        [Fact]
        public async Task CsvReportCarriesEverySection()
        {
            using var scope = _app.NewScope();
            var (firm, _) = await SeedFirmAsync(scope);
            var stats = await FirmStatsAsync(scope, firm.Id);
            var url = await Get<CsvReportGenerator>(scope).GenerateAndUploadCsvReport(
                new() { Report(firm, stats, stats.DashboardDataCounts) }, "dash-csv", Enum.GetValues<ReportTypes>().ToList(), $"{Guid.NewGuid()}.csv");
            // The generator returns a storage URL, and the test fetches the uploaded CSV over
            // plain HTTP.
            var csv = await new HttpClient().GetStringAsync(url);
            // Each firm row starts with the firm name. The staff row reads 1,0,1,1, and revenue
            // amounts are written with one decimal place.
            Assert.All(new[] { "Firm Report Analysis", "Firm Stats", "Firm Users", "Revenue", "Timeframe Report:\r\nFiles,Finalized Cases,Converted Cases\r\n", "Qualification:",
                $"{firm.FirmName},Report,", $"{firm.FirmName},DashStaff,1,0,1,1", $"{firm.FirmName},Canada,1", $",{DateTime.UtcNow.Year},49.0,49.0" }, t => Assert.Contains(t, csv));
        }

        [Fact]
        public async Task ReportRecordsAreListedRenamedAndDeleted()
        {
            using var scope = _app.NewScope();
            var reports = Get<IDashboardReportService>(scope);
            var storage = Get<IObjectStorageService>(scope);
            var (firm, staff) = await SeedFirmAsync(scope);
            string title = $"Rep-{Guid.NewGuid():N}", taken = $"Rep-{Guid.NewGuid():N}", renamed = $"Rep-{Guid.NewGuid():N}";
            // Both files are stored under the report title, so the rename below has objects to
            // move.
            foreach (var ext in new[] { ".pdf", ".csv" }) await storage.CreateObject("", AppFixture.FormFile(new byte[] { 1, 2, 3 }, title + ext), title + ext);
            Assert.True(await reports.AddDashboardReportRecord("link", new() { ReportTypes.Kpis, ReportTypes.Revenue }, new() { firm.Id }, DateTime.UtcNow, title, firm.Id));
            // This second record belongs to the staff user, yet its title still blocks the rename
            // below.
            Assert.True(await reports.AddDashboardReportRecord("link", new() { ReportTypes.Users }, new() { firm.Id }, DateTime.UtcNow, taken, staff.Id));

            // filterBy 1 matches title, 2 matches firm name, 3 matches report type and 0 applies
            // no filter. The count is read from the serialized paged result.
            async Task<int> Count(int filterBy, string term) => Json((await reports.GetAllReports(firm.Id, 0, 10, filterBy, term)).Data).GetProperty("totalCount").GetInt32();
            // Listing by the firm's id returns only its own record, so the "Users" type, which
            // only the staff record has, finds nothing.
            Assert.Equal(new[] { 1, 1, 1, 0, 1 }, new[] { await Count(1, title), await Count(2, firm.FirmName), await Count(3, "Revenue"), await Count(3, "Users"), await Count(0, "") });
            var id = Json((await reports.GetAllReports(firm.Id)).Data).GetProperty("reports")[0].GetProperty("Id").GetGuid();

            // A title containing a slash is rejected with 400 before any lookup.
            Assert.Equal(400, (await reports.UpdateReportName(new UpdateReportDto { Id = id, Title = "a/b" }, firm.Id)).StatusCode);
            // A title already taken by another user's record gives 409.
            Assert.Equal(409, (await reports.UpdateReportName(new UpdateReportDto { Id = id, Title = taken }, firm.Id)).StatusCode);
            // The staff user does not own this record, so it is reported as not found.
            Assert.Equal(404, (await reports.UpdateReportName(new UpdateReportDto { Id = id, Title = renamed }, staff.Id)).StatusCode);
            // The response carries both new URLs in one comma-separated string, with the CSV first
            // and the PDF second.
            var urls = Json((await reports.UpdateReportName(new UpdateReportDto { Id = id, Title = renamed }, firm.Id)).Data).GetProperty("URL").GetString().Split(',');
            var http = new HttpClient();
            Assert.Contains(renamed + ".csv", urls[0]);
            Assert.Equal(new byte[] { 1, 2, 3 }, await http.GetByteArrayAsync(urls[1]));
            // The object under the old name is gone after the rename, so its URL returns 404.
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(await storage.GetObject(title + ".pdf"))).StatusCode);
            Assert.Equal(1, await Count(1, renamed));

            // Deleting someone else's record gives 404 and leaves the record in place for the next
            // call.
            Assert.Equal(404, (await reports.DeleteReport(id, staff.Id)).StatusCode);
            Assert.Equal(200, (await reports.DeleteReport(id, firm.Id)).StatusCode);
            Assert.Equal(0, await Count(0, ""));
        }

        [Fact]
        public async Task ReportGenerationEmailReachesSmtp()
        {
            using var scope = _app.NewScope();
            var user = await _app.CreateUserAsync($"dash-mail-{Guid.NewGuid():N}@prms.test", "Secret1!");
            var name = $"Report-{Guid.NewGuid():N}";
            Assert.True(await Get<IDashboardReportService>(scope)
                .SendReportGenerationEmail(user.Id, name, new() { "Firm A" }, new() { "Kpis" }, "today"));
            // WaitForMail finds the message by the unique report name, and the test expects the
            // recipient's address in it.
            Assert.Contains(user.Email, await _app.WaitForMail(name));
        }

        /// <summary>
        /// Wraps stats for the generators. The graph-only call passes null counts.
        /// </summary>
        private static FirmReport Report(User firm, ViewDashboardStats stats, GlobalDashboardDto counts)
            => new() { FirmName = firm.FirmName, Title = "Report", GeneratedAt = DateTime.UtcNow, ViewDashboardStats = stats, GlobalDashboardDto = counts };

        /// <summary>
        /// Goes straight to the repository with the year frame, which skips the service layer.
        /// </summary>
        private static async Task<ViewDashboardStats> FirmStatsAsync(IServiceScope scope, Guid firmId)
            => (ViewDashboardStats)(await Get<IAdminDashboardRepository>(scope).DashboardStats("year", null, null, firmId)).Data;

        /// <summary>
        /// Serializes the service's result object so the tests can read its properties by name.
        /// </summary>
        private static JsonElement Json(object data) => JsonSerializer.SerializeToElement(data);

        private async Task<string> PdfText(string url)
        {
            // A failed upload returns something other than a URL, and this check makes that show
            // up here.
            Assert.StartsWith("http", url);
            // StoredPdfPages yields one text per page, and joining them lets a single Contains
            // search the whole document.
            return string.Concat(await _app.StoredPdfPages(url));
        }

        // A verified firm on Basic (paid twice) with staff in Canada; a blocked firm, expired.
        private static async Task<(User Firm, User Staff)> SeedFirmAsync(IServiceScope scope)
        {
            var db = Get<PrmsDbContext>(scope);
            var now = DateTime.UtcNow;
            var firm = AddUser(db, "USA");
            // The future expiry and the Basic package make the firm a current subscriber.
            firm.PackageId = Basic;
            firm.PackageExpiry = now.AddDays(10);
            // The staff member is owned by the firm through OwnerId, which brings its report and
            // templates into the firm's stats.
            var staff = AddUser(db, "Canada", firm.Id);
            staff.FirstName = "DashStaff";
            // With an empty last name, the staff label is just "DashStaff".
            staff.LastName = "";
            // The blocked user is not tied to the firm, and its past expiry counts it as expired.
            var blocked = AddUser(db, "USA");
            blocked.Status = UserStatuses.Blocked;
            blocked.PackageExpiry = now.AddDays(-5);
            // The second payment is dated 40 days back, so it lands in an earlier month of the
            // revenue series.
            db.Payments.AddRange(new Payment { UserId = firm.Id, PackageId = Basic, Amount = 49m, CreatedAt = now },
                new Payment { UserId = firm.Id, PackageId = Basic, Amount = 49m, CreatedAt = now.AddDays(-40) });
            AddReport(db, firm.Id, now, 1234);
            AddReport(db, staff.Id, now, 5, new Case { Status = CaseFinalizationEnum.Finalized, FinalizedAt = now });
            db.CoverTemplates.Add(new CoverTemplate { Name = "c", UserId = firm.Id });
            db.MarketingLibraries.Add(new MarketingLibrary { Name = "m", UserId = staff.Id });
            await db.SaveChangesAsync();
            return (firm, staff);
        }

        private static User AddUser(PrmsDbContext db, string country, Guid? ownerId = null)
        {
            // The same id feeds the email and the firm name, so each seeded user is unique in the
            // shared database.
            var id = Guid.NewGuid();
            // Returns the tracked entity before saving, so callers can still change its fields
            // before SaveChangesAsync.
            return db.Users.Add(new User { Id = id, FirstName = "Dash", LastName = "User", Email = $"dash-{id:N}@prms.test",
                FirmName = $"Firm {id:N}", Country = country, Status = UserStatuses.Verified, OwnerId = ownerId }).Entity;
        }

        // A report made at `at` with its own police template and cases.
        private static void AddReport(PrmsDbContext db, Guid userId, DateTime at, int pages, params Case[] cases)
        {
            // Cases take the report's timestamp so they fall in the same frame as their report.
            foreach (var c in cases) c.CreatedAt = at;
            // ExtractedAutomatically equals the case count, and ExtractedManually is 1 whenever
            // there is at least one case.
            db.Reports.Add(new Report { Name = "r", PoliceTemplate = new PoliceTemplate { Name = "t", UserId = userId, CreatedAt = at }, UserId = userId,
                CreatedAt = at, TotalPages = pages, ExtractedAutomatically = cases.Length, ExtractedManually = cases.Length > 0 ? 1 : 0, Cases = cases.ToList() });
        }
    }
}
